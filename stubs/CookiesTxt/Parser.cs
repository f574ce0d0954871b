// Stand-in for the CookiesTxt library, which the package registry here does not serve: reads a Netscape cookies.txt file.
using System;
using System.IO;
using System.Net;

namespace CookiesTxt
{
    public static class Parser
    {
        public static CookieCollection ParseFileAsCookieCollection(string path)
        {
            var cookies = new CookieCollection();
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var httpOnly = line.StartsWith("#HttpOnly_");
                if (httpOnly)
                    line = line.Substring("#HttpOnly_".Length);
                var fields = line.Split('\t');
                if (line.Length == 0 || line.StartsWith("#") || fields.Length < 7)
                    continue;
                var domain = fields[1] == "TRUE" && !fields[0].StartsWith(".") ? "." + fields[0] : fields[0];
                var cookie = new Cookie(fields[5], fields[6], fields[2], domain)
                {
                    Secure = fields[3].Equals("TRUE", StringComparison.OrdinalIgnoreCase),
                    HttpOnly = httpOnly,
                };
                if (long.TryParse(fields[4], out var expiry) && expiry > 0)
                    cookie.Expires = DateTimeOffset.FromUnixTimeSeconds(expiry).UtcDateTime;
                cookies.Add(cookie);
            }
            return cookies;
        }
    }
}
