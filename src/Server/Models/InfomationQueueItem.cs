/*
 * Describes one piece of queued work and turns it into saved video records. Each public
 * constructor fixes the kind by its argument type: a URL gives an untyped plain-file item, a lone
 * VideoId gives a captions item that asks for no media download, and the other id types give their
 * matching kinds. DownloadData fetches metadata through the YoutubeExplode client in
 * Downloader.DL.ytc, writes each video's Info JSON and thumbnails via Save, and returns records
 * carrying the item's Resolution.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using YoutubeExplode.Channels;
using YoutubeExplode.Playlists;
using YoutubeExplode.Videos;
using youtube_downloader.Server.Functions;

namespace SeltezoYoutubeDownloader.Server.Models
{
    public class InfomationQueueItem
    {
        private readonly string id;
        private readonly InfoType? type;
        private readonly Resolution resolution;

        /// <summary>
        /// Every id is kept as a string, and DownloadData hands it back to client calls that take
        /// the YoutubeExplode id types.
        /// </summary>
        private InfomationQueueItem(string id, InfoType? type, Resolution resolution, bool download)
        {
            this.id = id;
            this.type = type;
            this.resolution = resolution;
            DownloadActualDataAfterwards = download;
        }

        public InfomationQueueItem(Uri url) : this(url.AbsoluteUri, null, Resolution.NoConvert, true)
        {
        }

        public InfomationQueueItem(VideoId id) : this(id, InfoType.ClosedCaptions, Resolution.NoConvert, false)
        {
        }

        public InfomationQueueItem(VideoId id, Resolution resolution, bool download) : this(id, InfoType.Video, resolution, download)
        {
        }

        public InfomationQueueItem(PlaylistId id, Resolution resolution, bool download) : this(id, InfoType.Playlist, resolution, download)
        {
        }

        public InfomationQueueItem(ChannelId id, Resolution resolution, bool download) : this(id, InfoType.Channel, resolution, download)
        {
        }

        public InfomationQueueItem(UserName name, Resolution resolution, bool download) : this(name, InfoType.User, resolution, download)
        {
        }

        public bool DownloadActualDataAfterwards { get; }

        public async Task<SavedVideoObject[]> DownloadData()
        {
            var yt = Downloader.DL.ytc;
            // A null type, which only the URL constructor sets, goes to the default branch.
            switch (type)
            {
                case InfoType.Video:
                    return new[] { Save(await yt.Videos.GetAsync(id)) };
                case InfoType.Playlist:
                    return await SaveAll(yt.Playlists.GetVideosAsync(id));
                case InfoType.Channel:
                    return await SaveAll(yt.Channels.GetUploadsAsync(id));
                case InfoType.User:
                    // A user name is first resolved to its channel, whose uploads are then listed.
                    var channel = await yt.Channels.GetByUserAsync(id);
                    return await SaveAll(yt.Channels.GetUploadsAsync(channel.Id));
                case InfoType.ClosedCaptions:
                    var manifest = await yt.Videos.ClosedCaptions.GetManifestAsync(id);
                    foreach (var track in manifest.Tracks)
                    {
                        // One file per track, named by its language code, for example
                        // ClosedCaptions/<id>/en.srt.
                        var path = Downloader.DL.GetPath(true, "ClosedCaptions", id, track.Language.Code + ".srt");
                        await yt.Videos.ClosedCaptions.DownloadAsync(track, path);
                    }
                    // Captions yield an empty array because the files are already written here.
                    return new SavedVideoObject[0];
                default:
                    // A plain URL has no metadata, so the URL serves as both Id and Title and no
                    // Info file is written.
                    var file = new SavedVideo { Id = id, Title = id };
                    return new[] { new SavedVideoObject { Video = file, Resolution = resolution, RegularFile = true } };
            }
        }

        private async Task<SavedVideoObject[]> SaveAll(IAsyncEnumerable<PlaylistVideo> videos)
        {
            var saved = new List<SavedVideoObject>();
            // Each listed video's Info file and thumbnails are written as the list is read. If
            // reading fails midway, the exception propagates and the files already written stay.
            await foreach (var video in videos)
                saved.Add(Save(video));
            return saved.ToArray();
        }

        private SavedVideoObject Save(IVideo video)
        {
            var saved = new SavedVideo { Id = video.Id, Title = video.Title };
            System.IO.File.WriteAllText(Downloader.DL.GetPath(true, "Info", saved.Id + ".json"), JsonConvert.SerializeObject(saved));
            foreach (var thumbnail in video.Thumbnails)
                Downloader.DL._DownloadThumbnail(thumbnail.Resolution.Width, thumbnail.Resolution.Height, saved.Id, thumbnail.Url);
            return new SavedVideoObject { Video = saved, Resolution = resolution };
        }
    }
}
