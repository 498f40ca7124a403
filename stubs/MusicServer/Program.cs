// Stand-in for QQ Music's and Kugou's web services, which can't be reached from here. It listens on
// 127.0.0.1 and takes requests as a proxy receives them (GET http://host/path?query), answering
// the requests that TxMusic and KgMusic send, in the shape those services answer them, from the
// catalogue in catalogue.json beside it. Song addresses serve a WAV of silence as long as the song,
// cover addresses a small picture.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MusicServer
{
    public class Song
    {
        public string Id, Mid, AlbumId, Name, Artist, Album, Lyric;
        public int Length;
        /// <summary>
        /// The song's qualities ("128", "192", "320", "flac"), each with its file name (QQ) or hash (Kugou).
        /// </summary>
        public Dictionary<string, string> Files;
    }

    public class Playlist
    {
        public string Id, Name;
        public List<string> Songs;
    }

    public class Service
    {
        public List<Song> Songs;
        public List<Playlist> Playlists;
    }

    public static class Program
    {
        private static readonly Dictionary<string, int> Kbps = new Dictionary<string, int> { { "128", 128 }, { "192", 192 }, { "320", 320 }, { "flac", 900 } };
        private static Service qq, kg;

        public static void Main(string[] args)
        {
            Console.WriteLine("Listening on 127.0.0.1:" + Start(int.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Loads the catalogue and listens on the port (0 for a free one); returns the port.
        /// </summary>
        public static int Start(int port)
        {
            Dictionary<string, Service> catalogue = JsonConvert.DeserializeObject<Dictionary<string, Service>>(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.json")));
            qq = catalogue["qq"];
            kg = catalogue["kg"];
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                string type = "application/json; charset=utf-8";
                string status = "200 OK";
                byte[] body;
                try
                {
                    body = Answer(new Uri(request[1]), ref type);
                }
                catch (Exception e)
                {
                    body = Encoding.UTF8.GetBytes(e.Message);
                    status = "400 Bad Request";
                }
                if (body == null)
                {
                    body = Encoding.UTF8.GetBytes("not found");
                    status = "404 Not Found";
                }
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }

        /// <summary>
        /// The body of the answer, or null for 404.
        /// </summary>
        private static byte[] Answer(Uri uri, ref string type)
        {
            Dictionary<string, string> q = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
            string file = Path.GetFileName(uri.AbsolutePath);
            Song song;
            switch (uri.Host + uri.AbsolutePath)
            {
                case "c.y.qq.com/soso/fcgi-bin/client_search_cp":
                    List<Song> found = Find(qq.Songs, q["w"], s => new[] { s.Name, s.Artist, s.Album });
                    return Json(new JObject { { "code", 0 }, { "data", new JObject { { "song", new JObject {
                        { "curpage", int.Parse(q["p"]) }, { "totalnum", found.Count },
                        { "list", new JArray(Page(found, int.Parse(q["p"]) - 1, q["n"]).Select(QqSong)) } } } } } });
                case "c.y.qq.com/soso/fcgi-bin/client_music_search_songlist":
                    List<Playlist> lists = Find(qq.Playlists, q["query"], p => new[] { p.Name });
                    return Json(new JObject { { "code", 0 }, { "data", new JObject { { "sum", lists.Count },
                        { "list", new JArray(Page(lists, int.Parse(q["page_no"]), q["num_per_page"]).Select(p => new JObject {
                            { "dissid", p.Id }, { "dissname", p.Name }, { "song_count", p.Songs.Count } })) } } } });
                case "c.y.qq.com/qzone/fcgi-bin/fcg_ucc_getcdinfo_byids_cp.fcg":
                    return Json(new JObject { { "code", 0 }, { "cdlist", new JArray(qq.Playlists.Where(p => p.Id == q["disstid"]).Select(p => new JObject {
                        { "disstid", p.Id }, { "dissname", p.Name }, { "songlist", new JArray(Songs(qq, p).Select(QqSong)) } })) } });
                case "c.y.qq.com/lyric/fcgi-bin/fcg_query_lyric_new.fcg":
                    song = qq.Songs.FirstOrDefault(s => s.Id == q["musicid"] && s.Lyric != "");
                    return Json(song == null ? new JObject { { "retcode", -1901 }, { "code", -1901 } }
                        : new JObject { { "retcode", 0 }, { "code", 0 }, { "lyric", song.Lyric } });
                case "u.y.qq.com/cgi-bin/musicu.fcg":
                    JObject param = (JObject)JObject.Parse(q["data"])["req_0"]["param"];
                    string mid = (string)param["songmid"][0], wanted = (string)param["filename"][0];
                    bool has = qq.Songs.Any(s => s.Mid == mid && s.Files.ContainsValue(wanted));
                    return Json(new JObject { { "code", 0 }, { "req_0", new JObject { { "code", 0 }, { "data", new JObject {
                        { "sip", new JArray("http://ws.stream.qqmusic.qq.com/") },
                        { "midurlinfo", new JArray(new JObject { { "songmid", mid }, { "filename", wanted },
                            { "purl", has ? wanted + "?guid=" + (string)param["guid"] + "&vkey=" + Key(wanted) + "&uin=0&fromtag=66" : "" } }) } } } } } });
                case "mobilecdn.kugou.com/api/v3/search/song":
                    found = Find(kg.Songs, q["keyword"], s => new[] { s.Name, s.Artist, s.Album });
                    return KgData(found.Count, Page(found, int.Parse(q["page"]) - 1, q["pagesize"]).Select(s => KgSong(s, false)));
                case "mobilecdn.kugou.com/api/v3/search/special":
                    lists = Find(kg.Playlists, q["keyword"], p => new[] { p.Name });
                    return KgData(lists.Count, Page(lists, int.Parse(q["page"]) - 1, q["pagesize"]).Select(p => new JObject {
                        { "specialid", int.Parse(p.Id) }, { "specialname", p.Name }, { "songcount", p.Songs.Count } }));
                case "mobilecdn.kugou.com/api/v3/special/song":
                    List<Song> songs = kg.Playlists.Where(p => p.Id == q["specialid"]).SelectMany(p => Songs(kg, p)).ToList();
                    return KgData(songs.Count, songs.Select(s => KgSong(s, true)));
                case "m.kugou.com/app/i/getSongInfo.php":
                    song = kg.Songs.FirstOrDefault(s => s.Files.ContainsValue(q["hash"]));
                    if (song == null) return Json(new JObject { { "status", 0 }, { "error", "no such song" } });
                    string quality = song.Files.First(f => f.Value == q["hash"]).Key;
                    string ext = quality == "flac" ? "flac" : "mp3";
                    return Json(new JObject { { "status", 1 }, { "hash", q["hash"] }, { "fileName", song.Artist + " - " + song.Name },
                        { "url", "http://fs.open.kugou.com/" + Key(q["hash"]) + "/" + q["hash"] + "." + ext }, { "timeLength", song.Length },
                        { "fileSize", Size(song, quality) }, { "bitRate", Kbps[quality] }, { "extName", ext },
                        { "imgUrl", "http://imge.kugou.com/stdmusic/{size}/" + song.AlbumId + ".jpg" }, { "extra", KgHashes(song) } });
                case "krcs.kugou.com/search":
                    song = kg.Songs.FirstOrDefault(s => s.Files.ContainsValue(q["hash"]));
                    return Json(new JObject { { "status", 200 }, { "candidates", new JArray(new[] { song }.Where(s => s != null && s.Lyric != "").Select(s => new JObject {
                        { "id", s.Id }, { "accesskey", Key(s.Id) }, { "song", s.Name }, { "singer", s.Artist }, { "duration", s.Length * 1000 } })) } });
                case "lyrics.kugou.com/download":
                    song = kg.Songs.FirstOrDefault(s => s.Id == q["id"] && Key(s.Id) == q["accesskey"]);
                    return song == null ? Json(new JObject { { "status", 404 }, { "info", "no lyric" } })
                        : Json(new JObject { { "status", 200 }, { "fmt", "lrc" }, { "charset", "utf8" }, { "content", Convert.ToBase64String(Encoding.UTF8.GetBytes(song.Lyric)) } });
            }
            switch (uri.Host)
            {
                case "ws.stream.qqmusic.qq.com":
                    song = qq.Songs.FirstOrDefault(s => s.Files.ContainsValue(file) && q["vkey"] == Key(file));
                    return Audio(song, ref type);
                case "fs.open.kugou.com":
                    string hash = Path.GetFileNameWithoutExtension(file);
                    song = kg.Songs.FirstOrDefault(s => s.Files.ContainsValue(hash) && uri.Segments[1].TrimEnd('/') == Key(hash));
                    return Audio(song, ref type);
                case "y.gtimg.cn":
                case "imge.kugou.com":
                    Match cover = Regex.Match(uri.AbsolutePath, @"(?:T002R(\d+)x\d+M000|stdmusic/(\d+)/)(\w+)\.jpg$");
                    if (!cover.Success || !qq.Songs.Concat(kg.Songs).Any(s => s.AlbumId == cover.Groups[3].Value)) return null;
                    type = "image/bmp";
                    return Picture(int.Parse(cover.Groups[1].Value + cover.Groups[2].Value), cover.Groups[3].Value);
            }
            return null;
        }

        private static List<T> Find<T>(List<T> items, string key, Func<T, string[]> fields)
        {
            return items.Where(i => fields(i).Any(f => f.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        }

        private static IEnumerable<T> Page<T>(List<T> items, int page, string size)
        {
            int n = int.Parse(size);
            return n < 0 ? items : items.Skip(page * n).Take(n);
        }

        private static IEnumerable<Song> Songs(Service service, Playlist playlist)
        {
            return playlist.Songs.Select(id => service.Songs.First(s => s.Id == id));
        }

        private static long Size(Song song, string quality)
        {
            return song.Files.ContainsKey(quality) ? Kbps[quality] * 125L * song.Length : 0;
        }

        private static JObject QqSong(Song s)
        {
            return new JObject { { "songid", long.Parse(s.Id) }, { "songmid", s.Mid }, { "strMediaMid", s.Mid }, { "songname", s.Name },
                { "singer", new JArray(s.Artist.Split('/').Select(a => new JObject { { "name", a } })) },
                { "albumname", s.Album }, { "albummid", s.AlbumId }, { "interval", s.Length },
                { "size128", Size(s, "128") }, { "sizeogg", Size(s, "192") }, { "size320", Size(s, "320") }, { "sizeflac", Size(s, "flac") } };
        }

        /// <summary>
        /// A playlist's songs carry only a filename "artist - name" instead of their names.
        /// </summary>
        private static JObject KgSong(Song s, bool inPlaylist)
        {
            JObject song = KgHashes(s);
            song["hash"] = s.Id;
            song["duration"] = s.Length;
            song["album_id"] = s.AlbumId;
            song["extname"] = "mp3";
            if (inPlaylist)
                song["filename"] = s.Artist + " - " + s.Name;
            else
            {
                song["songname"] = s.Name;
                song["singername"] = s.Artist;
                song["album_name"] = s.Album;
            }
            return song;
        }

        private static JObject KgHashes(Song s)
        {
            string value;
            return new JObject {
                { "128hash", s.Files.TryGetValue("128", out value) ? value : "" }, { "filesize", Size(s, "128") },
                { "320hash", s.Files.TryGetValue("320", out value) ? value : "" }, { "320filesize", Size(s, "320") },
                { "sqhash", s.Files.TryGetValue("flac", out value) ? value : "" }, { "sqfilesize", Size(s, "flac") } };
        }

        private static byte[] KgData(int total, IEnumerable<JObject> info)
        {
            return Json(new JObject { { "status", 1 }, { "errcode", 0 }, { "error", "" }, { "data", new JObject { { "total", total }, { "info", new JArray(info) } } } });
        }

        private static byte[] Json(JObject json)
        {
            return Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
        }

        /// <summary>
        /// The key that the services hand out with an address, and check when it is fetched.
        /// </summary>
        private static string Key(string name)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(name)).Take(8).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// A WAV of silence (8 kHz, 8-bit, mono) as long as the song.
        /// </summary>
        private static byte[] Audio(Song song, ref string type)
        {
            if (song == null) return null;
            type = "audio/wav";
            int size = 8000 * song.Length;
            MemoryStream wav = new MemoryStream();
            BinaryWriter w = new BinaryWriter(wav);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + size); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(size); w.Write(Enumerable.Repeat((byte)128, size).ToArray());
            return wav.ToArray();
        }

        /// <summary>
        /// A square BMP of the given size, in a colour taken from the album's id.
        /// </summary>
        private static byte[] Picture(int size, string albumId)
        {
            byte[] colour = Enumerable.Range(0, 3).Select(i => Convert.ToByte(Key(albumId).Substring(i * 2, 2), 16)).ToArray();
            int row = (size * 3 + 3) / 4 * 4;
            MemoryStream bmp = new MemoryStream();
            BinaryWriter w = new BinaryWriter(bmp);
            w.Write((short)0x4D42); w.Write(54 + row * size); w.Write(0); w.Write(54);
            w.Write(40); w.Write(size); w.Write(size); w.Write((short)1); w.Write((short)24); w.Write(0); w.Write(row * size); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++) w.Write(colour);
                w.Write(new byte[row - size * 3]);
            }
            return bmp.ToArray();
        }
    }
}
