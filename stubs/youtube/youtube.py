#!/usr/bin/env python3
"""Stand-in for YouTube's servers, for machines with no internet (not YouTube, and no part of it).

An HTTP proxy on a free loopback port. It answers CONNECT by terminating TLS with a certificate that it makes at
start with openssl, and answers the requests inside (and plain http requests) itself, computed from the request and
catalog.json: watch pages, player responses, playlist listings and uploads, user pages, search, timed-text captions,
thumbnails and streams. The streams are small media files made with ffmpeg at start.

Usage: youtube.py WORKDIR. It writes WORKDIR/cert.pem, then WORKDIR/port once it listens; `start` beside it wraps this.
"""
import html
import http.server
import json
import os
import ssl
import subprocess
import sys
import urllib.parse

HOSTS = ["www.youtube.com", "youtube.com", "img.youtube.com", "i.ytimg.com", "yt3.ggpht.com", "www.gstatic.com"]
IMAGE_HOSTS = HOSTS[2:]
WWW = "https://www.youtube.com"
SEARCH_KINDS = {"EgIQAQ%3D%3D": "videos", "EgIQAw%3D%3D": "playlists", "EgIQAg%3D%3D": "channels"}
CATALOG = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "catalog.json")))
VIDEOS, CHANNELS, PLAYLISTS = CATALOG["videos"], CATALOG["channels"], CATALOG["playlists"]
MEDIA = {}  # itag -> (bytes, mimeType, bitrate, extra format fields)
THUMB = b""


def make_files(work):
    global THUMB
    run = lambda *args: subprocess.run(["ffmpeg", "-nostdin", "-loglevel", "error", "-y", *args], check=True, cwd=work)
    video = ["-f", "lavfi", "-i", "testsrc=size=320x180:rate=25:duration=2"]
    audio = ["-f", "lavfi", "-i", "sine=frequency=440:duration=2"]
    h264 = ["-c:v", "libx264", "-pix_fmt", "yuv420p", "-movflags", "+faststart"]
    run(*video, *audio, *h264, "-c:a", "aac", "-shortest", "muxed.mp4")
    run(*video, *h264, "-an", "video.mp4")
    run(*audio, "-c:a", "aac", "audio.m4a")
    run("-f", "lavfi", "-i", "testsrc=size=480x360", "-frames:v", "1", "thumb.jpg")
    size = {"qualityLabel": "180p", "width": 320, "height": 180, "fps": 25}
    for itag, name, mime, bitrate, extra in [
            (18, "muxed.mp4", 'video/mp4; codecs="avc1.42001E, mp4a.40.2"', 500000, size),
            (160, "video.mp4", 'video/mp4; codecs="avc1.4d400c"', 400000, size),
            (140, "audio.m4a", 'audio/mp4; codecs="mp4a.40.2"', 128000, {})]:
        MEDIA[itag] = (open(os.path.join(work, name), "rb").read(), mime, bitrate, extra)
    THUMB = open(os.path.join(work, "thumb.jpg"), "rb").read()
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=youtube-standin",
                    "-keyout", "key.pem", "-out", "cert.pem", "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                   check=True, cwd=work, capture_output=True)


def thumbnails(video_id):
    return {"thumbnails": [{"url": f"https://i.ytimg.com/vi/{video_id}/hqdefault.jpg", "width": 480, "height": 360}]}


def byline(channel_id):
    return {"runs": [{"text": CHANNELS[channel_id]["title"], "navigationEndpoint": {"browseEndpoint": {"browseId": channel_id}}}]}


def player(video_id):
    video = VIDEOS.get(video_id)
    if video is None:
        return {"playabilityStatus": {"status": "ERROR", "reason": "Video unavailable"}}
    formats = [dict(itag=itag, url=f"{WWW}/videoplayback?id={video_id}&itag={itag}", mimeType=mime, bitrate=bitrate,
                    contentLength=str(len(data)), **extra) for itag, (data, mime, bitrate, extra) in MEDIA.items()]
    tracks = [{"baseUrl": f"{WWW}/api/timedtext?v={video_id}&lang={lang}", "languageCode": lang, "name": {"simpleText": lang},
               "vssId": "." + lang} for lang in video.get("captions", {})]
    return {
        "playabilityStatus": {"status": "OK"},
        "videoDetails": {"videoId": video_id, "title": video["title"], "author": CHANNELS[video["channel"]]["title"],
                         "channelId": video["channel"], "lengthSeconds": "2", "viewCount": "0", "thumbnail": thumbnails(video_id)},
        "microformat": {"playerMicroformatRenderer": {"uploadDate": "2024-01-01T00:00:00-08:00"}},
        "streamingData": {"formats": formats[:1], "adaptiveFormats": formats[1:]},
        "captions": {"playerCaptionsTracklistRenderer": {"captionTracks": tracks}},
    }


def watch_page(video_id):
    if video_id not in VIDEOS:
        return "<html><body><div id=\"player\"></div><p>This video isn't available anymore</p></body></html>"
    return (f'<html><head><meta property="og:url" content="{WWW}/watch?v={video_id}"></head><body><div id="player"></div>'
            f"<script>var ytInitialPlayerResponse = {json.dumps(player(video_id))};</script></body></html>")


