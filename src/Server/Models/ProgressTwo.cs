/*
 * Merges video and audio download progress into one fraction weighted by byte length. Each part's
 * reporter stores its latest value and then reports the new weighted mean to total.
 */
using System;

namespace SeltezoYoutubeDownloader.Server.Models
{
    public class ProgressTwo
    {
        private readonly long videoLength;
        private readonly long audioLength;
        private readonly IProgress<double> total;
        private double video;
        private double audio;

        public ProgressTwo(long videoLength, long audioLength, IProgress<double> total)
        {
            this.videoLength = videoLength;
            this.audioLength = audioLength;
            this.total = total;
            Video = new Part(v => { video = v; Report(); });
            Audio = new Part(a => { audio = a; Report(); });
        }

        public IProgress<double> Video { get; }
        public IProgress<double> Audio { get; }

        private void Report()
        {
            // Example: lengths 300 and 100, with video at 0.5 and audio at 1.0, give (150 + 100) /
            // 400 = 0.625. With both lengths zero, Math.Max avoids dividing by zero and the result
            // is 0.
            total.Report((video * videoLength + audio * audioLength) / Math.Max(1, videoLength + audioLength));
        }

        private class Part : IProgress<double>
        {
            private readonly Action<double> report;

            public Part(Action<double> report)
            {
                this.report = report;
            }

            public void Report(double value)
            {
                report(value);
            }
        }
    }
}
