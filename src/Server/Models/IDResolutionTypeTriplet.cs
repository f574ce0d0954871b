using System;
using SeltezoYoutubeDownloader.Server.Functions;
using SeltezoYoutubeDownloader.Server.Models;
using YoutubeExplode.Channels;
using YoutubeExplode.Playlists;
using YoutubeExplode.Videos;

namespace youtube_downloader.Server.Models
{
    public class IDResolutionTypeTriplet
    {
        public string Id { get; set; }
        public InfoType Type { get; set; }
        public Resolution Resolution { get; set; }

        public InfomationQueueItem ToInfomationQueueItem(bool download = true)
        {
            switch (Type)
            {
                case InfoType.Video:
                    var videoId = (VideoId)Id; 
                    return new InfomationQueueItem(videoId, Resolution, download);
                case InfoType.Playlist:
                    var playlistId = (PlaylistId)Id;
                    return new InfomationQueueItem(playlistId, Resolution, download);
                case InfoType.Channel:
                    var channelId = (ChannelId)Id;
                    return new InfomationQueueItem(channelId, Resolution, download);
                case InfoType.User:
                    var userName = (UserName)Id;
                    return new InfomationQueueItem(userName, Resolution, download);
                case InfoType.ClosedCaptions:
                    var ccVideoId = (VideoId)Id;
                    return new InfomationQueueItem(ccVideoId);
                default:
                    return null;
            }
        }
    }
}
