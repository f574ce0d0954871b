/*
 * Runs the server's download pipeline through one shared instance, DL. Request methods parse an id
 * or URL and push an InfomationQueueItem onto the front of infoQueue. ListenForQueueItem drains
 * that list, resolves each item with DownloadData and, when the item asks for it, moves the
 * resulting SavedVideoObject entries to the front of Queue. DownloadThread drains Queue one entry
 * at a time, streams a plain HTTP file or YouTube streams into folders under StorageLocation,
 * resumes partial files, and reports through the shared progress object P, which SendProgress
 * pushes as server-sent events. ModQueue and ModQueue2 reorder Queue under the same lock the
 * workers use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using CookiesTxt;
using Dasync.Collections;
using Newtonsoft.Json;
using SSE;
using SeltezoYoutubeDownloader.Server.Functions;
using SeltezoYoutubeDownloader.Server.Models;
using YoutubeExplode;
using YoutubeExplode.Common;
using YoutubeExplode.Search;
using YoutubeExplode.Videos.ClosedCaptions;
using YoutubeExplode.Videos.Streams;
using youtube_downloader.Server.Models;
using Resolution = SeltezoYoutubeDownloader.Server.Models.Resolution;

namespace youtube_downloader.Server.Functions
{
    /// <summary>
    /// Both worker loops and all static request methods act on the single instance held in DL, so
    /// its two lists are the shared state between callers and workers.
    /// </summary>
    public class Downloader
    {
        /// <summary>
        /// Set by CreateYoutubeClient when DL is built, so it carries the same cookies as ytc.
        /// Plain-file downloads and thumbnail fetches reuse it.
        /// </summary>
        private static HttpClient Http;
        /// <summary>
        /// One progress record shared by every download. DownloadThread sets Saved and Length on
        /// it, and DownloadP updates Progress and ProgressRaw.
        /// </summary>
        static VideoDownloadProgress P = new VideoDownloadProgress();
        /// <summary>
        /// Counts SendProgress calls since the last push; it is reset to 0 each time an event is
        /// sent.
        /// </summary>
        private static int WAITS=0;
        /// <summary>
        /// Created during static initialisation, which also runs CreateYoutubeClient through the
        /// ytc initialiser, so Http is assigned before any static method uses it.
        /// </summary>
        public static Downloader DL = new Downloader();
        const int NUM_WAITS = 10; 
        /// <summary>
        /// Pending lookups, newest first, because every request method inserts at index 0. It is
        /// locked on itself by producers and by ListenForQueueItem.
        /// </summary>
        public List<InfomationQueueItem> infoQueue = new List<InfomationQueueItem>();
        internal YoutubeClient ytc = CreateYoutubeClient();
        /// <summary>
        /// Maps a 0..1 fraction onto P, for example 0.4567 gives Progress 45 and ProgressRaw
        /// 0.4567, then asks SendProgress to push it. Progress&lt;T&gt; runs this handler on the
        /// synchronization context captured when the field was initialised, or on the thread pool
        /// if there was none.
        /// </summary>
        Progress<double> DownloadP = new Progress<double>((e) =>
        { P.Progress = (int)(e * 100); P.ProgressRaw = e; SendProgress(); });

        /// <summary>
        /// Builds an HttpClient whose handler holds cookies from config/cookies.txt when that file
        /// exists, and wraps it in a YoutubeClient. The config folder is created first, so the
        /// existence check always has a folder to look in.
        /// </summary>
        static public YoutubeClient CreateYoutubeClient()
        {
            var handler = new HttpClientHandler();

            System.IO.Directory.CreateDirectory("config");
            string cookiePath = System.IO.Path.Combine("config", "cookies.txt");
            if (System.IO.File.Exists(cookiePath))
            {
                // Parsed as a cookies.txt cookie file and added in one batch to the handler's
                // container, so every request through Http sends the matching cookies.
                var cookieCollection = CookiesTxt.Parser.ParseFileAsCookieCollection(cookiePath);
                handler.CookieContainer.Add(cookieCollection);
            }
            // Overwrites the static Http on every call, so the last client created is the one
            // plain-file and thumbnail downloads use.
            Http = new HttpClient(handler);
            return new YoutubeClient(Http);
        }

        /// <summary>
        /// Returns the live shared object, not a snapshot, so its fields can change while a caller
        /// reads them.
        /// </summary>
        internal static VideoDownloadProgress GetProgress()
        {
            return P;
        }

        /// <summary>
        /// Throttles events to one push per eleven calls. WAITS counts 0 through 9 and returns
        /// early each time; on the eleventh call the test 10 &lt; 10 fails, the counter is reset
        /// and the current state of P is pushed as a progress event.
        /// </summary>
        public static void SendProgress()
        {
            if (WAITS++ < NUM_WAITS) return;
            WAITS = 0;
            ServerSentEventItem.PushEvent("progress", P);
        }
        /// <summary>
        /// Serialises only the Video of each queued entry, in queue order, while holding the Queue
        /// lock so workers can't change the list during enumeration.
        /// </summary>
        internal static string GetQueue()
        {
            string s;

            lock (DL.Queue)
                s = JsonConvert.SerializeObject(DL.Queue.Select(o => o.Video));
            return s;
        }

        /// <summary>
        /// Endless loop that takes the front item of infoQueue. The lock is held only for the
        /// dequeue, so request methods can keep adding while DownloadData does its network work.
        /// </summary>
        public async Task ListenForQueueItem()
        {
            while (true)
            {
                bool any = false;
                InfomationQueueItem elem = null;
                lock (infoQueue)
                {
                    any = infoQueue.Count > 0;
                    if (any)
                    {
                        elem = infoQueue[0];
                        infoQueue.RemoveAt(0);
                    }
                }
                if (any)
                {
                    try
                    {
                        // DownloadData resolves the item into video records. If the item was
                        // queued with the flag set, they go on to the download queue; otherwise
                        // only the lookup happens.
                        var videos = await elem.DownloadData();

                        if (elem.DownloadActualDataAfterwards)
                            _DownloadVideos(videos);
                    }
                    catch (Exception ex)
                    {
                            // A failing item is logged and dropped. It is not re-queued, and the
                            // loop moves on to the next one.
                            Console.WriteLine(ex.Message);
                    }
                }
             
            }
        }

        /// <summary>
        /// Moves the queued entry whose Video.Id equals id. mvto is one of top, bottom, remove, up,
        /// down or a numeric target index; any other text does nothing. Only the first match is
        /// moved, and an id that is not queued returns without change.
        /// </summary>
        internal static void ModQueue2(string mvto, string id)
        {
            try
            {
                lock (DL.Queue)
                {
                    int idx = -1;
                    for (int i = 0; i != DL.Queue.Count; ++i)
                    {
                        if (DL.Queue[i].Video.Id == id)
                        {
                            idx = i;
                            break;
                        }
                    }
                    if (idx < 0)
                        return;
                    // Each branch removes the entry and reinserts it, so the list length only
                    // shrinks for remove.
                    if (mvto == "top")
                    {
                            var t = DL.Queue[idx];
                        DL.Queue.Remove(t);
                            DL.Queue.Insert(0, t);
                    }
                    else if (mvto == "bottom")
                    {
                            var t = DL.Queue[idx];
                            DL.Queue.Remove(t);
                            DL.Queue.Add(t);
                    }
                    else if (mvto == "remove")
                    {
                            var t = DL.Queue[idx];
                            DL.Queue.Remove(t);
                    }
                    else if (mvto == "up")
                    {
                            // Already at the front, so up does nothing.
                            if(idx > 0) {

                                var t = DL.Queue[idx];
                                DL.Queue.Remove(t);
                                DL.Queue.Insert(idx - 1, t);
                        }
                    }
                    else if (mvto == "down")
                    {
                            // Already at the end, so down does nothing.
                            if (idx < DL.Queue.Count - 1)
                            { 
                            var t = DL.Queue[idx];
                            DL.Queue.Remove(t);
                            DL.Queue.Insert(idx + 1, t);
                        }
                            
                    }
                    else
                    {
                        int v;
                        if (int.TryParse(mvto, out v))
                        {
                            var t = DL.Queue[idx];
                            DL.Queue.Remove(t);
                                // The removal shifts later entries down by one, so a target past
                                // the old position is reduced by one. Example: [A,B,C,D], moving A
                                // to 2 removes it to get [B,C,D], then inserts at 1, giving
                                // [B,A,C,D]: A lands just before C, which was at index 2.
                                if (v > idx)
                                {
                                    DL.Queue.Insert(v-1, t);
                                }
                                else DL.Queue.Insert(v, t);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as an out-of-range numeric target throw from List.Insert and are
                // only logged.
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Same moves as ModQueue2, but the entry is chosen by position. index "last" means the
        /// final entry, unparsable text means 0, and a value past the end is clamped to the last
        /// entry.
        /// </summary>
        internal static void ModQueue(string mvto, string index)
        {
            try
            {
                lock (DL.Queue)
                {
                    int idx = 0;
                    if (index == "last")
                    {
                        idx = DL.Queue.Count - 1;
                    }
                    else
                    {
                        if (!int.TryParse(index, out idx))
                            idx = 0;
                    }
                    // Clamp example: with 3 entries, index "9" becomes 2. With an empty queue the
                    // index becomes -1, and the list access throws into the catch below.
                    if (idx >= DL.Queue.Count)
                    {
                        idx = DL.Queue.Count - 1;
                    }

                    if (mvto == "top")
                    {
                        var t = DL.Queue[idx];
                        DL.Queue.Remove(t);
                        DL.Queue.Insert(0, t);
                    }
                    else if (mvto == "bottom")
                    {
                        var t = DL.Queue[idx];
                        DL.Queue.Remove(t);
                        DL.Queue.Add(t);

                    }
                    else if (mvto == "remove")
                    {
                        var t = DL.Queue[idx];
                        DL.Queue.Remove(t);

                    }
                    else if (mvto == "up")
                    {
                        if (idx > 0)
                        {
                            var t = DL.Queue[idx];
                            DL.Queue.Remove(t);
                            DL.Queue.Insert(idx - 1, t);
                        }

                    }
                    else if (mvto == "down")
                    {
                        if (idx < DL.Queue.Count - 1)
                        {
                            var t = DL.Queue[idx];
                            DL.Queue.Remove(t);
                            DL.Queue.Insert(idx + 1, t);
                        }
                    }
                    else
                    {
                        int v;
                        if (int.TryParse(mvto, out v))
                        {
                            var t = DL.Queue[idx];
                            DL.Queue.Remove(t);
                            // Same one-step correction as ModQueue2: a target after the old slot
                            // is reduced by one because removal shifted the list.
                            if (v > idx)
                            {
                                DL.Queue.Insert(v - 1, t);
                            }
                            else DL.Queue.Insert(v, t);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Queues a channel lookup with the download flag off, so channel info is fetched but no
        /// media is downloaded. Text that does not parse as a channel id is ignored.
        /// </summary>
        internal static void DownloadChannelOnly(string id)
        {
            var chid = YoutubeExplode.Channels.ChannelId.TryParse(id);
            if (chid != null)
            {
                var e = new InfomationQueueItem(chid.Value, Resolution.NoConvert, false);
                lock (DL.infoQueue)
                    DL.infoQueue.Insert(0, e);
            }
           
        }
        /// <summary>
        /// Converts each triplet with the download flag on and skips those that return null. The
        /// batch is inserted at the front in one call, so it keeps its own order ahead of older
        /// items.
        /// </summary>
        public static void DownloadItems(List<IDResolutionTypeTriplet> items)
        {
            var lst = new List<InfomationQueueItem>();
                foreach(var item in items)
                {
                    var q = item.ToInfomationQueueItem(true);
                    if (q != null)
                        lst.Add(q);
                }
            if(lst.Count>0)
            lock(DL.infoQueue)
                    DL.infoQueue.InsertRange(0, lst);
        }
        /// <summary>
        /// User-name counterpart of DownloadChannelOnly: info only, at the front of infoQueue,
        /// ignored when the name does not parse.
        /// </summary>
        internal static void DownloadUserOnly(string id)
        {
            
            var userName = YoutubeExplode.Channels.UserName.TryParse(id);
            if (userName != null)
            {
                var e = new InfomationQueueItem(userName.Value, Resolution.NoConvert, false);
                lock (DL.infoQueue)
                    DL.infoQueue.Insert(0, e);
            }
        }
        /// <summary>
        /// True when the file at path is missing or empty, meaning the download still has to run. A
        /// non-empty finished file makes the callers skip the work. Example: a 0-byte Id.mp4 left
        /// behind gives true, so the file is downloaded again.
        /// </summary>
        public bool Continue(string path)
        {
            if (System.IO.File.Exists(path))
            {
                using (var f = System.IO.File.OpenRead(path))
                {
                return f.Length == 0;
                    }
            }else return true;

        }
        /// <summary>
        /// Reads loc.txt on every call, so editing the file changes where later downloads go
        /// without a restart. Trailing CR/LF are trimmed and the folder is created. If loc.txt is
        /// missing, or CreateDirectory throws (an empty path throws ArgumentException), the current
        /// directory is used.
        /// </summary>
        string GetStorageLocation()
        {
            if (System.IO.File.Exists("loc.txt"))
            {
                string s = System.IO.File.ReadAllText("loc.txt").TrimEnd('\r', '\n');
                try
                {
                    System.IO.Directory.CreateDirectory(s);
                    if (System.IO.Directory.Exists(s))
                    { 
                        return s;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            return Environment.CurrentDirectory;
        }
        /// <summary>
        /// Recomputed on every access, so each GetPath call reads loc.txt again.
        /// </summary>
        public string StorageLocation { get => GetStorageLocation(); }

        /// <summary>
        /// Inserts the batch at positions 0, 1, 2..., putting it ahead of everything already queued
        /// while keeping its own order. Example: queue [X] and items [A,B] give [A,B,X].
        /// </summary>
        void _DownloadVideos(SavedVideoObject[] items)
        {
            int n = 0;
            lock (Queue)
                foreach (var item in items)
                {
                    Queue.Insert(n++, item);
                }
        }

        /// <summary>
        /// One step of a free-name search. On the first call (i == 1) it tests nameSrc itself and
        /// leaves nameDest as the caller set it. Later calls set nameDest to "name (i).ext" in the
        /// same folder and test that. Example: if a.zip and "a (2).zip" exist, the caller's loop
        /// stops with nameDest "a (3).zip" and i = 4.
        /// </summary>
        public bool FileExists(string nameSrc, ref string nameDest, ref int i)
        {
            if (i == 1)
            {
                i++;
                return System.IO.File.Exists(nameSrc);
            }
            else
            {
                nameDest= System.IO.Path.Combine(System.IO.Path.GetDirectoryName(nameSrc), System.IO.Path.GetFileNameWithoutExtension(nameSrc) + $" ({i})" + System.IO.Path.GetExtension(nameSrc));
                i++;
                return System.IO.File.Exists(nameDest);
            }
        }

        /// <summary>
        /// Pending media downloads, processed from index 0. It is locked on itself by
        /// DownloadThread, the reorder methods and _DownloadVideos.
        /// </summary>
        public List<SavedVideoObject> Queue = new List<SavedVideoObject>();
        /// <summary>
        /// Endless worker loop. Each pass removes the front entry under the lock, records it in P,
        /// then downloads outside the lock so the queue stays editable. Every pass ends with a
        /// blocking 4-second Thread.Sleep, including passes where the queue was empty.
        /// </summary>
        public async Task DownloadThread()
        {
            while (true)
            {
               
                bool any = false;
                SavedVideoObject elem = null;
                lock (Queue)
                {
                    any = Queue.Count > 0;
                    if (any)
                    {
                        elem = Queue[0];
                        Queue.RemoveAt(0);
                        // Set before the lock is released, so a progress request already names the
                        // item being downloaded.
                        P.Saved = elem.Video;
                                        // For plain files, Video.Id holds the source URL rather
                                        // than a video id, hence the different log text.
                                        if (elem.RegularFile)
                                        {
                                            Console.WriteLine("Download: " + elem.Video.Id);
                                        }
                                        else
                                        {
                                            Console.WriteLine("Download: " + elem.Video.Title);
                                        }
                    }
                }
                if (any)
                {
                    try
                    {
                                    if (elem.RegularFile)
                                    {
                                        ServerSentEventItem.PushEvent("start_dl_file", P);

                                        // GetAsync waits until headers are read, so the length and
                                        // Content-Disposition can be inspected before the body is
                                        // streamed.
                                        var resp = await Http.GetAsync(elem.Video.Id);
                                        long? size = resp.Content.Headers.ContentLength;
                                        Uri uri = new Uri(elem.Video.Id);
                                        var path = uri.AbsolutePath;
                                        string fileName = "file.bin";
                                        // The default name is the last segment of the URL path.
                                        // Example: /files/setup.exe gives setup.exe, and a bare
                                        // "/" leaves an empty string that is replaced below.
                                        if (path.Contains("/"))
                                        {
                                            fileName = path.Substring(path.LastIndexOf('/') + 1);
                                        }
                                        if (resp.Content.Headers.Contains("Content-Disposition"))
                                        {
                                            // A Content-Disposition header takes priority over the
                                            // URL-derived name.
                                            fileName = resp.Content.Headers.ContentDisposition.FileName;
                                        }
                                        // Keeps only the final path component, so the file is
                                        // written directly inside the Download folder under
                                        // StorageLocation.
                                        fileName = System.IO.Path.GetFileName(fileName);
                                        if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == "..")
                                        {
                                            fileName = "file.bin";
                                        }
                                        int i = 1;
                                        // The short name is shown to clients before it is turned
                                        // into a full path.
                                        P.Saved.Title = fileName;
                                        fileName = GetPath(true, "Download", fileName);
                                        var destination = fileName;
                                        // The empty body is intended: FileExists advances i and
                                        // destination on each call until a free name is found.
                                        while (FileExists(fileName, ref destination, ref i))
                                        {
                                            
                                        }

                                        // Without a positive Content-Length the divisor is
                                        // long.MaxValue, so the reported fraction stays close to 0
                                        // for the whole transfer.
                                        long sz = long.MaxValue;
                                        if (size.HasValue && size.Value > 0)
                                        {
                                            sz = size.Value;
                                        }

                                        P.Length = sz;
                                        long sofar = 0;

                                        byte[] array = new byte[1024 * 4];
                                        int bytesRead = 0;
                                        IProgress<double> prog = DownloadP;


                                        // Progress is reported on every sixth 4 KB chunk, when n
                                        // passes 5, which limits how often DownloadP and
                                        // SendProgress are invoked.
                                        int interval = 5, n = 0;
                                        using (System.IO.Stream stream = await resp.Content.ReadAsStreamAsync())
                                        using (var f = System.IO.File.Create(destination))
                                        {
                                            do
                                            {
                                                bytesRead = await stream.ReadAsync(array, 0, array.Length);
                                                sofar += bytesRead;

                                                // The final read returns 0, so the last loop pass
                                                // writes nothing before the loop exits.
                                                await f.WriteAsync(array, 0, bytesRead);
                                                if (++n > interval)
                                                {
                                                    n = 0; prog.Report((double)sofar / sz);
                                                }

                                            }
                                            while (bytesRead > 0);
                                        }
                                    }else { 
                        ServerSentEventItem.PushEvent("start_dl_vid", P);
                        switch (elem.Resolution)
                        {
                            // Video-only and audio-only streams are fetched separately and then
                            // muxed. Progress is split by ProgressTwo, built from the two byte
                            // sizes, into a Video and an Audio reporter that both feed DownloadP.
                            case Resolution.Convert:
                                // The video part keeps this name and is not renamed, so the resume
                                // below reopens it whenever the muxed output is still missing.
                                var videoOnlyFile = GetPath(true, "Converted", elem.Video.Id + "-vidonly.bkp");
                                var audioTempFile = GetPath(true, "Audio", elem.Video.Id + "incomplete.mp4");
                                // Same Audio folder names as the Audio case, so an audio file
                                // already finished there is reused and not downloaded again.
                                var audioTempFile2 = GetPath(true, "Audio", elem.Video.Id + ".mp4");
                                var vidTempMuxed = GetPath(true, "Converted", elem.Video.Id + ".mp4");
                                var muxTempFile = GetPath(true, "Converted", "conv.mkv");
                                // The whole conversion is skipped once a non-empty Id.mp4 exists
                                // in Converted.
                                if (Continue(vidTempMuxed))
                                {
                                    var streamManifest = await ytc.Videos.Streams.GetManifestAsync(elem.Video.Id);
                                    var streamInfo = streamManifest.GetAudioOnlyStreams().GetWithHighestBitrate();
                                    IStreamInfo videoStreamInfo = streamManifest.GetVideoOnlyStreams().GetWithHighestVideoQuality();
                                    P.Length = videoStreamInfo.Size.Bytes + streamInfo.Size.Bytes;
                                    var prog = new ProgressTwo(videoStreamInfo.Size.Bytes, streamInfo.Size.Bytes, DownloadP);
                                    using (var dl = System.IO.File.Open(videoOnlyFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
                                    using (System.IO.Stream stream = await ytc.Videos.Streams.GetAsync(videoStreamInfo))
                                    {
                                        var totalsz = stream.Length;
                                        var vsz = dl.Length;
                                        IProgress<double> dd = prog.Video;
                                        // An already complete part reports 100% at once. The seek
                                        // below then places the source at its end, so the read
                                        // loop ends on the first pass.
                                        if (vsz >= totalsz)
                                            dd.Report(1);
                                        // Both streams are moved to the length already on disk, so
                                        // bytes from an earlier interrupted run are kept and only
                                        // the remainder is appended.
                                        stream.Seek(dl.Length, System.IO.SeekOrigin.Begin);
                                        dl.Seek(dl.Length, System.IO.SeekOrigin.Begin);
                                        byte[] array = new byte[1024 * 4];
                                        int bytesRead = 0;
                                        do
                                        {
                                            bytesRead = stream.Read(array, 0, array.Length);
                                            dl.Write(array, 0, bytesRead);
                                            vsz += bytesRead;
                                            var pc = (double)vsz / totalsz;
                                            dd.Report(pc);
                                        }
                                        while (bytesRead > 0);
                                    }
                                    prog.Video.Report(1);
                                    if (Continue(audioTempFile2))
                                    {
                                        using (var dl = System.IO.File.Open(audioTempFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
                                        using (var stream = await ytc.Videos.Streams.GetAsync(streamInfo))
                                        {
                                            var totalsz = stream.Length;
                                            var vsz = dl.Length;
                                            IProgress<double> dd = prog.Audio;
                                            if (vsz >= totalsz)
                                                dd.Report(1);
                                            stream.Seek(dl.Length, System.IO.SeekOrigin.Begin);
                                            dl.Seek(dl.Length, System.IO.SeekOrigin.Begin);
                                            byte[] array = new byte[1024 * 4];
                                            int bytesRead = 0;
                                            do
                                            {
                                                bytesRead = stream.Read(array, 0, array.Length);
                                                dl.Write(array, 0, bytesRead);
                                                vsz += bytesRead;
                                                var pc = (double)vsz / totalsz;
                                                dd.Report(pc);
                                            }
                                            while (bytesRead > 0);
                                        }
                                        // Renamed only after the stream is fully written, so a
                                        // name without "incomplete" marks a finished audio file
                                        // for Continue.
                                        System.IO.File.Move(audioTempFile, audioTempFile2);
                                    }
                                    prog.Audio.Report(1);
                                    // The mux is written to a fixed temporary name and moved to
                                    // Id.mp4 afterwards, so a non-empty Id.mp4 exists only after
                                    // muxing returns.
                                    ffmpeg.mux(videoOnlyFile, audioTempFile2, muxTempFile);
                                    System.IO.File.Move(muxTempFile, vidTempMuxed);
                                }
                                break;
                            // Downloads the single stream with both audio and video at the highest
                            // video quality offered, resuming into an "incomplete" file that is
                            // renamed when finished.
                            case Resolution.NoConvert:
                                var tempFile = GetPath(true, "NotConverted", elem.Video.Id + "incomplete.mp4");
                                var tempFile2 = GetPath(true, "NotConverted", elem.Video.Id + ".mp4");
                                if (Continue(tempFile2))
                                {
                                    var streamManifest = await ytc.Videos.Streams.GetManifestAsync(elem.Video.Id);
                                    IStreamInfo streamInfo = streamManifest.GetMuxedStreams().GetWithHighestVideoQuality();
                                    P.Length = streamInfo.Size.Bytes;
                                    long sofar = 0;
                                    long totalsz = 0;
                                    using (System.IO.FileStream videoTempFile = System.IO.File.Open(tempFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
                                    using (System.IO.Stream stream = await ytc.Videos.Streams.GetAsync(streamInfo))
                                    {
                                        totalsz = stream.Length;
                                        sofar = videoTempFile.Length;
                                        IProgress<double> prog = DownloadP;
                                        // A temp file already at full length reports 100%, and the
                                        // loop below then ends after one empty read.
                                        if (sofar >= totalsz)
                                            prog.Report(1);
                                        // Resume point: the source is read from the number of
                                        // bytes already saved.
                                        stream.Seek(videoTempFile.Length, System.IO.SeekOrigin.Begin);
                                        videoTempFile.Seek(videoTempFile.Length, System.IO.SeekOrigin.Begin);
                                        byte[] array = new byte[1024 * 4];
                                        int bytesRead = 0;
                                        do
                                        {
                                            bytesRead = stream.Read(array, 0, array.Length);
                                            videoTempFile.Write(array, 0, bytesRead);
                                            sofar += bytesRead;
                                            var pc = (double)sofar / totalsz;
                                            prog.Report(pc);
                                        }
                                        while (bytesRead > 0);
                                    }
                                    System.IO.File.Move(tempFile, tempFile2);
                                }
                                break;
                            // Same resume-and-rename scheme as NoConvert, but for the audio-only
                            // stream with the highest bitrate.
                            case Resolution.Audio:
                                var aTempFile = GetPath(true, "Audio", elem.Video.Id + "incomplete.mp4");
                                var aTempFile2 = GetPath(true, "Audio", elem.Video.Id + ".mp4");
                                if (Continue(aTempFile2))
                                {
                                    var streamManifest = await ytc.Videos.Streams.GetManifestAsync(elem.Video.Id);
                                    IStreamInfo streamInfo = streamManifest.GetAudioOnlyStreams().GetWithHighestBitrate();
                                    P.Length = streamInfo.Size.Bytes;
                                    long sofar = 0;
                                    long totalsz = 0;
                                    using (System.IO.FileStream videoTempFile = System.IO.File.Open(aTempFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite))
                                    using (var stream = await ytc.Videos.Streams.GetAsync(streamInfo))
                                    {
                                        totalsz = stream.Length;
                                        sofar = videoTempFile.Length;
                                        IProgress<double> prog = DownloadP;
                                        if (sofar >= totalsz)
                                            prog.Report(1);
                                        stream.Seek(videoTempFile.Length, System.IO.SeekOrigin.Begin);
                                        videoTempFile.Seek(videoTempFile.Length, System.IO.SeekOrigin.Begin);
                                        byte[] array = new byte[1024 * 4];
                                        int bytesRead = 0;
                                        do
                                        {
                                            bytesRead = stream.Read(array, 0, array.Length);
                                            videoTempFile.Write(array, 0, bytesRead);
                                            sofar += bytesRead;
                                            var pc = (double)sofar / totalsz;
                                            prog.Report(pc);
                                        }
                                        while (bytesRead > 0);
                                    }
                                    System.IO.File.Move(aTempFile, aTempFile2);
                                }
                                break;
                            default:
                                break;
                                }
                        // Sent after every processed entry, including one whose output already
                        // existed and one whose Resolution matched no case, and followed by the
                        // ffmpeg.on_video_done hand-off.
                        ServerSentEventItem.PushEvent("done", elem.Video);
                        ffmpeg.on_video_done(elem.Video.Id, elem.Resolution);
                                    }
                    }
                    catch (Exception ex)
                    {
                        // A failure abandons only this entry. It was already removed from Queue,
                        // so it is not retried.
                        Console.WriteLine(ex.Message);
                            }

                }
                System.Threading.Thread.Sleep(4000);
            }
        }

        /// <summary>
        /// Fetches a thumbnail through ffmpeg.download_thumbnail into Thumbnails/WxH/id.jpg,
        /// skipping the call when that file already exists.
        /// </summary>
        internal void _DownloadThumbnail(int w,int h,string id, string tnail)
        {
            try
            {
                // Example: w 120, h 90, id abc gives StorageLocation/Thumbnails/120x90/abc.jpg,
                // and the 120x90 folder is created if needed.
                var path = GetPath(true, "Thumbnails", w.ToString() + "x" + h.ToString(), id + ".jpg");
                if (!System.IO.File.Exists(path))
                {
                    ffmpeg.download_thumbnail(tnail, path);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Same target path and skip rule as _DownloadThumbnail, but the image is copied with the
        /// shared Http client. GetResult blocks the calling thread until the response stream is
        /// available.
        /// </summary>
        internal void _DownloadThumbnail2(int w, int h, string id, string tnail)
        {
            try
            {
                var path = GetPath(true, "Thumbnails", w.ToString() + "x" + h.ToString(), id + ".jpg");
                if (!System.IO.File.Exists(path))
                {
                    using (var t = Http.GetStreamAsync(tnail).GetAwaiter().GetResult())
                    using (var fs = System.IO.File.Create(path))
                    {
                        t.CopyTo(fs);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Runs three searches in turn (videos, playlists, channels) and gathers results in that
        /// order, each tagged with its InfoType. When downloadThumbs is true, every thumbnail of
        /// every result is fetched synchronously inside the callback. Any exception stops the
        /// remaining searches and the partial list is returned.
        /// </summary>
        public static async Task<List<SavedMedia>> Search(string text, bool downloadThumbs = true)
        {
            List<SavedMedia> media = new List<SavedMedia>();

            try
            {
                // ForEachAsync pulls the whole async result sequence, so the list gets every
                // result the search yields. The default cancellation token means it can't be
                // cancelled.
                await ForEachAsyncExtensions.ForEachAsync(DL.ytc.Search.GetVideosAsync(text), e => {  if (downloadThumbs)
                {
                    foreach (Thumbnail thumb in e.Thumbnails)
                    {
                        DL._DownloadThumbnail2(thumb.Resolution.Width, thumb.Resolution.Height, e.Id, thumb.Url);
                    }
                }
                media.Add(new SavedMedia()
                {
                    Title = e.Title,
                    Id = e.Id,
                    Kind = InfoType.Video
                }); }, default);

                await ForEachAsyncExtensions.ForEachAsync(DL.ytc.Search.GetPlaylistsAsync(text), e => {
                    if (downloadThumbs)
                    {
                        foreach (Thumbnail thumb in e.Thumbnails)
                        {
                            DL._DownloadThumbnail2(thumb.Resolution.Width, thumb.Resolution.Height, e.Id, thumb.Url);
                        }
                    }
                    media.Add(new SavedMedia()
                    {
                        Title = e.Title,
                        Id = e.Id,
                        Kind = InfoType.Playlist
                    }); }, default);

                await ForEachAsyncExtensions.ForEachAsync(DL.ytc.Search.GetChannelsAsync(text), e => {
                    if (downloadThumbs)
                    {
                        foreach (Thumbnail thumb in e.Thumbnails)
                        {
                            DL._DownloadThumbnail2(thumb.Resolution.Width, thumb.Resolution.Height, e.Id, thumb.Url);
                        }
                    }
                    media.Add(new SavedMedia()
                    {
                        Title = e.Title,
                        Id = e.Id,
                        Kind = InfoType.Channel
                    }); }, default);
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }

            return media;
        }

        /// <summary>
        /// Returns the live Queue list itself, so later changes by the workers show through to the
        /// caller.
        /// </summary>
        internal static List<SavedVideoObject> GetQueueItems()
        {
            return DL.Queue;
        }

        /// <summary>
        /// Queues a plain HTTP download at the front. new Uri throws UriFormatException on text
        /// that is not an absolute URI, and that exception reaches the caller.
        /// </summary>
        public static void DownloadFile(string id)
        {
            var item = new InfomationQueueItem(new Uri(id));
            lock (DL.infoQueue)
                DL.infoQueue.Insert(0, item);
        }
        /// <summary>
        /// Queues a video lookup with the download flag on, at the front of infoQueue. Text that
        /// does not parse as a video id is ignored.
        /// </summary>
        public static void DownloadVideo(string id, Resolution res)
        {
            var uid = YoutubeExplode.Videos.VideoId.TryParse(id);
            if (uid != null)
            {
                var g = new InfomationQueueItem(uid.Value, res, true);
                lock (DL.infoQueue)
                    DL.infoQueue.Insert(0, g);
            }
        }

        
        /// <summary>
        /// Like DownloadVideo but with the flag off, so only the video's information is fetched.
        /// </summary>
        public static void DownloadVideoInfo(string id, Resolution res)
        {
            var uid = YoutubeExplode.Videos.VideoId.TryParse(id);
            if (uid != null)
            {
                var g = new InfomationQueueItem(uid.Value, res, false);
                lock (DL.infoQueue)
                    DL.infoQueue.Insert(0, g);
            }
        }
        public static void DownloadVideo(string id)
        {
            DownloadVideo(id,Resolution.NoConvert);
        }
        /// <summary>
        /// Queues an item built from the parsed video id alone, at the front. An unparsable id is
        /// ignored.
        /// </summary>
        public static void DownloadCaptions(string id)
        {
            var vid = YoutubeExplode.Videos.VideoId.TryParse(id);
            if (vid != null)
            {
                var item = new InfomationQueueItem(vid.Value);

                lock (DL.infoQueue)
                    DL.infoQueue.Insert(0, item);
            }
        }
        

        /// <summary>
        /// Playlist lookup followed by downloading its videos at res. DownloadPlaylistOnly below
        /// differs only in turning that flag off.
        /// </summary>
        public static void DownloadPlaylist(string id, Resolution res)
        {
            var plid = YoutubeExplode.Playlists.PlaylistId.TryParse(id);
            if (plid != null)
            {
                var e = new InfomationQueueItem(plid.Value, res, true);
                lock (DL.infoQueue)
                    DL.infoQueue.Insert(0, e);
            }
        }
        public static void DownloadPlaylistOnly(string id, Resolution res)
        {
            var plid = YoutubeExplode.Playlists.PlaylistId.TryParse(id);
            if (plid != null)
            {
                var e = new InfomationQueueItem(plid.Value,res,false);
                lock (DL.infoQueue)
                    DL.infoQueue.Insert(0, e);
            }
        }
        public static void DownloadPlaylist(string id)
        {
            DownloadPlaylist(id,Resolution.NoConvert);
        }

        /// <summary>
        /// Channel lookup followed by downloading its videos at res. It is ignored when id is not a
        /// valid channel id.
        /// </summary>
        public static void DownloadChannel(string id, Resolution res)
        {
            var chid = YoutubeExplode.Channels.ChannelId.TryParse(id);
            if (chid != null)
            {
                var e = new InfomationQueueItem(chid.Value,res,true);
                lock (DL.infoQueue)
                    DL.infoQueue.Insert(0, e);
            }
        }

        public static void DownloadChannel(string id)
        {
            DownloadChannel(id,Resolution.NoConvert);
        }

        /// <summary>
        /// Resolves a legacy user name instead of a channel id, then proceeds like DownloadChannel.
        /// </summary>
        public static void DownloadUser(string name, Resolution res)
        {
            var userName = YoutubeExplode.Channels.UserName.TryParse(name);
            if (userName != null)
            {
                var e = new InfomationQueueItem(userName.Value,res,true);
                lock (DL.infoQueue)
                    DL.infoQueue.Insert(0, e);
            }
        }
        public static void DownloadUser(string name)
        {
            DownloadUser(name, Resolution.NoConvert);
        }

        /// <summary>
        /// Joins the parts under StorageLocation. With createParent, the parent folder of the
        /// result is created first, and a failure there is only logged, so the path is still
        /// returned. Example: (true, "Audio", "x.mp4") creates StorageLocation/Audio and returns
        /// StorageLocation/Audio/x.mp4.
        /// </summary>
        public string GetPath(bool createParent, params string[] _path)
        {
            if (createParent)
            {
                var v = GetPath(_path);
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(v));
                
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                return v;
            }
            else
            {
                return GetPath(_path);
            }
        }
        /// <summary>
        /// Prepends StorageLocation to the parts before Path.Combine. An absolute part would make
        /// Path.Combine discard everything before it.
        /// </summary>
        string GetPath(params string[] _path) {
            var tmp = new string[_path.Length + 1];
            tmp[0] = StorageLocation;
            Array.Copy(_path, 0, tmp, 1, _path.Length);
            return System.IO.Path.Combine(tmp);
        }
    }
}
