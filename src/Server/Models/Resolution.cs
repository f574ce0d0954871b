/*
 * Download format, sent as the number 0, 1 or 2 in routes and JSON.
 */
namespace SeltezoYoutubeDownloader.Server.Models
{
    public enum Resolution
    {
        Convert = 0,
        NoConvert = 1,
        Audio = 2
    }
}
