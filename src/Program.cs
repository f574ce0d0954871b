/*
 * Starts the downloader's two background loops on their own threads, then serves an HTTP API and a
 * static web site through SimpleHttp until the process ends. Each route handler reads its values
 * from the route arguments, URL-decodes most ids, and passes them to static Downloader methods
 * that queue work; most of the queueing handlers then redirect the browser to "/". The storage,
 * upload and static-file handlers resolve client-supplied paths through CombineWithinBase, so only
 * paths strictly inside a base folder are used. The video handlers serve saved mp4 files under an
 * ASCII-only download name built from the saved video info. webSitePath is set once in Main before
 * listening starts and is shared by the page, upload and static handlers.
 */
using Newtonsoft.Json;
using SimpleHttp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SeltezoYoutubeDownloader.Server.Functions;
using SeltezoYoutubeDownloader.Server.Models;
using YoutubeExplode.Channels;
using YoutubeExplode.Playlists;
using YoutubeExplode.Videos;
using System.Web;
using youtube_downloader.Server.Functions;
using youtube_downloader.Server.Models;
using Request = System.Net.HttpListenerRequest;
using Response = System.Net.HttpListenerResponse;
namespace youtube_downloader
{
    class Program
    {
        /// <summary>
        /// Folder holding the web site files, resolved in Main before the server starts listening.
        /// Watch, UploadFiles, Index and RootPath all read it, so it must be set before the first
        /// request arrives.
        /// </summary>
        private static string webSitePath;

        static void Main(string[] arg)
        {
            
            // Each background loop gets a dedicated thread that blocks on its task with
            // GetAwaiter().GetResult(). The thread therefore lives as long as the loop, and an
            // exception from the task is rethrown on that thread as itself rather than wrapped in
            // an AggregateException.
            var downloadThread = new Thread(() =>
            {
                Downloader.DL.DownloadThread().GetAwaiter().GetResult();
            });
            downloadThread.Start();
            var infoThread = new Thread(() =>
            {
                Downloader.DL.ListenForQueueItem().GetAwaiter().GetResult();
            });
            infoThread.Start();
            
            webSitePath = Downloader.DL.GetPath(true, "WebSite");

            // Runs before every route handler to add CORS headers; see Route_Before.
            Route.Before += Route_Before;

            Route.Add("/api/AddItems", AddItems, "POST");

            Route.Add("/api/AddFile/{Url}", AddFile, "GET");

            Route.Add("/api/AddCaptions/{Id}", AddCaptions, "GET");

            Route.Add("/api/AddVideoInfo/{Id}", AddVideoInfo, "GET");

            Route.Add("/api/AddVideo/{Id}", AddVideo, "GET");

            Route.Add("/api/AddVideoRes/{R}/{Id}", AddVideoRes, "GET");

            Route.Add("/api/Redownload", Redownload, "GET");

            Route.Add("/api/Redownload/{R}", RedownloadRes, "GET");

            Route.Add("/api/Watch/{VideoId}", Watch, "GET");

            Route.Add("/api/AddPlaylistOnly/{Id}", AddPlaylistOnly, "GET");

            Route.Add("/api/AddPlaylist/{Id}", AddPlaylist, "GET");

            Route.Add("/api/AddPlaylistRes/{R}/{Id}", AddPlaylistRes, "GET");

            Route.Add("/api/SearchOnly/{text}", SearchOnly, "GET");

            Route.Add("/api/Search/{text}", Search, "GET");

            Route.Add("/api/AddChannelOnly/{Id}", AddChannelOnly, "GET");

            Route.Add("/api/AddChannel/{Id}", AddChannel, "GET");

            Route.Add("/api/AddChannelRes/{R}/{Id}", AddChannelRes, "GET");

            Route.Add("/api/AddUserOnly/{Id}", AddUserOnly, "GET");

            Route.Add("/api/AddUser/{Id}", AddUser, "GET");

            Route.Add("/api/AddUserRes/{R}/{Id}", AddUserRes, "GET");

            Route.Add("/api/QueueList", QueueList, "GET");

            Route.Add("/api/QueueMove/{From}/{To}", QueueMove, "GET");

            Route.Add("/api/QueueMove2/{To}/{Id}", QueueMove2, "GET");

            Route.Add("/api/Progress", VideoProgress, "GET");

            Route.Add("/api/Storage/GetDirectories/{Path}", StorageGetDirectories, "GET");

            Route.Add("/api/Storage/GetFiles/{Path}", StorageGetFiles, "GET");

            Route.Add("/api/Storage/DirectoryExists/{Path}", StorageDirectoryExists, "GET");

            Route.Add("/api/Storage/FileExists/{Path}", StorageFileExists, "GET");

            Route.Add("/api/Storage/File/{Path}", StorageFile, "GET");

            Route.Add("/api/Storage/Video/{Id}", Video, "GET");

            Route.Add("/api/Storage/VideoRes/{Res}/{Id}", VideoRes, "GET");

            Route.Add("/api/upload/", UploadFiles, "POST");

            Route.Add("/api/TSocket", Socket, "GET");

            // "/" is registered on its own for the index page, and "/{Path}" catches other paths
            // and serves them from webSitePath.
            Route.Add("/", Index, "GET");

            Route.Add("/{Path}", RootPath, "GET");



            Console.WriteLine("Almost Ready To Listen");
            // A first command-line argument is passed to ListenAsync as-is in place of the default
            // port 3250. Wait keeps Main, and so the process, alive while the server runs.
            if (arg.Length != 0)
            {
                 HttpServer.ListenAsync(arg[0], CancellationToken.None, Route.OnHttpRequestAsync).Wait();
            }
            else
            {
                 HttpServer.ListenAsync(3250, CancellationToken.None, Route.OnHttpRequestAsync).Wait();

            }


        }

