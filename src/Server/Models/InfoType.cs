/*
 * Kinds of source a queue item fetches or a search result names.
 */
namespace SeltezoYoutubeDownloader.Server.Models
{
    public enum InfoType
    {
        Video,
        Playlist,
        Channel,
        User,
        ClosedCaptions
    }
}
