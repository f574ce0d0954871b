/*
 * Wraps ffmpeg. run starts it with fixed flags for no stdin, errors-only logging and overwriting
 * outputs, then appends the caller's arguments. It blocks until ffmpeg exits and throws on any
 * nonzero exit code. mux and download_thumbnail only build argument lists for run, and
 * on_video_done just prints to the console.
 */
using System;
using System.Diagnostics;
using SeltezoYoutubeDownloader.Server.Models;

namespace SeltezoYoutubeDownloader.Server.Functions
{
    public static class ffmpeg
    {
        private static void run(params string[] args)
        {
            // ArgumentList passes each path or URL as one argument, spaces included, with no
            // hand-written quoting.
            var info = new ProcessStartInfo("ffmpeg") { UseShellExecute = false };
            foreach (var arg in new[] { "-nostdin", "-loglevel", "error", "-y" })
                info.ArgumentList.Add(arg);
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception($"ffmpeg exited with code {process.ExitCode}");
            }
        }

        public static void mux(string video, string audio, string output)
        {
            run("-i", video, "-i", audio, "-map", "0:v", "-map", "1:a", "-c", "copy", output);
        }

        public static void download_thumbnail(string url, string path)
        {
            run("-i", url, "-frames:v", "1", path);
        }

        public static void on_video_done(string id, Resolution res)
        {
            Console.WriteLine("Done: " + id + " (" + res + ")");
        }
    }
}
