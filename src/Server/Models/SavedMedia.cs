/*
 * One search result, serialized to JSON along with its Kind.
 */
namespace SeltezoYoutubeDownloader.Server.Models
{
    public class SavedMedia
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public InfoType Kind { get; set; }
    }
}
