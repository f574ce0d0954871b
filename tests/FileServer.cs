/*
 * Test HTTP server on a free loopback port, used to check what the program sends when it fetches
 * plain URLs. A background task accepts requests and answers each on its own task, so a request
 * held on Gate does not stop the others. Dispose completes Gate before closing the listener so
 * that held handlers can finish.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace tests
{
    // Serves "served <path>" on loopback for AddFile; a path under /held waits for Gate; the last Cookie header is kept.
    public class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public FileServer()
        {
            Url = $"http://127.0.0.1:{RunningProgram.FreePort()}/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(async () =>
                    {
                        Cookie = context.Request.Headers["Cookie"];
                        // Holding a /held request keeps a download busy, so a test can queue more
                        // work behind it.
                        if (context.Request.Url.AbsolutePath.StartsWith("/held"))
                            await Gate.Task;
                        context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("served " + context.Request.Url.AbsolutePath));
                        context.Response.Close();
                    });
                }
            });
        }

        public string Url { get; }

        public string Cookie { get; private set; }

        public TaskCompletionSource Gate { get; } = new TaskCompletionSource();

        public void Dispose()
        {
            Gate.TrySetResult();
            listener.Close();
        }
    }
}
