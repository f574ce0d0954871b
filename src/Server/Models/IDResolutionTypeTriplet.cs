/*
 * Carries one requested item, as deserialized from the AddItems request body, and turns it into an
 * InfomationQueueItem by casting Id to the YoutubeExplode id type that matches Type.
 */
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

        /// <summary>
        /// Closed captions use only the video id and ignore Resolution and the download flag. A
        /// Type with no matching case returns null.
        /// </summary>
        public InfomationQueueItem ToInfomationQueueItem(bool download = true)
        {
            switch (Type)
            {
                case InfoType.Video:
                    return new InfomationQueueItem((VideoId)Id, Resolution, download);
                case InfoType.Playlist:
                    return new InfomationQueueItem((PlaylistId)Id, Resolution, download);
                case InfoType.Channel:
                    return new InfomationQueueItem((ChannelId)Id, Resolution, download);
                case InfoType.User:
                    return new InfomationQueueItem((UserName)Id, Resolution, download);
                case InfoType.ClosedCaptions:
                    return new InfomationQueueItem((VideoId)Id);
                default:
                    return null;
            }
        }
    }
}
