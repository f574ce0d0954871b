/*
 * A fetched item with its format; RegularFile marks a plain URL download.
 */
namespace SeltezoYoutubeDownloader.Server.Models
{
    public class SavedVideoObject
    {
        public SavedVideo Video { get; set; }
        public Resolution Resolution { get; set; }
        public bool RegularFile { get; set; }
    }
}
