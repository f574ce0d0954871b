// Stand-in for the SimpleHttp library, which the package registry here does not serve:
// an HttpListener that hands each request to a handler on its own task.
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SimpleHttp
{
    public static class HttpServer
    {
        public static Task ListenAsync(int port, CancellationToken token, Func<HttpListenerRequest, HttpListenerResponse, Task> onHttpRequestAsync)
        {
            return ListenAsync($"http://+:{port}/", token, onHttpRequestAsync);
        }

        public static async Task ListenAsync(string prefix, CancellationToken token, Func<HttpListenerRequest, HttpListenerResponse, Task> onHttpRequestAsync)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            using (token.Register(listener.Stop))
            {
                while (!token.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                    _ = Task.Run(() => HandleAsync(context, onHttpRequestAsync));
                }
            }
        }

        static async Task HandleAsync(HttpListenerContext context, Func<HttpListenerRequest, HttpListenerResponse, Task> onHttpRequestAsync)
        {
            try
            {
                await onHttpRequestAsync(context.Request, context.Response);
            }
            catch (Exception ex)
            {
                try
                {
                    var body = Encoding.UTF8.GetBytes(ex.Message);
                    context.Response.StatusCode = 500;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
