// Stand-in for the SimpleHttp library, which the package registry here does not serve:
// reads a multipart/form-data or url-encoded body into files and fields.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Request = System.Net.HttpListenerRequest;

namespace SimpleHttp
{
    public static class RequestExtensions
    {
        public static Dictionary<string, HttpFile> ParseBody(this Request request, Dictionary<string, string> args)
        {
            var files = new Dictionary<string, HttpFile>();
            var type = request.ContentType ?? "";
            var body = new MemoryStream();
            body.Write(Encoding.ASCII.GetBytes("\r\n"));
            request.InputStream.CopyTo(body);
            var data = body.ToArray();
            if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(data, 2, data.Length - 2));
                foreach (string key in form)
                    if (key != null)
                        args[key] = form[key];
            }
            var boundary = Regex.Match(type, "boundary=\"?([^\";]+)");
            if (!type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || !boundary.Success)
                return files;
            var delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary.Groups[1].Value);
            var start = data.AsSpan().IndexOf(delimiter);
            while (start >= 0)
            {
                var partStart = start + delimiter.Length;
                var next = data.AsSpan(partStart).IndexOf(delimiter);
                var headerEnd = data.AsSpan(partStart).IndexOf(Encoding.ASCII.GetBytes("\r\n\r\n"));
                if (next < 0 || headerEnd < 0 || headerEnd > next)
                    break;
                var headers = Encoding.UTF8.GetString(data, partStart, headerEnd);
                var content = data[(partStart + headerEnd + 4)..(partStart + next)];
                var name = Regex.Match(headers, "\\bname=\"?([^\";\r\n]*)").Groups[1].Value;
                var fileName = Regex.Match(headers, "\\bfilename=\"?([^\";\r\n]*)");
                if (fileName.Success)
                    files[name] = new HttpFile(fileName.Groups[1].Value, content);
                else
                    args[name] = Encoding.UTF8.GetString(content);
                start = partStart + next;
            }
            return files;
        }
    }
}
