/*
 * Exercises TxMusic and KgMusic through song search, playlist search and open, and GetSongUrl for
 * audio, lyric and cover addresses. A static constructor starts MusicServer and points
 * WebRequest.DefaultWebProxy at the port it returns, so every request the services make in this
 * process goes through that loopback server. Search results are checked field by field, while
 * addresses are fetched with AssertServes, which compares only content type and declared length.
 * No-hit queries and unknown ids are expected to yield null, and unavailable audio an empty
 * string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace WPFMusicDownload.Tests
{
    /// <summary>
    /// TxMusic and KgMusic, called as MainWindow calls them, against the services' stand-in,
    /// which the tests start on a free loopback port and reach as a proxy.
    /// </summary>
    public class ServiceTests
    {
        static ServiceTests()
        {
            // The default proxy is process-wide, so it applies to every WebRequest made by any
            // test in this process.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", MusicServer.Program.Start(0));
        }

        /// <summary>
        /// Only headers are compared; the body is never read, and disposing the response closes it.
        /// </summary>
        private static void AssertServes(string url, string contentType, long length)
        {
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            {
                Assert.Equal(contentType, response.ContentType);
                Assert.Equal(length, response.ContentLength);
            }
        }

        [Fact]
        public void QqSongSearch()
        {
            // Page 1 with size 999 returns all three hits; below, page 2 with size 2 skips the
            // first two and returns only the third.
            List<SongResult> songs = new TxMusic().SongSearch("林一", 1, 999);

            Assert.Equal(new[] { "晴空", "夏夜", "Blue Harbor" }, songs.Select(s => s.SongName));
            SongResult song = songs[0];
            Assert.Equal(new[] { "林一", "四季", "100001", "001AbCdE0aB1cD", "001AbCdE0aB1cD", "qq" },
                new[] { song.ArtistName, song.AlbumName, song.SongId, song.SongMid, song.MediaMid, song.Type });
            Assert.Equal(215, song.Length);
            // A quality field holding "0" marks a missing format: the first song has all of them,
            // the second lacks HQ and FLAC.
            Assert.DoesNotContain("0", new[] { song.LqUrl, song.HqUrl, song.SqUrl, song.FlacSize });
            Assert.Equal(new[] { "0", "0" }, new[] { songs[1].HqUrl, songs[1].FlacSize });
            // Several artists are joined with a slash.
            Assert.Equal("Mia Chen/林一", songs[2].ArtistName);
            Assert.Equal(new[] { "Blue Harbor" }, new TxMusic().SongSearch("林一", 2, 2).Select(s => s.SongName));
            // A query with no hits gives null rather than an empty list, so callers must check for
            // null.
            Assert.Null(new TxMusic().SongSearch("nothing here", 1, 999));
        }

        [Fact]
        public void QqPlaylistSearchAndOpen()
        {
            List<AlbumResult> albums = new TxMusic().AlbumSearch("四季", 1, 30);

            Assert.Equal(new[] { "四季 精选" }, albums.Select(a => a.Name));
            // AlbumOpen takes the Id from a search result and returns that playlist's songs in
            // order.
            Assert.Equal(new[] { "晴空", "夏夜" }, new TxMusic().AlbumOpen(albums[0].Id).Select(s => s.SongName));
            Assert.Null(new TxMusic().AlbumSearch("nothing here", 1, 30));
            Assert.Null(new TxMusic().AlbumOpen("1"));
        }

        [Fact]
        public void QqSongAddressLyricAndCover()
        {
            List<SongResult> songs = new TxMusic().SongSearch("林一", 1, 999);
            IMusic music = new TxMusic();

            // The expected length is the 44-byte WAV header plus a payload that grows with the
            // song's 215-second length; the mp3 and flac requests are both served with it.
            AssertServes(music.GetSongUrl(songs[0].MediaMid, "320", "mp3"), "audio/wav", 44 + 8000 * 215);
            AssertServes(music.GetSongUrl(songs[0].MediaMid, "", "flac"), "audio/wav", 44 + 8000 * 215);
            // No file at the asked quality yields an empty string, whereas a missing lyric below
            // yields null.
            Assert.Equal("", music.GetSongUrl(songs[1].MediaMid, "192", "mp3"));
            // For lrc the method returns the lyric text itself, keyed by SongId rather than
            // MediaMid.
            Assert.Contains("[00:12.30]风吹过窗台", music.GetSongUrl(songs[0].SongId, "", "lrc"));
            Assert.Null(music.GetSongUrl(songs[2].SongId, "", "lrc"));
            // The large and small covers differ only in the payload after the 54-byte BMP header.
            AssertServes(songs[0].PicUrl, "image/bmp", 54 + 900 * 300);
            AssertServes(songs[0].SmallPic, "image/bmp", 54 + 272 * 90);
        }

        [Fact]
        public void KgSongSearch()
        {
            List<SongResult> songs = new KgMusic().SongSearch("晴空", 1, 999);

            SongResult song = Assert.Single(songs);
            // Here SongId holds a bare 32-character hex value, and SqUrl a different one rather
            // than a full address.
            Assert.Equal(new[] { "晴空", "林一", "四季", "A1B2C3D4E5F60718293A4B5C6D7E8F90", "B1B2C3D4E5F60718293A4B5C6D7E8F90", "kg" },
                new[] { song.SongName, song.ArtistName, song.AlbumName, song.SongId, song.SqUrl, song.Type });
            Assert.Equal(215, song.Length);
            Assert.NotEqual("0", song.FlacSize);
            SongResult noFlac = new KgMusic().SongSearch("海风", 1, 999)[0];
            // A song without a higher-quality file has an empty HqUrl, where TxMusic uses "0";
            // FlacSize "0" still marks no FLAC.
            Assert.Equal(new[] { "", "0" }, new[] { noFlac.HqUrl, noFlac.FlacSize });
            Assert.Null(new KgMusic().SongSearch("nothing here", 1, 999));
        }

        [Fact]
        public void KgPlaylistSearchAndOpen()
        {
            List<AlbumResult> albums = new KgMusic().AlbumSearch("歌单", 1, 30);

            Assert.Equal(new[] { "海边 歌单", "四季 歌单" }, albums.Select(a => a.Name));
            List<SongResult> songs = new KgMusic().AlbumOpen(albums[0].Id);
            // Name and artist are checked joined by a space, so a name containing spaces is also
            // covered.
            Assert.Equal(new[] { "海风 陈默", "Night Train Leo Park" }, songs.Select(s => s.SongName + " " + s.ArtistName));
            Assert.Equal("A2B2C3D4E5F60718293A4B5C6D7E8F91", songs[0].SongId);
            Assert.Null(new KgMusic().AlbumSearch("nothing here", 1, 30));
            Assert.Null(new KgMusic().AlbumOpen("1"));
        }

        [Fact]
        public void KgSongAddressLyricAndCover()
        {
            IMusic music = new KgMusic();
            // The same hash serves as the key for audio, lyric and cover requests.
            string hash = "A1B2C3D4E5F60718293A4B5C6D7E8F90";

            AssertServes(music.GetSongUrl(hash, "320", "mp3"), "audio/wav", 44 + 8000 * 215);
            // The returned mp3 address names a different hash from the one passed in, and flac
            // names yet another.
            Assert.Contains("B1B2C3D4E5F60718293A4B5C6D7E8F90.mp3", music.GetSongUrl(hash, "320", "mp3"));
            Assert.Contains("C1B2C3D4E5F60718293A4B5C6D7E8F90.flac", music.GetSongUrl(hash, "", "flac"));
            // An unknown hash gives an empty address here and a null lyric below.
            Assert.Equal("", music.GetSongUrl("A3B2C3D4E5F60718293A4B5C6D7E8F92", "320", "mp3"));
            Assert.Contains("[00:12.30]风吹过窗台", music.GetSongUrl(hash, "", "lrc"));
            Assert.Null(music.GetSongUrl("A3B2C3D4E5F60718293A4B5C6D7E8F92", "", "lrc"));
            // For jpg the quality argument picks the cover size: "high" gives the larger image, an
            // empty string the smaller.
            AssertServes(music.GetSongUrl(hash, "high", "jpg"), "image/bmp", 54 + 1200 * 400);
            AssertServes(music.GetSongUrl(hash, "", "jpg"), "image/bmp", 54 + 300 * 100);
        }
    }
}
