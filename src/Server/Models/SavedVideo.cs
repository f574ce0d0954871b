/*
 * Id and title of a video, written as its Info JSON file.
 */
namespace SeltezoYoutubeDownloader.Server.Models
{
    public class SavedVideo
    {
        public string Id { get; set; }
        public string Title { get; set; }
    }
}