def channel_page(channel_id):
    if channel_id not in CHANNELS:
        return None
    return (f'<html><head><meta property="og:url" content="{WWW}/channel/{channel_id}">'
            f'<meta property="og:title" content="{html.escape(CHANNELS[channel_id]["title"])}">'
            f'<meta property="og:image" content="https://yt3.ggpht.com/{channel_id}=s176-c-k-c0x00ffffff-no-rj"></head><body></body></html>')


def playlist_next(playlist_id):
    if playlist_id.startswith("UU"):
        ids = [v for v, video in VIDEOS.items() if video["channel"] == "UC" + playlist_id[2:]]
        title = "Uploads"
    elif playlist_id in PLAYLISTS:
        ids, title = PLAYLISTS[playlist_id]["videos"], PLAYLISTS[playlist_id]["title"]
    else:
        return {}
    contents = [{"playlistPanelVideoRenderer": {
        "videoId": v, "navigationEndpoint": {"watchEndpoint": {"index": i}}, "title": {"simpleText": VIDEOS[v]["title"]},
        "longBylineText": byline(VIDEOS[v]["channel"]), "lengthSeconds": "2", "thumbnail": thumbnails(v)}} for i, v in enumerate(ids)]
    return {"responseContext": {"visitorData": "CgtWSVNJVE9S"},
            "contents": {"twoColumnWatchNextResults": {"playlist": {"playlist": {"title": title, "contents": contents}}}}}


def search(query, kind):
    found = lambda items: [(key, item) for key, item in items.items() if query.lower() in item["title"].lower()]
    if kind == "videos":
        items = [{"videoRenderer": {"videoId": v, "title": {"runs": [{"text": video["title"]}]}, "longBylineText": byline(video["channel"]),
                                    "lengthText": {"simpleText": "0:02"}, "thumbnail": thumbnails(v)}} for v, video in found(VIDEOS)]
    elif kind == "playlists":
        image = lambda p: {"sources": thumbnails(p["videos"][0])["thumbnails"]}
        items = [{"lockupViewModel": {"contentId": pid, "metadata": {"lockupMetadataViewModel": {"title": {"content": p["title"]}}},
                                      "contentImage": {"collectionThumbnailViewModel": {"primaryThumbnail": {"thumbnailViewModel": {"image": image(p)}}}}}}
                 for pid, p in found(PLAYLISTS)]
    else:
        items = [{"channelRenderer": {"channelId": cid, "title": {"simpleText": c["title"]}, "thumbnail": {"thumbnails": [
            {"url": f"https://yt3.ggpht.com/{cid}=s176-c-k-c0x00ffffff-no-rj", "width": 176, "height": 176}]}}} for cid, c in found(CHANNELS)]
    return {"contents": [{"itemSectionRenderer": {"contents": items}}]}


def timed_text(video_id, lang):
    lines = VIDEOS.get(video_id, {}).get("captions", {}).get(lang)
    if lines is None:
        return None
    body = "".join(f'<p t="{t}" d="{d}">{html.escape(text)}</p>' for t, d, text in lines)
    return f'<?xml version="1.0" encoding="utf-8" ?><timedtext format="3"><body>{body}</body></timedtext>'


def answer(host, path, query, body):
    """Returns (status, content type, body) for one request."""
    if host in IMAGE_HOSTS:
        return 200, "image/jpeg", THUMB
    if path == "/videoplayback" and int(query.get("itag", 0)) in MEDIA:
        data = MEDIA[int(query["itag"])][0]
        start, _, end = query.get("range", f"0-{len(data) - 1}").partition("-")
        return 200, "application/octet-stream", data[int(start):int(end) + 1]
    routes = {
        "/sw.js_data": lambda: ")]}'\n" + json.dumps([[0, 0, [[[0] * 13 + ["CgtWSVNJVE9S"]]]]]),
        "/watch": lambda: watch_page(query.get("v")),
        "/youtubei/v1/player": lambda: player(body.get("videoId")),
        "/youtubei/v1/next": lambda: playlist_next(body.get("playlistId") or ""),
        "/youtubei/v1/search": lambda: search(body.get("query") or "", SEARCH_KINDS.get(body.get("params"))),
        "/api/timedtext": lambda: timed_text(query.get("v"), query.get("lang")),
        "/playlist": lambda: "<html><body></body></html>",
    }
    if path.startswith("/channel/"):
        result = channel_page(path[len("/channel/"):])
    elif path.startswith("/user/"):
        name = path[len("/user/"):].lower()
        result = next((channel_page(cid) for cid, c in CHANNELS.items() if c.get("user", "").lower() == name), None)
    else:
        result = routes[path]() if path in routes else None
    if result is None:
        return 404, "text/html", b"<html><body>404 Not Found</body></html>"
    if isinstance(result, dict):
        return 200, "application/json", json.dumps(result).encode()
    return 200, "text/html; charset=utf-8", result.encode()


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        Handler(CONTEXT.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        self.close_connection = True

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        host = url.hostname or self.headers.get("Host", "").split(":")[0]
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}") if length else {}
        status, content_type, data = answer(host, url.path, dict(urllib.parse.parse_qsl(url.query)), body)
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    do_POST = do_HEAD = do_GET


if __name__ == "__main__":
    work = sys.argv[1]
    make_files(work)
    CONTEXT = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    CONTEXT.load_cert_chain(os.path.join(work, "cert.pem"), os.path.join(work, "key.pem"))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    with open(os.path.join(work, "port.tmp"), "w") as f:
        f.write(str(server.server_address[1]))
    os.replace(os.path.join(work, "port.tmp"), os.path.join(work, "port"))
    server.serve_forever()
