/*
 * Answers IMusic queries from QQ Music's JSON endpoints, sending the y.qq.com Referer on every
 * request through GetJson. Song lists go through ToSongs, which fills covers from GetSongUrl's jpg
 * branch, built locally with no request. An audio address takes one vkey request naming the exact
 * file, and each request's failure is caught, giving null lists or lyrics and "" addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WPFMusicDownload
{
    /// <summary>
    /// QQ Music (Type "qq") over its public web API.
    /// </summary>
    public class TxMusic : IMusic
    {
        private const string Referer = "https://y.qq.com/";

        private static JObject GetJson(string url)
        {
            return JObject.Parse(HttpUtil.Get(url, Referer));
        }

        public List<SongResult> SongSearch(string key, int page, int size)
        {
            try
            {
                JObject json = GetJson("http://c.y.qq.com/soso/fcgi-bin/client_search_cp?format=json&p=" + page + "&n=" + size + "&w=" + Uri.EscapeDataString(key));
                return ToSongs(json["data"]["song"]["list"]);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public List<AlbumResult> AlbumSearch(string key, int page, int size)
        {
            try
            {
                // page_no gets page - 1, so page 1 asks for page_no 0, while SongSearch sends p
                // unchanged.
                JObject json = GetJson("http://c.y.qq.com/soso/fcgi-bin/client_music_search_songlist?format=json&page_no=" + (page - 1) + "&num_per_page=" + size + "&query=" + Uri.EscapeDataString(key));
                List<AlbumResult> albums = json["data"]["list"].Select(a => new AlbumResult { Id = (string)a["dissid"], Name = (string)a["dissname"] }).ToList();
                return albums.Count > 0 ? albums : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public List<SongResult> AlbumOpen(string id)
        {
            try
            {
                JObject json = GetJson("http://c.y.qq.com/qzone/fcgi-bin/fcg_ucc_getcdinfo_byids_cp.fcg?type=1&json=1&utf8=1&onlysong=0&format=json&disstid=" + Uri.EscapeDataString(id));
                // Only the first cdlist entry is read; an empty or missing cdlist throws, giving
                // null.
                return ToSongs(json["cdlist"][0]["songlist"]);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// For "mp3" and "flac" the id is the song's media mid; for "lrc" its song id; for "jpg"
        /// its album mid.
        /// </summary>
        public string GetSongUrl(string id, string quality, string format)
        {
            // Covers need no request: 90x90 unless quality is "high", which gives 300x300, both
            // keyed by the album mid.
            if (format == "jpg")
                return "http://y.gtimg.cn/music/photo_new/T002R" + (quality == "high" ? "300x300" : "90x90") + "M000" + id + ".jpg";
            if (format == "lrc")
            {
                try
                {
                    // The lyric field is returned as is, with no Base64 decoding; the query sets
                    // nobase64=1.
                    return (string)GetJson("http://c.y.qq.com/lyric/fcgi-bin/fcg_query_lyric_new.fcg?format=json&nobase64=1&musicid=" + Uri.EscapeDataString(id))["lyric"];
                }
                catch (Exception)
                {
                    return null;
                }
            }
            // Format and quality pick the file by prefix and extension: flac F000 whatever the
            // quality, "320" M800 mp3, "192" O600 ogg, else M500 mp3; e.g. quality "128" and mid
            // ABC give M500ABC.mp3.
            string file = format == "flac" ? "F000" + id + ".flac"
                : quality == "320" ? "M800" + id + ".mp3"
                : quality == "192" ? "O600" + id + ".ogg"
                : "M500" + id + ".mp3";
            JObject param = new JObject(
                new JProperty("guid", "1234567890"), new JProperty("songmid", new JArray(id)), new JProperty("filename", new JArray(file)),
                new JProperty("songtype", new JArray(0)), new JProperty("uin", "0"), new JProperty("loginflag", 1), new JProperty("platform", "20"));
            // The parameters are wrapped as request req_0, the key the reply's data is read back
            // from.
            JObject data = new JObject(new JProperty("req_0", new JObject(
                new JProperty("module", "vkey.GetVkeyServer"), new JProperty("method", "CgiGetVkey"), new JProperty("param", param))));
            try
            {
                JToken info = GetJson("http://u.y.qq.com/cgi-bin/musicu.fcg?format=json&data=" + Uri.EscapeDataString(data.ToString(Newtonsoft.Json.Formatting.None)))["req_0"]["data"];
                string purl = (string)info["midurlinfo"][0]["purl"];
                // An empty or missing purl gives ""; otherwise the address is the first sip entry
                // followed by purl.
                return string.IsNullOrEmpty(purl) ? "" : (string)info["sip"][0] + purl;
            }
            catch (Exception)
            {
                return "";
            }
        }

        private List<SongResult> ToSongs(JToken list)
        {
            // ArtistName joins all singers with "/", e.g. A and B give "A/B"; LqUrl, HqUrl and
            // SqUrl take the 128, ogg and 320 sizes, so "0" marks a missing quality. A song
            // without singer or interval throws, and the caller returns null.
            List<SongResult> songs = list.Select(s => new SongResult
            {
                SongName = (string)s["songname"],
                ArtistName = string.Join("/", s["singer"].Select(a => (string)a["name"])),
                AlbumName = (string)s["albumname"],
                SongId = (string)s["songid"],
                SongMid = (string)s["songmid"],
                MediaMid = (string)s["strMediaMid"],
                Length = (int)s["interval"],
                LqUrl = (string)s["size128"],
                HqUrl = (string)s["sizeogg"],
                SqUrl = (string)s["size320"],
                FlacSize = (string)s["sizeflac"],
                PicUrl = GetSongUrl((string)s["albummid"], "high", "jpg"),
                SmallPic = GetSongUrl((string)s["albummid"], "", "jpg"),
                Type = "qq"
            }).ToList();
            return songs.Count > 0 ? songs : null;
        }
    }
}
