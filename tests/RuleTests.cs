/*
 * Exercises queue moves, id checks and combined progress against the static Downloader in this
 * process; each test clears the queue it reads, since the queues persist between tests.
 */
using System;
using System.Linq;
using SeltezoYoutubeDownloader.Server.Models;
using Xunit;
using youtube_downloader.Server.Functions;

namespace tests
{
    // The rules that the jobs rest on, called in this process, where nothing drains the queues.
    public class RuleTests
    {
        /// <summary>
        /// Rows start from abcd: by index, "3" with "0" puts a third, "9" is out of range and
        /// changes nothing, and "last" names d; by id, "1" with "d" gives adbc and an unknown id
        /// changes nothing.
        /// </summary>
        [Theory]
        [InlineData(false, "top", "2", "cabd")]
        [InlineData(false, "bottom", "0", "bcda")]
        [InlineData(false, "up", "last", "abdc")]
        [InlineData(false, "down", "9", "abcd")]
        [InlineData(false, "remove", "x", "bcd")]
        [InlineData(false, "3", "0", "bcad")]
        [InlineData(true, "top", "c", "cabd")]
        [InlineData(true, "down", "a", "bacd")]
        [InlineData(true, "1", "d", "adbc")]
        [InlineData(true, "remove", "z", "abcd")]
        public void QueueMoves(bool byId, string to, string from, string expected)
        {
            var queue = Downloader.DL.Queue;
            queue.Clear();
            queue.AddRange("abcd".Select(c => new SavedVideoObject { Video = new SavedVideo { Id = c.ToString() } }));
            if (byId)
                Downloader.ModQueue2(to, from);
            else
                Downloader.ModQueue(to, from);
            Assert.Equal(expected, string.Concat(queue.Select(o => o.Video.Id)));
        }

        [Fact]
        public void InvalidIdsQueueNothing()
        {
            // None of the malformed ids below may add to infoQueue, and the well-formed video id
            // afterwards must add one entry.
            var queue = Downloader.DL.infoQueue;
            queue.Clear();
            Downloader.DownloadVideo("not a video", Resolution.Audio);
            Downloader.DownloadVideoInfo("??", Resolution.NoConvert);
            Downloader.DownloadCaptions("x");
            Downloader.DownloadPlaylist("!");
            Downloader.DownloadChannel("UCtooshort");
            Downloader.DownloadChannelOnly("channel");
            Downloader.DownloadUser("no spaces allowed");
            Downloader.DownloadUserOnly("?");
            Assert.Empty(queue);
            Downloader.DownloadVideo("Lk4mQ8zPa1B");
            Assert.Single(queue);
        }

        [Fact]
        public void ProgressTwoWeighsThePartsByTheirLengths()
        {
            // Lengths 300 and 100 weigh video at 300/400 = 0.75 and audio at 0.25, so a full video
            // reports 0.75 and half the audio adds 0.125 for 0.875.
            var total = new Last();
            var progress = new ProgressTwo(300, 100, total);
            progress.Video.Report(1);
            Assert.Equal(0.75, total.Value);
            progress.Audio.Report(0.5);
            Assert.Equal(0.875, total.Value);
        }

        /// <summary>
        /// Stores each value inline, so the assert right after Report sees it.
        /// </summary>
        private class Last : IProgress<double>
        {
            public double Value { get; private set; }

            public void Report(double value)
            {
                Value = value;
            }
        }
    }
}