        /// <summary>
        /// Reads every part of the request body as a JSON array of IDResolutionTypeTriplet and
        /// queues the whole list through Downloader.DownloadItems. The redirect to "/" is issued
        /// after each part is queued.
        /// </summary>
        private static void AddItems(Request request, Response response, Dictionary<string, string> arguments)
        {
            var files = request.ParseBody(arguments);
            foreach (var file in files.Values)
            {
                // Disposing the reader also closes the part's stream once its text has been read.
                using (var t = new StreamReader(file.Value))
                {
                    var list = JsonConvert.DeserializeObject<List<IDResolutionTypeTriplet>>(t.ReadToEnd());
                    Downloader.DownloadItems(list);
                    response.Redirect("/");
                }
            }
        }

        /// <summary>
        /// Queues the raw {Url} argument without URL-decoding it, unlike the video, playlist,
        /// channel and user handlers, and writes nothing to the response itself.
        /// </summary>
        public static void AddFile(Request request, Response response, Dictionary<string, string> arguments)
        {
            Downloader.DownloadFile(arguments["Url"]);
        }

        /// <summary>
        /// Like AddFile, this handler passes {Id} undecoded and writes no response.
        /// </summary>
        public static void AddCaptions(Request request, Response response, Dictionary<string, string> arguments)
        {
            Downloader.DownloadCaptions(arguments["Id"]);
        }

        /// <summary>
        /// Queues info retrieval for one video with Resolution.NoConvert. {Id} is URL-decoded
        /// first, so an encoded video URL arrives in its original form.
        /// </summary>
        public static void AddVideoInfo(Request rq, Response rp, Dictionary<string, string> args)
        {
            Downloader.DownloadVideoInfo(HttpUtility.UrlDecode(args["Id"]), Resolution.NoConvert);
            rp.AsRedirect("/");
        }

        public static void AddVideo(Request rq, Response rp, Dictionary<string, string> args)
        {
           // Calls the DownloadVideo overload that takes no resolution.
           Downloader.DownloadVideo(HttpUtility.UrlDecode(args["Id"]));
            rp.AsRedirect("/");
        }

