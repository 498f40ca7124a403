/*
 * Answers IMusic queries from Kugou's JSON endpoints: each public method builds a query URL,
 * parses the reply through GetJson and maps it with ToSongs or inline. Every exception is caught,
 * giving null lists or lyrics and "" addresses. A song's hashes double as its ids: ToSongs stores
 * the standard and 320 hashes in LqUrl and SqUrl, and GetSongUrl turns a hash into an address
 * through PlayInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace WPFMusicDownload
{
    /// <summary>
    /// Kugou (Type "kg") over its public web API. A song's id is its hash.
    /// </summary>
    public class KgMusic : IMusic
    {
        private static JObject GetJson(string url)
        {
            return JObject.Parse(HttpUtil.Get(url));
        }

        public List<SongResult> SongSearch(string key, int page, int size)
        {
            try
            {
                // A missing data or info node throws, and the catch turns it into null.
                return ToSongs(GetJson("http://mobilecdn.kugou.com/api/v3/search/song?format=json&showtype=1&keyword=" + Uri.EscapeDataString(key) + "&page=" + page + "&pagesize=" + size)["data"]["info"]);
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
                JObject json = GetJson("http://mobilecdn.kugou.com/api/v3/search/special?format=json&filter=0&keyword=" + Uri.EscapeDataString(key) + "&page=" + page + "&pagesize=" + size);
                List<AlbumResult> albums = json["data"]["info"].Select(a => new AlbumResult { Id = (string)a["specialid"], Name = (string)a["specialname"] }).ToList();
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
                // Only page 1 is requested, with pagesize -1; the list is whatever that one reply
                // holds.
                return ToSongs(GetJson("http://mobilecdn.kugou.com/api/v3/special/song?format=json&plat=2&version=8000&page=1&pagesize=-1&specialid=" + Uri.EscapeDataString(id))["data"]["info"]);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The id is the song's hash (of its standard quality) for every format.
        /// </summary>
        public string GetSongUrl(string id, string quality, string format)
        {
            try
            {
                if (format == "lrc")
                {
                    // Lyrics take two requests: the first hash-search candidate's id and accesskey
                    // fetch the lyric, whose content is Base64 of UTF-8 text; no candidate makes
                    // [0] throw, giving null.
                    JToken candidate = GetJson("http://krcs.kugou.com/search?ver=1&man=yes&client=mobi&keyword=&duration=&hash=" + id)["candidates"][0];
                    JObject lrc = GetJson("http://lyrics.kugou.com/download?ver=1&client=pc&fmt=lrc&charset=utf8&id=" + (string)candidate["id"] + "&accesskey=" + (string)candidate["accesskey"]);
                    return Encoding.UTF8.GetString(Convert.FromBase64String((string)lrc["content"]));
                }
                JObject info = PlayInfo(id);
                if (format == "jpg")
                    return ((string)info["imgUrl"]).Replace("{size}", quality == "high" ? "400" : "100");
                // flac takes extra.sqhash, quality "320" takes extra.320hash, and any other
                // quality (e.g. "192") takes the id, the standard hash.
                string hash = format == "flac" ? (string)info["extra"]["sqhash"] : quality == "320" ? (string)info["extra"]["320hash"] : id;
                // A quality the song lacks has no hash, so "" comes back without a second lookup.
                if (string.IsNullOrEmpty(hash)) return "";
                // The record already fetched is reused when the hash is the id; otherwise a second
                // playInfo request is made.
                return (string)(hash == id ? info : PlayInfo(hash))["url"] ?? "";
            }
            catch (Exception)
            {
                return format == "lrc" ? null : "";
            }
        }

        private static JObject PlayInfo(string hash)
        {
            return GetJson("http://m.kugou.com/app/i/getSongInfo.php?cmd=playInfo&hash=" + hash);
        }

        /// <summary>
        /// A playlist's songs have no songname or singername, only a filename "artist - name".
        /// </summary>
        private static List<SongResult> ToSongs(JToken list)
        {
            List<SongResult> songs = list.Select(s =>
            {
                string filename = (string)s["filename"] ?? "";
                int dash = filename.IndexOf(" - ");
                // Fallbacks: "Artist - Title" gives dash 6, name Substring(9) "Title" and artist
                // "Artist"; with no dash, Substring(0) keeps the whole filename and artist is "".
                // A missing duration makes the cast throw, so the caller returns null.
                return new SongResult
                {
                    SongName = (string)s["songname"] ?? filename.Substring(dash + (dash < 0 ? 1 : 3)),
                    ArtistName = (string)s["singername"] ?? (dash < 0 ? "" : filename.Substring(0, dash)),
                    AlbumName = (string)s["album_name"] ?? "",
                    SongId = (string)s["hash"],
                    LqUrl = (string)s["hash"],
                    HqUrl = "",
                    SqUrl = (string)s["320hash"],
                    FlacSize = (string)s["sqfilesize"],
                    Length = (int)s["duration"],
                    Type = "kg"
                };
            }).ToList();
            return songs.Count > 0 ? songs : null;
        }
    }
}
