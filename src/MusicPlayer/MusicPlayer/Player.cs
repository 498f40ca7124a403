/*
 * Plays a playlist through a single shared BASS engine, keeping the current index, play mode and
 * player status in fields. InitPlayer must run first, because it creates the engine and the 50 ms
 * progress timer that the other members use. play() either loads the current track, from a file
 * path or a URL, or resumes from the position that Pause saved. LastSong, NextSong and StartPlay
 * pick the index according to the play mode. Track end, load completion and each timer tick report
 * the model and status through StatusShowEvent.
 */
using DoubanFM.Bass;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;

namespace MusicPlayer.MusicPlayer
{
    public class Player
    {

        /// <summary>
        /// The model is null when Pause reports the paused state.
        /// </summary>
        public delegate void PlayerStatusShow(MusicModel music, PlayerStatus status);

        /// <summary>
        /// Raised by play() for a non-file track whose SongLink is null or empty, with the playlist
        /// index of that track.
        /// </summary>
        public delegate string GetSongLink(int index);

        public event PlayerStatusShow StatusShowEvent;

        public event GetSongLink GetSongLinkEvent;

        private static Player McPlayer = new Player();

        /// <summary>
        /// This can be -1 after LastSong in order mode. Stop ignores an out-of-range index, and
        /// play() resets it to 0.
        /// </summary>
        private int NowPlayMusicIndex = 0;

        /// <summary>
        /// 播放模式
        /// </summary>
        private PlayModel NowPlayModel = PlayModel.RandomPlay;

        /// <summary>
        /// 播放器状态
        /// </summary>
        private PlayerStatus NowPlayerStatus = PlayerStatus.Stop;

        /// <summary>
        /// Holds at most one position. Pause clears the stack before pushing, and play() pops it
        /// when resuming from Pause.
        /// </summary>
        private Stack<TimeSpan> pauseTime = new Stack<TimeSpan>(1);

        /// <summary>
        /// 播放列表
        /// </summary>
        private List<MusicModel> PlayList = new List<MusicModel>();

        /// <summary>
        /// 定时器，用于定时检测音乐进度
        /// </summary>
        private System.Timers.Timer timer;//定时事件

        /// <summary>
        /// bass播放器
        /// </summary>
        private BassEngine bassPlayer;

        private Player()
        {
        }

        /// <summary>
        /// 获取播放器单例
        /// </summary>
        /// <returns></returns>
        public static Player GetInstance()
        {
            // McPlayer is created when the type is initialized, so this returns that shared
            // instance.
            if (McPlayer != null)
            {
                return McPlayer;
            }
            else
            {
                return new Player();
            }
        }

        /// <summary>
        /// 初始化播放器，并绑定事件
        /// </summary>
        public void InitPlayer()
        {
            try
            {
                // The engine must be initialized before Instance is read.
                BassEngine.ExplicitInitialize();
                bassPlayer = BassEngine.Instance;
                bassPlayer.Volume = 1;
                bassPlayer.TrackEnded += bassPlayer_TrackEnded;
                // Reports LoadDone for the current track once an opened file or URL is ready. Any
                // exception, such as no subscriber or an index outside the list, is ignored.
                bassPlayer.OpenSucceeded += (c, d) =>
                {
                    try
                    {
                        MusicModel m = this.PlayList[this.NowPlayMusicIndex];
                        this.StatusShowEvent(m, PlayerStatus.LoadDone);
                    }
                    catch
                    {
                    }
                };
                //设置播放进度定时器

                timer = new System.Timers.Timer(50);//实例化Timer类，设置间隔时间为50毫秒；   
                // The timer is enabled at once, and its Elapsed handler runs on a thread-pool
                // thread. timer_Tick returns early until there is a subscriber and a valid index.
                timer.AutoReset = true;//一直执行；为false,执行一次      
                timer.Enabled = true;
                timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Tick);//到达时间的时候执行事件；   
            }
            catch (BassInitializationFailureException e)
            {
                // The failure is only printed, and the engine or timer fields may be left unset.
                Console.WriteLine(e);
            }
        }

