// Stand-in for the SimpleHttp library, which the package registry here does not serve: {{Name}} placeholders filled from a dictionary.
using System.Collections.Generic;
using System.IO;

namespace SimpleHttp
{
    public static class Templating
    {
        public static string RenderFile(string path, Dictionary<string, string> values)
        {
            var text = File.ReadAllText(path);
            foreach (var value in values)
                text = text.Replace("{{" + value.Key + "}}", value.Value);
            return text;
        }
    }
}
