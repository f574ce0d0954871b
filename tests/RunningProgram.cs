/*
 * Starts the built server as a child dotnet process in throwaway folders and gives tests its
 * client, port, console output and storage paths. The constructor writes loc.txt, the cookie file
 * and the WebSite copy before starting the process, then blocks until the root page answers;
 * Dispose kills the process before deleting both folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    // The built program, started on a free loopback port in a fresh working folder whose loc.txt names a fresh storage
    // folder holding WebSite/; the working folder's config/cookies.txt holds one cookie for 127.0.0.1.
    public class RunningProgram : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public RunningProgram()
        {
            Storage = Directory.CreateTempSubdirectory("yd-storage").FullName;
            // Work's initializer runs before this body, so its folder already exists here.
            File.WriteAllText(Path.Combine(Work, "loc.txt"), Storage);
            Directory.CreateDirectory(Path.Combine(Work, "config"));
            // Tab-separated cookie fields: host, subdomain flag, path, secure flag, expiry 0, name
            // session, value fromcookiestxt.
            File.WriteAllText(Path.Combine(Work, "config", "cookies.txt"), "# cookies\n127.0.0.1\tFALSE\t/\tFALSE\t0\tsession\tfromcookiestxt\n");
            Directory.CreateDirectory(Path.Combine(Storage, "WebSite"));
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "WebSite")))
                File.Copy(file, Path.Combine(Storage, "WebSite", Path.GetFileName(file)));
            Port = FreePort();
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Work, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "youtube-downloader.dll"));
            info.ArgumentList.Add($"http://127.0.0.1:{Port}/");
            process = Process.Start(info);
            // Lines arrive on another thread, so appends and the Output getter share the lock.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            Client = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
            // WaitFor swallows connection refusals while the server starts, until the root page
            // returns a success status.
            WaitFor(() => Client.GetAsync("/").Result.IsSuccessStatusCode);
        }

        public HttpClient Client { get; }

        public int Port { get; }

        public string Storage { get; }

        public string Work { get; } = Directory.CreateTempSubdirectory("yd-work").FullName;

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public string Get(string path)
        {
            return Client.GetStringAsync(path).Result;
        }

        // A GET sent as written, without the client's folding of dot segments.
        public string RawGet(string path)
        {
            using var tcp = new TcpClient("127.0.0.1", Port);
            // Connection: close makes the server end the stream so ReadToEnd returns; the result
            // includes the status line and headers.
            tcp.GetStream().Write(Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: 127.0.0.1:{Port}\r\nConnection: close\r\n\r\n"));
            return new StreamReader(tcp.GetStream()).ReadToEnd();
        }

        public string StoragePath(params string[] parts)
        {
            return Path.Combine(Storage, Path.Combine(parts));
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port, which is read and released for the server
            // to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 90)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // Exceptions are swallowed only while time remains; after the limit the filter
                // fails and they propagate.
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception) when (watch.Elapsed.TotalSeconds < seconds)
                {
                }
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and waiting for exit keeps files from being
            // held open during deletion.
            process.Kill(true);
            process.WaitForExit();
            Directory.Delete(Work, true);
            Directory.Delete(Storage, true);
        }
    }
}
