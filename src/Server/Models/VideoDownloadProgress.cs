/*
 * Progress JSON of a download; at the end, tests expect Progress 100 and Length equal to the file
 * size.
 */
namespace SeltezoYoutubeDownloader.Server.Models
{
    public class VideoDownloadProgress
    {
        public int Progress { get; set; }
        public double ProgressRaw { get; set; }
        public SavedVideo Saved { get; set; }
        public long Length { get; set; }
    }
}