        private void bassPlayer_TrackEnded(object sender, EventArgs e)
        {
            // Stop sets the status to Stop, so the play() reached through NextSong reloads the
            // track instead of resuming it.
            this.Stop();
            this.NextSong();
        }

        /// <summary>
        /// 随机获取整数
        /// </summary>
        /// <returns></returns>
        public int RandomIndex()
        {
            //产生0到播放列表长度之间的数
            Random r = new Random(Guid.NewGuid().GetHashCode());
            // Next(Count) gives a value from 0 to Count-1, and gives 0 for an empty list. The
            // generator is reseeded from a new GUID hash on each call.
            return r.Next(PlayList.Count);
        }

        /// <summary>
        /// 播放上一首歌曲
        /// </summary>
        public void LastSong()
        {
            if (this.NowPlayModel == PlayModel.RandomPlay)
            {
                this.Stop();
                NowPlayMusicIndex = RandomIndex();
                this.play();
            }
            else if (this.NowPlayModel == PlayModel.LoopPlay)
            {
                this.Stop();
                // Loop mode wraps around: with 5 tracks, index 0 becomes 4.
                NowPlayMusicIndex--;
                if (NowPlayMusicIndex < 0)
                    NowPlayMusicIndex = PlayList.Count - 1;
                this.play();
            }
            else if (this.NowPlayModel == PlayModel.OrderPlay)
            {
                this.Stop();
                // Order mode does not wrap: from index 0 the index becomes -1 and nothing plays.
                NowPlayMusicIndex--;
                if (NowPlayMusicIndex >= 0)
                {
                    this.play();
                }
            }
            else if (this.NowPlayModel == PlayModel.SingleCycle)
            {
                // Single-cycle mode replays the same index.
                this.Stop();
                this.play();
            }
        }

        /// <summary>
        /// 播放下一首歌曲
        /// </summary>
        public void NextSong()
        {
            if (this.NowPlayModel == PlayModel.RandomPlay)
            {
                this.Stop();
                NowPlayMusicIndex = RandomIndex();
                this.play();
            }
            else if (this.NowPlayModel == PlayModel.LoopPlay)
            {
                this.Stop();
                // With 5 tracks, index 4 wraps to 0.
                NowPlayMusicIndex++;
                if (NowPlayMusicIndex >= PlayList.Count)
                    NowPlayMusicIndex = 0;
                this.play();
            }
            else if (this.NowPlayModel == PlayModel.OrderPlay)
            {
                this.Stop();
                NowPlayMusicIndex++;
                // With 5 tracks, index 4 becomes 5, which does not play and is reset to 0. The
                // next NextSong call then starts at index 1.
                if (NowPlayMusicIndex < PlayList.Count)
                {
                    this.play();
                }
                else
                    NowPlayMusicIndex = 0;
            }
            else if (this.NowPlayModel == PlayModel.SingleCycle)
            {
                this.Stop();
                this.play();
            }
        }

        /// <summary>
        /// 开始播放
        /// </summary>
        public void StartPlay(int index = -1)
        {
            // Stop runs before the index changes, so the old track has its Schedule reset and is
            // reported as stopped.
            this.Stop();
            // The default of -1 falls in here. It gives a random index in random mode and index 0
            // in every other mode.
            if (index < 0 || index >= PlayList.Count)
            {
                //如果给予的下标无效则自动选择歌曲
                if (NowPlayModel == PlayModel.RandomPlay)
                    NowPlayMusicIndex = RandomIndex();
                else
                    NowPlayMusicIndex = 0;
            }
            else
            {
                NowPlayMusicIndex = index;
            }
            this.play();
        }

