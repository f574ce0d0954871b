// Stand-in for the SimpleHttp library, which the package registry here does not serve:
// text, redirect, file (with a single byte range), status code and CORS answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Request = System.Net.HttpListenerRequest;
using Response = System.Net.HttpListenerResponse;

namespace SimpleHttp
{
    public static class ResponseExtensions
    {
        static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html", [".thtml"] = "text/html", [".htm"] = "text/html", [".css"] = "text/css",
            [".js"] = "text/javascript", [".json"] = "application/json", [".txt"] = "text/plain", [".srt"] = "text/plain",
            [".jpg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif", [".svg"] = "image/svg+xml",
            [".ico"] = "image/x-icon", [".mp4"] = "video/mp4", [".m4a"] = "audio/mp4", [".mkv"] = "video/x-matroska",
        };

        public static void AsText(this Response response, string text, string mime = "text/html")
        {
            var body = Encoding.UTF8.GetBytes(text);
            response.ContentType = mime + "; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        public static void AsRedirect(this Response response, string url)
        {
            response.Redirect(url);
        }

        public static void WithCode(this Response response, HttpStatusCode code)
        {
            response.StatusCode = (int)code;
        }

        public static void WithCORS(this Response response)
        {
            response.AddHeader("Access-Control-Allow-Origin", "*");
            response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.AddHeader("Access-Control-Allow-Headers", "*");
        }

        public static void AsFile(this Response response, Request request, string path)
        {
            if (!File.Exists(path))
            {
                response.WithCode(HttpStatusCode.NotFound);
                response.AsText("Not Found", "text/plain");
                return;
            }
            using (var file = File.OpenRead(path))
            {
                long from = 0, to = file.Length - 1;
                var range = Regex.Match(request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d*)$");
                if (range.Success && long.Parse(range.Groups[1].Value) < file.Length)
                {
                    from = long.Parse(range.Groups[1].Value);
                    if (range.Groups[2].Value != "")
                        to = Math.Min(to, long.Parse(range.Groups[2].Value));
                    response.WithCode(HttpStatusCode.PartialContent);
                    response.AddHeader("Content-Range", $"bytes {from}-{to}/{file.Length}");
                }
                response.ContentType = MimeTypes.GetValueOrDefault(Path.GetExtension(path), "application/octet-stream");
                response.AddHeader("Accept-Ranges", "bytes");
                response.ContentLength64 = Math.Max(0, to - from + 1);
                file.Position = from;
                var buffer = new byte[81920];
                for (long left = response.ContentLength64; left > 0;)
                {
                    var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read == 0)
                        break;
                    response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
            }
        }
    }
}