        public static void AddVideoRes(Request rq, Response rp, Dictionary<string, string> args)
        {
            // {R} is parsed as an integer and cast to Resolution. A non-numeric value throws
            // FormatException, and the cast accepts any integer, including values no Resolution
            // member names. AddPlaylistRes, AddChannelRes and AddUserRes parse {R} the same way.
            Downloader.DownloadVideo(HttpUtility.UrlDecode(args["Id"]), (Resolution)int.Parse(args["R"]));
            rp.AsRedirect("/");
        }

        /// <summary>
        /// Requeues every video that has saved info, taking each Info file name without its
        /// extension as the video id. For example, Info/abc123.json queues abc123 with
        /// Resolution.NoConvert.
        /// </summary>
        public static void Redownload(Request rq, Response rp, Dictionary<string, string> args)
        {
            foreach (var json in Directory.GetFiles(Downloader.DL.GetPath(true, "Info"), "*.json"))
            {
                var id = Path.GetFileNameWithoutExtension(json);
                Downloader.DownloadVideo(id, Resolution.NoConvert);
            }
            rp.AsRedirect("/");
        }

        public static void RedownloadRes(Request rq, Response rp, Dictionary<string, string> args)
        {
            foreach (var json in Directory.GetFiles(Downloader.DL.GetPath(true, "Info"), "*.json"))
            {
                var id = Path.GetFileNameWithoutExtension(json);
                // {R} is parsed inside the loop, so when Info holds no .json files it is never
                // parsed and a bad value causes no error.
                Downloader.DownloadVideo(id, (Resolution)int.Parse(args["R"]));
            }
            rp.AsRedirect("/");
        }
        public static void Watch(Request rq, Response rp, Dictionary<string, string> args)
        {
            // Fills the watch_page.thtml template with the route arguments, which makes VideoId
            // available to it, and returns the result as HTML.
            var content = Templating.RenderFile(Path.Combine(webSitePath, "watch_page.thtml"), args);
            rp.AsText(content, "text/html");
        }

        public static void AddPlaylistOnly(Request rq, Response rp, Dictionary<string, string> args)
        {
            // The Only variants call separate Downloader methods from the full and Res variants.
            // Of DownloadPlaylistOnly, DownloadChannelOnly and DownloadUserOnly, only the playlist
            // method also takes Resolution.NoConvert.
            Downloader.DownloadPlaylistOnly(HttpUtility.UrlDecode(args["Id"]), Resolution.NoConvert);
            rp.AsRedirect("/");
        }
        public static void AddPlaylist(Request rq, Response rp, Dictionary<string, string> args)
        {
            Downloader.DownloadPlaylist(HttpUtility.UrlDecode(args["Id"]));
            rp.AsRedirect("/");
        }
        public static void AddPlaylistRes(Request rq, Response rp, Dictionary<string, string> args)
        {
            Downloader.DownloadPlaylist(HttpUtility.UrlDecode(args["Id"]), (Resolution)int.Parse(args["R"]));
            rp.AsRedirect("/");
        }

        public static void SearchOnly(Request rq, Response rp, Dictionary<string,string> args)
        {
            var text = HttpUtility.UrlDecode(args["text"]);
            // Blocks on the search task with .Result and serializes the results with Newtonsoft
            // defaults. Search differs only in passing true instead of false as the second
            // argument.
            var results = JsonConvert.SerializeObject(Downloader.Search(text, false).Result);
            rp.AsText(results, "application/json");
        }

        public static void Search(Request rq, Response rp, Dictionary<string,string> args)
        {
            var text = HttpUtility.UrlDecode(args["text"]);
            var results = JsonConvert.SerializeObject(Downloader.Search(text, true).Result);
            rp.AsText(results, "application/json");
        }

        public static void AddChannelOnly(Request rq, Response rp, Dictionary<string, string> args)
        {
            Downloader.DownloadChannelOnly(HttpUtility.UrlDecode(args["Id"]));
            rp.AsRedirect("/");
        }
        public static void AddChannel(Request rq, Response rp, Dictionary<string, string> args)
        {
            Downloader.DownloadChannel(HttpUtility.UrlDecode(args["Id"]));
            rp.AsRedirect("/");
        }

