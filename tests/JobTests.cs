/*
 * Tests the program's HTTP routes by their visible effects: files under its storage folder, lines
 * in its console output, and the status, headers and bodies of its answers. Results of queued work
 * are polled with RunningProgram.WaitFor instead of being asserted right after the request.
 * StoredFile expects .json in Info and .mp4 in every other folder, Audio included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SeltezoYoutubeDownloader.Server.Models;
using Xunit;

namespace tests
{
    // Each test drives its own running program, which reaches YouTube's stand-in through the settings of stubs/youtube/start.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The theory rows expect Playlist to list Bread and Drum, MusicChannel to list Drum and
        /// Jazz, and User to list Lake, Bread and Comet.
        /// </summary>
        private const string Lake = "Lk4mQ8zPa1B", Bread = "Bv7nR2xWc5D", Comet = "Ct9pS3yXe6F", Drum = "Dw2qT4zYg7H", Jazz = "Ex5rU6aZh8J";
        private const string Playlist = "PLk2Xb7Qw4Er9Ty1Ui3Op5As8Df6Gh0Jz", MusicChannel = "UCa7Jd4sQe9Gt2Fh6Kw1Zc0N", User = "naturekitchen";
        private readonly RunningProgram program = new RunningProgram();

        public void Dispose()
        {
            program.Dispose();
        }

        private string StoredFile(string folder, string id)
        {
            return program.StoragePath(folder, id + (folder == "Info" ? ".json" : ".mp4"));
        }

        private void WaitForFiles(string folder, params string[] ids)
        {
            RunningProgram.WaitFor(() => ids.All(id => File.Exists(StoredFile(folder, id))));
        }

        private string[] QueuedIds()
        {
            return JsonConvert.DeserializeObject<List<SavedVideo>>(program.Get("/api/QueueList")).Select(v => v.Id).ToArray();
        }

        [Fact]
        public void ServesWebSiteFromTheFolderThatLocTxtNames()
        {
            // The home page must hold the AddItems form. A .thtml file is served as is, with its
            // {{VideoId}} placeholder unfilled, even with a query string on the URL.
            Assert.Contains("action=\"/api/AddItems\"", program.Get("/"));
            Assert.Contains("{{VideoId}}", program.Get("/watch_page.thtml?x=1"));
            Assert.Equal("true", program.Get("/api/Storage/DirectoryExists/WebSite"));
            Assert.Equal(HttpStatusCode.NotFound, program.Client.GetAsync("/nothing.html").Result.StatusCode);
        }

        [Fact]
        public void AddItemsQueuesThePostedList()
        {
            // One item is posted as an uploaded JSON file named items, with Type 0 (Video) and
            // Resolution 2 (Audio), so success shows as an Audio file for Jazz.
            var json = $"[{{\"Id\":\"{Jazz}\",\"Type\":0,\"Resolution\":2}}]";
            var form = new MultipartFormDataContent { { new StringContent(json), "items", "items.json" } };
            program.Client.PostAsync("/api/AddItems", form).Result.EnsureSuccessStatusCode();
            WaitForFiles("Audio", Jazz);
        }

        [Fact]
        public void AddFileDownloadsWithTheCookiesOfCookiesTxt()
        {
            using var server = new FileServer();
            // The file URL is appended unencoded to the route. The assert expects the request to
            // carry the session cookie from the program's cookies.txt.
            program.Get($"/api/AddFile/{server.Url}notes.txt");
            RunningProgram.WaitFor(() => File.ReadAllText(program.StoragePath("Download", "notes.txt")) == "served /notes.txt");
            Assert.Equal("session=fromcookiestxt", server.Cookie);
        }

        [Fact]
        public void AddCaptionsWritesOneSrtALanguage()
        {
            // Each caption language gets its own file; the English file is checked for its full
            // second cue with SRT timestamps.
            program.Get($"/api/AddCaptions/{Lake}");
            RunningProgram.WaitFor(() => File.ReadAllText(program.StoragePath("ClosedCaptions", Lake, "fr.srt")).Contains("Bonjour du lac"));
            Assert.Contains("2\n00:00:02,000 --> 00:00:03,500\nThe water is calm", File.ReadAllText(program.StoragePath("ClosedCaptions", Lake, "en.srt")));
        }

        [Fact]
        public void AddVideoInfoSavesInfoAndThumbnailsAfterAnIdThatYouTubeLacks()
        {
            // An id that cannot be fetched must only log an error, and the next request then shows
            // that work still goes on after the failure.
            program.Get("/api/AddVideo/zzzzzzzzzzz");
            RunningProgram.WaitFor(() => program.Output.Contains("Video 'zzzzzzzzzzz' is not available"));
            program.Get($"/api/AddVideoInfo/{Comet}");
            RunningProgram.WaitFor(() => File.Exists(program.StoragePath("Thumbnails", "320x180", Comet + ".jpg")));
            Assert.Equal("Comet Over The Desert", JsonConvert.DeserializeObject<SavedVideo>(File.ReadAllText(StoredFile("Info", Comet))).Title);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(program.StoragePath("Thumbnails", "480x360", Comet + ".jpg")).Take(2));
        }

        [Fact]
        public void AddVideoAndAddVideoResDownloadEachResolution()
        {
            // AddVideo alone lands in NotConverted, AddVideoRes/0 in Converted and AddVideoRes/2
            // in Audio. The Converted file must also be larger than the -vidonly.bkp file left
            // beside it.
            program.Get($"/api/AddVideo/{Drum}");
            program.Get($"/api/AddVideoRes/0/{Drum}");
            program.Get($"/api/AddVideoRes/2/{Drum}");
            WaitForFiles("NotConverted", Drum);
            WaitForFiles("Converted", Drum);
            WaitForFiles("Audio", Drum);
            Assert.True(new FileInfo(StoredFile("Converted", Drum)).Length > new FileInfo(program.StoragePath("Converted", Drum + "-vidonly.bkp")).Length);
        }

        [Fact]
        public void RedownloadQueuesEveryVideoWithInfo()
        {
            program.Get($"/api/AddVideoInfo/{Bread}");
            // Waiting for the Info file first ensures Redownload sees the video. Both the default
            // form and the Resolution 2 form then queue it.
            WaitForFiles("Info", Bread);
            program.Get("/api/Redownload");
            program.Get("/api/Redownload/2");
            WaitForFiles("NotConverted", Bread);
            WaitForFiles("Audio", Bread);
        }

        [Fact]
        public void WatchRendersThePageOfTheVideo()
        {
            Assert.Contains($"<video controls src=\"/api/Storage/Video/{Lake}\">", program.Get($"/api/Watch/{Lake}"));
        }

        [Theory]
        [InlineData("AddPlaylistOnly", "AddPlaylist", Playlist, "NotConverted", Bread, Drum)]
        [InlineData("AddChannelOnly", "AddChannelRes/2", MusicChannel, "Audio", Drum, Jazz)]
        [InlineData("AddUserOnly", "AddUser", User, "NotConverted", Lake, Bread, Comet)]
        public void ListingRoutesSaveInfoThenDownloadTheirVideos(string only, string download, string id, string folder, params string[] videos)
        {
            program.Get($"/api/{only}/{id}");
            WaitForFiles("Info", videos);
            // After the info-only route, an unknown id is requested and its error awaited. The
            // queue and output checks therefore run once a later request has been handled, and
            // they require an empty queue and no Download line.
            program.Get("/api/AddVideo/zzzzzzzzzzz");
            RunningProgram.WaitFor(() => program.Output.Contains("Video 'zzzzzzzzzzz' is not available"));
            Assert.Empty(QueuedIds());
            Assert.DoesNotContain("Download: ", program.Output);
            program.Get($"/api/{download}/{id}");
            WaitForFiles(folder, videos);
        }

        [Fact]
        public void SearchFindsEachKindAndSearchOnlySavesNoThumbnails()
        {
            // SearchOnly for picks must return just the Weekend Picks playlist and create no
            // Thumbnails folder. Search for n must find a video, the playlist and a channel, and
            // save the video's 120x90 thumbnail.
            var only = JsonConvert.DeserializeObject<List<SavedMedia>>(program.Get("/api/SearchOnly/picks"));
            Assert.Equal(("Weekend Picks", InfoType.Playlist), only.Select(m => (m.Title, m.Kind)).Single());
            Assert.False(Directory.Exists(program.StoragePath("Thumbnails")));
            var found = JsonConvert.DeserializeObject<List<SavedMedia>>(program.Get("/api/Search/n")).Select(m => (m.Id, m.Kind)).ToList();
            Assert.Contains((Jazz, InfoType.Video), found);
            Assert.Contains((Playlist, InfoType.Playlist), found);
            Assert.Contains(("UCq3Wm1xTz8bR5nK0vLp2yHd", InfoType.Channel), found);
            Assert.True(File.Exists(program.StoragePath("Thumbnails", "120x90", Jazz + ".jpg")));
        }

        [Fact]
        public void QueueMoveAndQueueMove2ReorderTheQueueList()
        {
            using var server = new FileServer();
            // The held file keeps the first download waiting on Gate, so the three videos stay
            // queued while being reordered; disposing the server releases it.
            program.Get($"/api/AddFile/{server.Url}held.bin");
            RunningProgram.WaitFor(() => program.Output.Contains($"Download: {server.Url}held.bin"));
            foreach (var id in new[] { Lake, Bread, Comet })
                program.Get($"/api/AddVideo/{id}");
            RunningProgram.WaitFor(() => QueuedIds().Length == 3);
            var queued = QueuedIds();
            // Each reorder is checked as soon as its request returns: last/top moves the third
            // entry to the front, and remove/<id> drops that id.
            program.Get("/api/QueueMove/last/top");
            Assert.Equal(new[] { queued[2], queued[0], queued[1] }, QueuedIds());
            program.Get($"/api/QueueMove2/remove/{queued[0]}");
            Assert.Equal(new[] { queued[2], queued[1] }, QueuedIds());
        }

        [Fact]
        public void TSocketStreamsTheDownloadEventsAndProgressFollowsIt()
        {
            // ResponseHeadersRead returns once headers arrive, so the still-open event stream can
            // be read. It is opened before AddVideo so that the start event reaches it.
            var events = new StreamReader(program.Client.GetAsync("/api/TSocket", HttpCompletionOption.ResponseHeadersRead).Result.Content.ReadAsStream());
            var done = $"event: done\ndata: {{\"Id\":\"{Lake}\"";
            var read = Task.Run(() =>
            {
                var text = new StringBuilder();
                while (!text.ToString().Contains(done))
                    text.Append(events.ReadLine()).Append('\n');
                return text.ToString();
            });
            program.Get($"/api/AddVideo/{Lake}");
            // The reader loops until Lake's done event arrives, and the 90-second Wait bounds a
            // stream that never sends it.
            Assert.True(read.Wait(TimeSpan.FromSeconds(90)));
            Assert.Contains($"event: start_dl_vid\ndata: {{\"Progress\":0,\"ProgressRaw\":0.0,\"Saved\":{{\"Id\":\"{Lake}\"", read.Result);
            // Afterwards, Progress must report 100 for Lake, with Length equal to the size of the
            // stored NotConverted file.
            RunningProgram.WaitFor(() => JsonConvert.DeserializeObject<VideoDownloadProgress>(program.Get("/api/Progress")) is { Progress: 100, Saved.Id: Lake } p
                && p.Length == new FileInfo(StoredFile("NotConverted", Lake)).Length);
        }

        [Fact]
        public void StorageRoutesListAndServeTheStorageFolderButNotConfig()
        {
            Directory.CreateDirectory(program.StoragePath("Notes", "Inner"));
            File.WriteAllText(program.StoragePath("Notes", "a.txt"), "note");
            Assert.Equal("[\"Inner\"]", program.Get("/api/Storage/GetDirectories/Notes"));
            Assert.Equal("[\"a.txt\"]", program.Get("/api/Storage/GetFiles/Notes"));
            Assert.Equal("[]", program.Get("/api/Storage/GetFiles/Missing"));
            Assert.Equal("true", program.Get("/api/Storage/FileExists/Notes/a.txt"));
            Assert.Equal("false", program.Get("/api/Storage/FileExists/Notes/b.txt"));
            Assert.Equal("note", program.Get("/api/Storage/File/Notes/a.txt"));
            // config is refused even before it exists. The ./ and ../<work folder name>/ forms
            // below lead back into it and are refused too, and its listing comes back empty even
            // though cookies.txt is there.
            Assert.Equal("Access denied", program.Get("/api/Storage/File/config/cookies.txt"));
            Directory.CreateDirectory(program.StoragePath("config"));
            File.WriteAllText(program.StoragePath("config", "cookies.txt"), "stored cookie");
            foreach (var path in new[] { "./config/cookies.txt", $"../{Path.GetFileName(program.Work)}/config/cookies.txt" })
                Assert.EndsWith("\r\n\r\nAccess denied", program.RawGet("/api/Storage/File/" + path));
            Assert.EndsWith("[]", program.RawGet($"/api/Storage/GetFiles/../{Path.GetFileName(program.Work)}/config"));
        }

        [Fact]
        public void StorageVideoServesTheFileUnderItsAsciiTitleAndRefusesBadArguments()
        {
            const string id = "Tt1Tt1Tt1Tt";
            foreach (var (folder, text) in new[] { ("Info", "{\"Id\":\"Tt1Tt1Tt1Tt\",\"Title\":\"Fancy Café\"}"), ("NotConverted", "video"), ("Audio", "audio") })
            {
                Directory.CreateDirectory(program.StoragePath(folder));
                File.WriteAllText(StoredFile(folder, id), text);
            }
            var response = program.Client.GetAsync($"/api/Storage/Video/{id}").Result;
            // The download name keeps only the ASCII characters of the title, so "Fancy Café"
            // gives "Fancy Caf.mp4".
            Assert.Equal("Fancy Caf.mp4", response.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("video", response.Content.ReadAsStringAsync().Result);
            Assert.Equal("audio", program.Get($"/api/Storage/VideoRes/2/{id}"));
            // Each bad argument must get a 400 with this exact text: a resolution that is not a
            // number, a resolution outside 0 to 2, and an id that is not a video id.
            foreach (var (path, answer) in new[] { ($"VideoRes/x/{id}", "Res is not a number"), ($"VideoRes/3/{id}", "Invalid Resolution Number must be either 0, 1 or 2"), ("Video/bad", "Invalid Video ID or URL") })
            {
                response = program.Client.GetAsync("/api/Storage/" + path).Result;
                Assert.Equal((HttpStatusCode.BadRequest, answer), (response.StatusCode, response.Content.ReadAsStringAsync().Result));
            }
        }

        [Fact]
        public void UploadPutsFilesIntoWebSiteAndNoPathLeavesIt()
        {
            var form = new MultipartFormDataContent { { new StringContent("<p>extra</p>"), "file", "extra.html" } };
            // Uploaded files are served at the site root. A name containing ../ gets a 400 and
            // writes nothing into the storage folder.
            Assert.Equal("uploaded", program.Client.PostAsync("/api/upload/", form).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("<p>extra</p>", program.Get("/extra.html"));
            var escape = new MultipartFormDataContent { { new StringContent("x"), "file", "../escape.html" } };
            Assert.Equal(HttpStatusCode.BadRequest, program.Client.PostAsync("/api/upload/", escape).Result.StatusCode);
            Assert.False(File.Exists(program.StoragePath("escape.html")));
            File.WriteAllText(program.StoragePath("secret.txt"), "secret");
            // The raw /../ request must get a 404, not the secret.txt file in the storage folder.
            Assert.StartsWith("HTTP/1.1 404", program.RawGet("/../secret.txt"));
        }
    }
}
