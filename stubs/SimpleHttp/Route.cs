// Stand-in for the SimpleHttp library, which the package registry here does not serve:
// routes matched against the raw URL, each {Name} taking as few characters as the rest of the pattern allows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Request = System.Net.HttpListenerRequest;
using Response = System.Net.HttpListenerResponse;

namespace SimpleHttp
{
    public static class Route
    {
        public static Func<Request, Response, bool> Before;

        static readonly List<(string Method, Regex Pattern, Action<Request, Response, Dictionary<string, string>> Action)> Routes = new();

        public static void Add(string pattern, Action<Request, Response, Dictionary<string, string>> action, string method = "GET")
        {
            var regex = "^" + Regex.Replace(Regex.Escape(pattern), @"\\\{(\w+)}", "(?<$1>.+?)") + "$";
            Routes.Add((method, new Regex(regex, RegexOptions.Singleline), action));
        }

        public static Task OnHttpRequestAsync(Request request, Response response)
        {
            if (Before?.Invoke(request, response) == true)
                return Task.CompletedTask;
            foreach (var route in Routes)
            {
                var match = route.Pattern.Match(request.RawUrl);
                if (!match.Success || !string.Equals(route.Method, request.HttpMethod, StringComparison.OrdinalIgnoreCase))
                    continue;
                var args = route.Pattern.GetGroupNames().Where(n => !char.IsDigit(n[0])).ToDictionary(n => n, n => match.Groups[n].Value);
                route.Action(request, response, args);
                return Task.CompletedTask;
            }
            response.WithCode(HttpStatusCode.NotFound);
            response.AsText("Not Found", "text/plain");
            return Task.CompletedTask;
        }
    }
}