        public static void AddChannelRes(Request rq, Response rp, Dictionary<string, string> args)
        {
            Downloader.DownloadChannel(HttpUtility.UrlDecode(args["Id"]), (Resolution)int.Parse(args["R"]));
            rp.AsRedirect("/");
        }

        public static void AddUserOnly(Request rq, Response rp, Dictionary<string, string> args)
        {
            Downloader.DownloadUserOnly(HttpUtility.UrlDecode(args["Id"]));
            rp.AsRedirect("/");
        }
        public static void AddUser(Request rq, Response rp, Dictionary<string, string> args)
        {
            Downloader.DownloadUser(HttpUtility.UrlDecode(args["Id"]));
            rp.AsRedirect("/");
        }
        public static void AddUserRes(Request rq, Response rp, Dictionary<string, string> args)
        {
            Downloader.DownloadUser(HttpUtility.UrlDecode(args["Id"]), (Resolution)int.Parse(args["R"]));
            rp.AsRedirect("/");
        }

        public static void QueueList(Request rq, Response rp, Dictionary<string,string> args)
        {
            var queue = Downloader.GetQueue();
            // GetQueue's return value is sent as the JSON body without further serialization,
            // whereas VideoProgress serializes GetProgress's result here.
            rp.AsText(queue, "application/json");
        }

        public static void QueueMove(Request rq, Response rp, Dictionary<string,string> args)
        {
            // The route names From before To, but ModQueue receives To first and From second.
            Downloader.ModQueue(args["To"], args["From"]);
            rp.AsRedirect("/");
        }
        public static void QueueMove2(Request request, Response response, Dictionary<string, string> arguments)
        {
            Downloader.ModQueue2(arguments["To"], arguments["Id"]);
            response.AsRedirect("/");
        }
        public static void VideoProgress(Request rq, Response rp, Dictionary<string,string> args)
        {
            var vis = JsonConvert.SerializeObject(Downloader.GetProgress());
            rp.AsText(vis, "application/json");
        }

