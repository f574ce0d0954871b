// Stand-in for the SimpleHttp library, which the package registry here does not serve: one uploaded file of a form.
using System.IO;

namespace SimpleHttp
{
    public class HttpFile
    {
        public HttpFile(string fileName, byte[] content)
        {
            FileName = fileName;
            Value = new MemoryStream(content);
        }

        public string FileName { get; }

        public Stream Value { get; }

        public void Save(string path, bool overwrite)
        {
            using (var file = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew))
            {
                Value.Position = 0;
                Value.CopyTo(file);
            }
        }
    }
}
