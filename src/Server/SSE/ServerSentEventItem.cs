/*
 * Broadcasts named JSON events as server-sent events to every registered HTTP response.
 * RegisterResponse blocks its request until a PushEvent write to that response fails. The failing
 * push then removes the response and sets its event, which releases the request. A client that
 * disconnects is therefore noticed only at the next push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace SSE
{
    public static class ServerSentEventItem
    {
        private static readonly Dictionary<HttpListenerResponse, ManualResetEventSlim> listeners = new Dictionary<HttpListenerResponse, ManualResetEventSlim>();

        public static void RegisterResponse(HttpListenerResponse response)
        {
            var gone = new ManualResetEventSlim();
            lock (listeners)
            {
                // Writing inside the lock keeps events from reaching the stream before this
                // comment. If the write fails, the response is never added and the call returns at
                // once.
                if (!Write(response, ": connected\n\n"))
                    return;
                listeners.Add(response, gone);
            }
            gone.Wait();
        }

        public static void PushEvent(string name, object data)
        {
            var text = $"event: {name}\ndata: {JsonConvert.SerializeObject(data)}\n\n";
            lock (listeners)
            {
                foreach (var listener in listeners.ToList())
                {
                    if (!Write(listener.Key, text))
                    {
                        listeners.Remove(listener.Key);
                        listener.Value.Set();
                    }
                }
            }
        }

        private static bool Write(HttpListenerResponse response, string text)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Flush();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
