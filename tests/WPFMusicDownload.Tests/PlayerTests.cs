/*
 * Drives one shared Player through the same calls a window would make and checks what it reports:
 * the status events it raises, its current index and status, and the position of the underlying
 * engine. The Player is set up once, and its two event handlers record every (song, status) report
 * and every link request into static lists. The constructor clears the queue, the engine and those
 * lists before each test, so nothing from an earlier test can satisfy a later check. Local songs
 * are WAV files of silence written to the temp folder, so lengths and positions can be predicted
 * exactly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MusicPlayer.MusicPlayer;
using Xunit;

namespace WPFMusicDownload.Tests
{
    /// <summary>
    /// Drives the one Player as MainWindow does, on the engine stand-in, with WAV files of silence.
    /// </summary>
    public class PlayerTests
    {
        /// <summary>
        /// Every (song, status) pair the player has reported. Each access takes the lock, because
        /// the handler and Saw may run on different threads.
        /// </summary>
        private static readonly List<KeyValuePair<MusicModel, PlayerStatus>> events = new List<KeyValuePair<MusicModel, PlayerStatus>>();
        /// <summary>
        /// Each index the player passed to GetSongLinkEvent; onlineLink is what that handler
        /// returns.
        /// </summary>
        private static readonly List<int> linkRequests = new List<int>();
        private static string onlineLink;
        /// <summary>
        /// Built once by the static initializer and shared by every test, which is why the
        /// constructor must reset it.
        /// </summary>
        private static readonly Player player = Start();

        /// <summary>
        /// The handlers are subscribed once, after InitPlayer, and stay attached for the whole run.
        /// </summary>
        private static Player Start()
        {
            Player p = Player.GetInstance();
            p.InitPlayer();
            p.StatusShowEvent += (music, status) => { lock (events) events.Add(new KeyValuePair<MusicModel, PlayerStatus>(music, status)); };
            p.GetSongLinkEvent += index => { linkRequests.Add(index); return onlineLink; };
            return p;
        }

        /// <summary>
        /// xUnit runs this before each test: it empties the queue, halts the engine, and clears the
        /// records so that Saw only sees this test's events.
        /// </summary>
        public PlayerTests()
        {
            player.Clear();
            player.getPlayer.Stop();
            lock (events) events.Clear();
            linkRequests.Clear();
        }

        /// <summary>
        /// Writes a WAV of silence (8 kHz, 8-bit, mono) of the given length.
        /// </summary>
        public static string Wav(string name, double seconds)
        {
            // The name carries the index and length, so a test asking for the same file reuses the
            // path; File.Create overwrites it.
            string path = Path.Combine(Path.GetTempPath(), "wpfmd-" + name + ".wav");
            // At 8000 one-byte samples a second, 0.3 s gives 2400 data bytes and a RIFF size of
            // 2436; the byte 128 is silence in 8-bit unsigned PCM.
            int size = (int)(8000 * seconds);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + size); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                w.Write("data".ToCharArray()); w.Write(size); w.Write(Enumerable.Repeat((byte)128, size).ToArray());
            }
            return path;
        }

        private static MusicModel[] AddLocal(params double[] lengths)
        {
            // SongType 0 marks a local file, and songs are added in order, so queue index i holds
            // models[i].
            MusicModel[] models = lengths.Select((l, i) => new MusicModel { SongType = 0, SongLink = Wav("song" + i + "-" + l, l) }).ToArray();
            foreach (MusicModel m in models) player.Add(m);
            return models;
        }

        /// <summary>
        /// Songs are compared by reference, and a null music matches reports raised without a song,
        /// such as the Pause report.
        /// </summary>
        private static bool Saw(MusicModel music, PlayerStatus status)
        {
            lock (events) return events.Any(e => e.Key == music && e.Value == status);
        }

        /// <summary>
        /// Polls every 20 ms for up to 5 s, then checks once more, so a condition that turns true
        /// just at the timeout still passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void StartLocalSongLoadsAndReportsProgress()
        {
            MusicModel[] songs = AddLocal(2);
            player.StartPlay(0);

            // This is asserted right after StartPlay, so StartPlay must report LoadDone before it
            // returns; Length is in milliseconds, so 2 s gives 2000.
            Assert.True(Saw(songs[0], PlayerStatus.LoadDone));
            Assert.Equal(2000, songs[0].Length, 0);
            // Schedule only grows once playback advances, hence the wait.
            WaitFor(() => Saw(songs[0], PlayerStatus.Play) && songs[0].Schedule > 0);
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);
        }

        [Fact]
        public void PauseResumeSeekAndStop()
        {
            MusicModel[] songs = AddLocal(2);
            player.StartPlay(0);
            Thread.Sleep(300);

            Assert.True(player.Pause());
            Assert.Equal(PlayerStatus.Pause, player.GetPlayerStatus);
            Assert.True(Saw(null, PlayerStatus.Pause));
            double paused = player.getPlayer.ChannelPosition.TotalMilliseconds;
            Thread.Sleep(200);
            // An unchanged position 200 ms later shows the channel really halted.
            Assert.Equal(paused, player.getPlayer.ChannelPosition.TotalMilliseconds);

            player.Resume();
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);
            // The window allows for the small drift between resuming and reading the position.
            Assert.InRange(player.getPlayer.ChannelPosition.TotalMilliseconds, paused - 20, paused + 150);
            player.Resume();
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);

            player.Pause();
            // Pause on a paused player resumes it and returns false.
            Assert.False(player.Pause());
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);

            player.Pause();
            // Seeking while paused resumes play and lands between 1500 and 1650 ms.
            player.ChangePlayPosition(1500);
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);
            Assert.InRange(player.getPlayer.ChannelPosition.TotalMilliseconds, 1500, 1650);

            player.Stop();
            Assert.Equal(PlayerStatus.Stop, player.GetPlayerStatus);
            // Stop resets the song's Schedule, and the seek that follows must not restart
            // playback.
            Assert.Equal(0, songs[0].Schedule);
            Assert.False(player.getPlayer.IsPlaying);
            player.ChangePlayPosition(1000);
            Assert.Equal(PlayerStatus.Stop, player.GetPlayerStatus);
        }

        [Fact]
        public void NextAndPreviousFollowThePlayMode()
        {
            AddLocal(2, 2, 2);

            // LoopPlay wraps in both directions: from 2, Next gives 0; from 0, Last gives 2.
            player.ChangePlayModel(PlayModel.LoopPlay);
            player.StartPlay(2);
            player.NextSong();
            Assert.Equal(0, player.GetNowPlayIndex);
            player.LastSong();
            Assert.Equal(2, player.GetNowPlayIndex);
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);

            // OrderPlay does not wrap; it stops instead, leaving the index at 0 after the end and
            // at -1 before the start.
            player.ChangePlayModel(PlayModel.OrderPlay);
            player.NextSong();
            Assert.Equal(0, player.GetNowPlayIndex);
            Assert.Equal(PlayerStatus.Stop, player.GetPlayerStatus);
            player.StartPlay(0);
            player.LastSong();
            Assert.Equal(-1, player.GetNowPlayIndex);
            Assert.Equal(PlayerStatus.Stop, player.GetPlayerStatus);

            // SingleCycle keeps the same index for both Next and Last.
            player.ChangePlayModel(PlayModel.SingleCycle);
            player.StartPlay(1);
            player.NextSong();
            Assert.Equal(1, player.GetNowPlayIndex);
            player.LastSong();
            Assert.Equal(1, player.GetNowPlayIndex);
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);

            // The pick is random, so only the range and the Play status are checked.
            player.ChangePlayModel(PlayModel.RandomPlay);
            for (int i = 0; i < 5; i++)
            {
                player.NextSong();
                Assert.InRange(player.GetNowPlayIndex, 0, 2);
                Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);
            }
        }

        [Fact]
        public void TheEndOfATrackPlaysTheNextInTheMode()
        {
            // The 0.3 s track ends quickly, so the end-of-track path must move to index 1 and load
            // the second song.
            MusicModel[] songs = AddLocal(0.3, 2);
            player.ChangePlayModel(PlayModel.LoopPlay);
            player.StartPlay(0);

            WaitFor(() => player.GetNowPlayIndex == 1 && Saw(songs[1], PlayerStatus.LoadDone));
            Assert.True(Saw(songs[0], PlayerStatus.Stop));
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);
        }

        [Fact]
        public void AMissingFileIsReportedAndTheNextSongPlays()
        {
            // The file is never written, so loading it must fail.
            MusicModel missing = new MusicModel { SongType = 0, SongLink = Path.Combine(Path.GetTempPath(), "wpfmd-missing.mp3") };
            player.Add(missing);
            MusicModel[] songs = AddLocal(2);
            player.ChangePlayModel(PlayModel.LoopPlay);

            player.StartPlay(0);

            // The failure is reported and the next song is loaded, all before StartPlay returns.
            Assert.True(Saw(missing, PlayerStatus.FileNotFound));
            Assert.Equal(1, player.GetNowPlayIndex);
            Assert.True(Saw(songs[0], PlayerStatus.LoadDone));
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);

            // With no track left that can play, the player stops instead of going round for ever.
            player.Clear();
            player.Add(missing);
            player.Add(new MusicModel { SongType = 0, SongLink = missing.SongLink + ".2" });
            // Running StartPlay on its own thread with a 5 s Join turns an endless retry into a
            // failed test rather than a hung run.
            Thread start = new Thread(() => player.StartPlay(0)) { IsBackground = true };
            start.Start();
            Assert.True(start.Join(5000));
            Assert.Equal(PlayerStatus.FileNotFound, player.GetPlayerStatus);
        }

        [Fact]
        public void AnOnlineSongAsksForItsLinkOnceAndGetsItsLength()
        {
            // A file URI of a 1 s WAV; the online song has no SongLink of its own, so the player
            // must ask for one.
            onlineLink = new Uri(Wav("online", 1)).AbsoluteUri;
            MusicModel song = new MusicModel { SongType = 1 };
            player.Add(song);

            player.StartPlay(0);
            WaitFor(() => Saw(song, PlayerStatus.LoadDone) && song.Length == 1000);
            // The second start must reuse the stored SongLink, leaving exactly one request, for
            // index 0.
            player.StartPlay(0);

            Assert.Equal(new[] { 0 }, linkRequests);
            Assert.Equal(onlineLink, song.SongLink);
        }

        [Fact]
        public void RemoveAndClear()
        {
            MusicModel[] songs = AddLocal(2, 2, 2, 2);
            player.ChangePlayModel(PlayModel.LoopPlay);
            // The queue is songs 0 to 3, with index 1 playing.
            player.StartPlay(1);

            // Removing the playing song stops it and moves the index to 0.
            player.Remove(1);
            Assert.True(Saw(songs[1], PlayerStatus.Stop));
            Assert.Equal(0, player.GetNowPlayIndex);
            // After that removal the indices have shifted, so index 1 now holds songs[2].
            player.StartPlay(1);
            Assert.True(Saw(songs[2], PlayerStatus.LoadDone));
            // Removing a song after the current one leaves the index at 1; removing one before it
            // shifts the index down to 0.
            player.Remove(2);
            Assert.Equal(1, player.GetNowPlayIndex);
            player.Remove(0);
            Assert.Equal(0, player.GetNowPlayIndex);
            Assert.Equal(PlayerStatus.Play, player.GetPlayerStatus);

            player.Clear();
            Assert.Equal(PlayerStatus.Stop, player.GetPlayerStatus);
            // With an empty queue there is nothing to play, so play() returns false.
            Assert.False(player.play());
        }
    }
}