        public static void StorageGetDirectories(Request rq, Response rp, Dictionary<string,string> args)
        {
            // CombineWithinBase returns null for paths outside the storage folder.
            // Directory.Exists(null) returns false, so such requests get an empty JSON array, just
            // like a missing folder.
            var path = CombineWithinBase(Downloader.DL.StorageLocation, args["Path"]);
           

            if (Directory.Exists(path))
            {
                // Only entry names are returned, not full paths, so the response holds names like
                // "Music" rather than locations on disk.
                var dirs = JsonConvert.SerializeObject(Directory.EnumerateDirectories(path).Select(o => Path.GetFileName(o)));
                rp.AsText(dirs, "application/json");
            }
            else 
            {
                rp.AsText("[]", "application/json");
                
            }
        }
        public static void StorageGetFiles(Request rq, Response rp, Dictionary<string, string> args)
        {
            var path = CombineWithinBase(Downloader.DL.StorageLocation, args["Path"]);
            if (Directory.Exists(path))
            {
                var files = JsonConvert.SerializeObject(Directory.EnumerateFiles(path).Select(o => Path.GetFileName(o)));
                rp.AsText(files, "application/json");
            }
            else
            {
                rp.AsText("[]", "application/json");

            }
        }
        public static void StorageDirectoryExists(Request rq, Response rp, Dictionary<string, string> args)
        {
            var path = CombineWithinBase(Downloader.DL.StorageLocation, args["Path"]);
            // A null path from CombineWithinBase makes Directory.Exists return false, so a path
            // outside storage reports "false".
            var exists = Directory.Exists(path) ? "true" : "false";
            rp.AsText(exists, "text/plain");
        }
        public static void StorageFileExists(Request rq, Response rp, Dictionary<string, string> args)
        {
            var path = CombineWithinBase(Downloader.DL.StorageLocation, args["Path"]);
            // As in StorageDirectoryExists, File.Exists(null) is false, so a path outside storage
            // reports "false".
            var exists = File.Exists(path) ? "true" : "false";
            rp.AsText(exists, "text/plain");
        }
        public static void StorageFile(Request rq, Response rp, Dictionary<string, string> args)
        {
            var storage = Downloader.DL.StorageLocation;
            var path = CombineWithinBase(storage, args["Path"]);
            // Refuses paths outside storage (null) and anything beneath storage/config, comparing
            // without regard to case. The prefix ends with a separator, so a sibling such as
            // configBackup is not matched. For example, with storage /data, "config/settings.json"
            // resolves to /data/config/settings.json, which starts with /data/config/ and is
            // refused.
            if (path == null || path.StartsWith(CombineWithinBase(storage, "config") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                rp.AsText("Access denied", "text/html");
            }
            else
            {
                rp.AsFile(rq, path);
            }
        }
        public static void Video(Request rq, Response rp, Dictionary<string, string> args)
        {
            // VideoId.TryParse accepts either a bare id or a video URL, and yields null when
            // neither parses.
            var videoId = VideoId.TryParse(args["Id"]);
            if (videoId != null)
            {
                // Serves the unconverted copy, NotConverted/<id>.mp4, under a download name taken
                // from the saved title.
                var path = Downloader.DL.GetPath(true, "NotConverted", $"{videoId}.mp4");
                rp.AddHeader("Content-Disposition", GetVideoContentDisposition(videoId.Value).ToString());
                rp.AsFile(rq, path);
            }
            else
            {
                rp.WithCode(System.Net.HttpStatusCode.BadRequest);
                rp.AsText("Invalid Video ID or URL", "text/plain");
            }
        }
        public static void VideoRes(Request rq, Response rp, Dictionary<string, string> args)
        {
            var videoId = VideoId.TryParse(args["Id"]);
            if (videoId != null)
            {
                if (int.TryParse(args["Res"], out int result))
                {
                    // Only 0, 1 and 2 index the folder array below. This range check runs after
                    // the id check and the numeric check, so an invalid id is reported first.
                    if (result > 2 || result < 0)
                    {
                        rp.WithCode(System.Net.HttpStatusCode.BadRequest);
                        rp.AsText("Invalid Resolution Number must be either 0, 1 or 2", "text/plain");
                    }
                    else
                    {
                        // Res picks the folder: 0 is Converted, 1 is NotConverted and 2 is Audio.
                        // For example, Res 2 serves Audio/<id>.mp4, which still has the .mp4
                        // extension.
                        var folders = new[] { "Converted", "NotConverted", "Audio" };
                        var path = Downloader.DL.GetPath(true, folders[result], $"{videoId}.mp4");
                        rp.AddHeader("Content-Disposition", GetVideoContentDisposition(videoId.Value).ToString());
                        rp.AsFile(rq, path);
                    }
                }
                else
                {
                    rp.WithCode(System.Net.HttpStatusCode.BadRequest);
                    rp.AsText("Res is not a number", "text/plain");
                }

            }
            else
            {
                rp.WithCode(System.Net.HttpStatusCode.BadRequest);
                rp.AsText("Invalid Video ID or URL", "text/plain");
            }
        }

        /// <summary>
        /// Builds a Content-Disposition whose file name comes from GetVideoName; callers send its
        /// ToString form as the header value.
        /// </summary>
        public static System.Net.Mime.ContentDisposition GetVideoContentDisposition(string id)
        {
            var cd = new System.Net.Mime.ContentDisposition();
            cd.FileName = GetVideoName(id);
            return cd;

        }

        /// <summary>
        /// Uses &lt;id&gt;.mp4 unless Info/&lt;id&gt;.json exists, in which case the saved Title
        /// plus ".mp4" is used.
        /// </summary>
        public static string GetVideoName(string id)
        {
            var filename = id + ".mp4";
            var infoPath = Downloader.DL.GetPath(true, "Info", id + ".json");
            if (File.Exists(infoPath))
            {
                var json = File.ReadAllText(infoPath);
                filename = JsonConvert.DeserializeObject<SavedVideo>(json).Title + ".mp4";
            }
            // Re-encodes the name from UTF-8 to ASCII with an empty-string replacement fallback,
            // so each non-ASCII character is dropped rather than substituted. For example, "Café
            // Déjà vu.mp4" becomes "Caf Dj vu.mp4".
            var ascii = System.Text.Encoding.ASCII.GetString(
                      System.Text.Encoding.Convert(
                        System.Text.Encoding.UTF8,
                        System.Text.Encoding.GetEncoding(
                          System.Text.Encoding.ASCII.EncodingName,
                          new System.Text.EncoderReplacementFallback(string.Empty),
                          new System.Text.DecoderExceptionFallback()
                          ),
                        System.Text.Encoding.UTF8.GetBytes(filename)
                      )
                    );
            return ascii;
        }

        /// <summary>
        /// Saves each uploaded part under webSitePath using the file name the client sent, so
        /// uploads land where RootPath serves them. The first name that resolves outside the folder
        /// stops the loop with a 400 response, and parts saved before it stay on disk.
        /// </summary>
        public static void UploadFiles(Request rq, Response rp, Dictionary<string, string> args)
        {
            var files = rq.ParseBody(args);
            foreach (var file in files.Values)
            {
                var target = CombineWithinBase(webSitePath, file.FileName);
                if (target == null)
                {
                    rp.WithCode(System.Net.HttpStatusCode.BadRequest);
                    rp.AsText("Invalid file name", "text/plain");
                    return;
                }
                file.Save(target, false);
            }
            rp.AsText("uploaded", "text/plain");
        }

        /// <summary>
        /// Resolves relativePath against basePath and returns the full path only if it lies
        /// strictly inside the base folder; otherwise it returns null. An empty base means the
        /// current directory. The separator appended to root stops /srv/store from matching
        /// /srv/storeroom, and the length check rejects the base folder itself, such as "" or ".".
        /// For example, "../etc/x" against /srv/store resolves to /srv/etc/x, which lacks the
        /// prefix and yields null. A rooted relativePath replaces root in Path.Combine and fails
        /// the same way.
        /// </summary>
        private static string CombineWithinBase(string basePath, string relativePath)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, relativePath ?? string.Empty));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length ? full : null;
        }

            /// <summary>
            /// Answers with 426 Upgrade Required plus Upgrade and Connection headers and sets UTF-8
            /// as the response encoding. It then hands the response to
            /// SSE.ServerSentEventItem.RegisterResponse instead of writing a body here.
            /// </summary>
            public static void Socket(Request rq, Response rp, Dictionary<string, string> args)
        {

            rp.AddHeader("Upgrade", "TSocket");
            rp.AddHeader("Connection", "Upgrade");
            rp.WithCode(System.Net.HttpStatusCode.UpgradeRequired);
            rp.ContentEncoding = System.Text.Encoding.UTF8;
            SSE.ServerSentEventItem.RegisterResponse(rp);

        }

        public static void Index(Request rq, Response rp, Dictionary<string, string> args)
        {
            // The index page is served by its fixed name from webSitePath, without going through
            // CombineWithinBase.
            rp.AsFile(rq, Path.Combine(webSitePath, "index.html"));
        }

        public static void RootPath(Request rq, Response rp, Dictionary<string, string> args)
        {
            // Drops any query string before resolving the path, so "app.js?v=3" becomes "app.js".
            // A path that resolves outside webSitePath, or to the folder itself, gets a 404
            // response.
            var filepath = CombineWithinBase(webSitePath, args["Path"].Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries)[0]);
            if (filepath == null)
            {
                rp.WithCode(System.Net.HttpStatusCode.NotFound);
                rp.AsText("Not Found", "text/plain");
                return;
            }
            rp.AsFile(rq, filepath);
        }

        /// <summary>
        /// Adds CORS headers to every response; returning false lets the request go on to its
        /// matched route handler.
        /// </summary>
        public static bool Route_Before(Request request, Response response)
        {
            response.WithCORS();
            return false;
        }

    }
}