        /// <summary>
        /// 暂停或继续播放
        /// </summary>
        public bool Pause()
        {
            // This toggles between Play and Pause. It returns true only when it paused, and false
            // for a resume or any other status.
            bool isSuccess = false;
            if (NowPlayerStatus == PlayerStatus.Play)
            {
                //如果播放器暂停时间栈为空，则加入进去
                //如果栈不为空，则清除原来栈里的内存，在压入暂停时间点
                pauseTime.Clear();
                // The position is saved before the engine pauses, so that play() can seek back to
                // it.
                pauseTime.Push(bassPlayer.ChannelPosition);
                bassPlayer.Pause();
                NowPlayerStatus = PlayerStatus.Pause;
                StatusShowEvent(null, NowPlayerStatus);
                isSuccess = true;
                //关闭滚动条的定时器
                timer.Stop();
            }
            else if (NowPlayerStatus == PlayerStatus.Pause)
            {
                // This path resumes the engine directly and leaves the saved position on the stack
                // until the next Pause clears it.
                bassPlayer.Play();
                NowPlayerStatus = PlayerStatus.Play;
                //启动滚动条的定时器
                timer.Start();
            }

            return isSuccess;
        }

        /// <summary>
        /// 继续播放
        /// </summary>
        public void Resume()
        {
            if (NowPlayerStatus == PlayerStatus.Pause)
            {
                // play() pops the saved position and seeks to it before playing.
                this.play();
            }
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        public void Stop()
        {
            if (NowPlayMusicIndex < 0 || NowPlayMusicIndex >= PlayList.Count)
            {
                // An out-of-range index leaves the timer, engine and status untouched.
                return;
            }

            timer.Stop();
            MusicModel m = PlayList[NowPlayMusicIndex];
            // The progress of the stopped track is reset to the start.
            m.Schedule = 0;
            NowPlayerStatus = PlayerStatus.Stop;
            if (bassPlayer.IsPlaying)
            {
                bassPlayer.Stop();
            }
            this.StatusShowEvent(m, NowPlayerStatus);
        }

        /// <summary>
        /// 增加歌曲到播放列表
        /// </summary>
        /// <param name="music">需要添加的歌曲</param>
        public void Add(MusicModel music)
        {
            this.PlayList.Add(music);
        }

        /// <summary>
        /// 从播放列表移除
        /// </summary>
        /// <param name="index">需要移除歌曲的下标</param>
        public void Remove(int index)
        {
            // Removing the current track stops it and resets the index to 0; removing another
            // keeps the index on the current track.
            if (index == NowPlayMusicIndex)
                Stop();
            // RemoveAt throws ArgumentOutOfRangeException for an index outside the list.
            PlayList.RemoveAt(index);
            if (index == NowPlayMusicIndex)
                NowPlayMusicIndex = 0;
            else if (index < NowPlayMusicIndex)
                NowPlayMusicIndex--;
        }

        /// <summary>
        /// 播放歌曲
        /// </summary>
        public bool play()
        {
            // An empty list returns false without changing the status or the index.
            if (PlayList.Count < 1)
            {
                return false;
            }
            //当前歌曲已停止，则重新加载；已暂停，则继续播放
            if (NowPlayerStatus == PlayerStatus.Stop)
            {
                if (NowPlayMusicIndex < 0 || NowPlayMusicIndex >= PlayList.Count)
                {
                    NowPlayMusicIndex = 0;
                }
                MusicModel m = PlayList[NowPlayMusicIndex];
                // A SongType of 0 means SongLink is a local file path. Any other value means a URL
                // opened asynchronously.
                if (m.SongType == 0)
                {
                    if (!File.Exists(m.SongLink))
                    {
                        // FileNotFound is not Stop, so any later play() goes through NextSong,
                        // whose Stop resets the status first.
                        this.NowPlayerStatus = PlayerStatus.FileNotFound;
                        this.StatusShowEvent(m, NowPlayerStatus);
                        //等待1S在播放下一首歌曲
                        Thread.Sleep(1000);
                        // Via NextSong, this respects the play mode; in order mode it may stop at
                        // the list end. It goes on only while some track can play, and not in
                        // single-repeat, which would only try this missing file again.
                        if (NowPlayModel != PlayModel.SingleCycle && PlayList.Exists(s => s.SongType != 0 || File.Exists(s.SongLink)))
                            this.NextSong();
                        return false;
                    }
                    bassPlayer.OpenFile(m.SongLink);
                    // The length is read right after opening.
                    m.Length = bassPlayer.ChannelLength.TotalMilliseconds;
                }
                else
                {
                    string songLink = m.SongLink;
                    if (songLink == null || songLink == "")
                    {
                        // The fetched link is stored in the model, so later plays of this track
                        // skip the event.
                        songLink = GetSongLinkEvent(NowPlayMusicIndex);
                        m.SongLink = songLink;
                    }
                    bassPlayer.OpenUrlAsync(songLink);
                    // After an asynchronous open this can still be 0, and timer_Tick reads the
                    // length again while it stays 0.
                    m.Length = bassPlayer.ChannelLength.TotalMilliseconds;
                }
            }
            else if (NowPlayerStatus == PlayerStatus.Pause)
            {
                // This restores the position pushed by Pause before the engine plays again.
                bassPlayer.ChannelPosition = pauseTime.Pop();
            }
            //开始同步播放进度
            this.timer.Start();
            // The timer starts and the status becomes Play before the engine starts.
            this.NowPlayerStatus = PlayerStatus.Play;
            bassPlayer.Play();
            return true;
        }

        /// <summary>
        /// 修改播放进度
        /// </summary>
        /// <param name="value">播放位置 单位为 毫秒</param>
        public void ChangePlayPosition(double value)
        {
            // A seek is ignored while stopped. The value is in milliseconds, so 90000 seeks to
            // 1:30.
            if (NowPlayerStatus != PlayerStatus.Stop)
            {
                TimeSpan seekValue = TimeSpan.FromMilliseconds(value);
                bassPlayer.ChannelPosition = seekValue;
                if (NowPlayerStatus == PlayerStatus.Pause)
                {
                    // Pause() toggles the state, so seeking while paused also resumes playback.
                    Pause();
                }
            }
        }

        /// <summary>
        /// 定时器中断连接事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timer_Tick(object sender, EventArgs e)
        {
            // Only the upper bound is checked here.
            if (NowPlayMusicIndex >= PlayList.Count)
            {
                return;
            }

            if (StatusShowEvent == null)
            {
                return;
            }
            MusicModel m = PlayList[NowPlayMusicIndex];
            // This fills in a length that was not yet known when the track was opened.
            if (m.Length == 0)
                m.Length = bassPlayer.ChannelLength.TotalMilliseconds;
            // The position is stored in milliseconds, the same unit as Length and
            // ChangePlayPosition.
            m.Schedule = bassPlayer.ChannelPosition.TotalMilliseconds;
            StatusShowEvent(m, NowPlayerStatus);
        }

        /// <summary>
        /// 修改播放模式
        /// </summary>
        /// <param name="playModel"></param>
        public void ChangePlayModel(PlayModel playModel)
        {
            // The new mode takes effect at the next LastSong, NextSong or StartPlay, and the
            // current index is kept.
            NowPlayModel = playModel;
        }

        public void Clear()
        {
            // Stop runs while the track is still in the list, so it can report the track. The
            // index is not reset, and later calls check its range.
            Stop();
            PlayList.Clear();
        }

        public int GetNowPlayIndex
        {
            get { return this.NowPlayMusicIndex; }
        }

        public BassEngine getPlayer
        {
            get { return bassPlayer; }
        }

        public PlayerStatus GetPlayerStatus
        {
            get { return NowPlayerStatus; }
        }
    }
}
