/*
 * Checks that state kept between runs survives a round trip: typed settings written through an
 * Editor into a temp file and read back with SharedPreferences, and a SongResult play list
 * serialized with BinaryFormatter into memory and deserialized. The settings tests share only the
 * TempFile naming, so each rerun reuses the same paths.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace WPFMusicDownload.Tests
{
    /// <summary>
    /// What the app keeps between runs: Application.config and the saved lists.
    /// </summary>
    public class SavedStateTests
    {
        /// <summary>
        /// Files go to the system temp folder under a fixed prefix, so a rerun overwrites the
        /// previous file instead of creating a new one.
        /// </summary>
        private static string TempFile(string name)
        {
            return Path.Combine(Path.GetTempPath(), "wpfmd-" + name);
        }

        [Fact]
        public void SettingsAreWrittenAndReadBackWithDefaultsForMissingKeys()
        {
            string path = TempFile("Application.config");
            Editor editor = new Editor();
            editor.PutInt32("playmodeIndex", 2);
            editor.PutBoolean("qqIsChecked", true);
            // The value holds an equals sign and a trailing backslash, and the read-back check
            // below shows both survive the round trip.
            editor.PutString("downloadPath", @"C:\Music\a=b\");
            editor.PutDouble("pausePosition", 12345.678);
            // The writer is built with false and the reader with true, and construction with true
            // is what the second test expects to throw.
            new SharedPreferences(path, false).Save(editor);

            SharedPreferences preferences = new SharedPreferences(path, true);

            Assert.Equal(2, preferences.GetInt32("playmodeIndex", -1));
            Assert.True(preferences.GetBoolean("qqIsChecked", false));
            Assert.Equal(@"C:\Music\a=b\", preferences.GetString("downloadPath", ""));
            Assert.Equal(12345.678, preferences.GetDouble("pausePosition", 0));
            // Keys never written return the supplied default, checked for each of the four typed
            // getters.
            Assert.Equal(-2, preferences.GetInt32("nowplayingIndex", -2));
            Assert.True(preferences.GetBoolean("saveLrc", true));
            Assert.Equal("x", preferences.GetString("missing", "x"));
            Assert.Equal(0.5, preferences.GetDouble("missing", 0.5));
        }

        [Fact]
        public void AnUnreadableSettingsFileThrows()
        {
            string path = TempFile("broken.config");
            // The second line has no '=', so it is not a key=value pair, and the valid first line
            // does not save the file from failing.
            File.WriteAllText(path, "playmodeIndex=1\nnot a setting\n");

            Assert.ThrowsAny<Exception>(() => new SharedPreferences(path, true));
            // An absent file also throws, during construction alone.
            Assert.ThrowsAny<Exception>(() => new SharedPreferences(TempFile("absent.config"), true));
        }

        [Fact]
        public void APlayListSavesAndLoadsBackWithBinaryFormatter()
        {
            // One online song with a length and a service id, and one local file with PlayType 1;
            // both carry a BtnCommand delegate.
            ObservableCollection<SongResult> list = new ObservableCollection<SongResult>
            {
                new SongResult { SongName = "晴天", ArtistName = "周杰伦", AlbumName = "叶惠美", Length = 269, Type = "qq", SongMid = "mid1", BtnCommand = i => { } },
                new SongResult { SongName = "local", PlayType = 1, FilePath = @"C:\Music\local.mp3", BtnCommand = i => { } }
            };
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, list);
            // Serialize leaves the position at the end, so without this reset Deserialize would
            // start reading past the data.
            stream.Position = 0;

            ObservableCollection<SongResult> loaded = (ObservableCollection<SongResult>)new BinaryFormatter().Deserialize(stream);

            Assert.Equal(2, loaded.Count);
            // The delegate does not come back through serialization, so it must be attached again
            // after loading.
            Assert.Null(loaded[0].BtnCommand);
            // LengthFormat comes from Length: 269 seconds is 4 minutes and 29 seconds, giving
            // 04:29.
            Assert.Equal("04:29", loaded[0].LengthFormat);
            Assert.Equal("mid1", loaded[0].SongMid);
            Assert.Equal(@"C:\Music\local.mp3", loaded[1].FilePath);
            // Contains relies on SongResult equality: a fresh instance matching name, artist and
            // album is found even though Length, Type and SongMid are unset on it, while changing
            // only the album stops the match.
            Assert.Contains(new SongResult { SongName = "晴天", ArtistName = "周杰伦", AlbumName = "叶惠美" }, loaded);
            Assert.DoesNotContain(new SongResult { SongName = "晴天", ArtistName = "周杰伦", AlbumName = "其他" }, loaded);
        }
    }
}
