// Stand-in for the DoubanFM.Bass audio engine (BASS), which no registry serves. There is no sound
// device: a track plays silently against a clock, and its length is read from the audio itself
// with TagLib#. Events are raised through the SynchronizationContext current at creation (the
// app's UI thread), and directly where there was none.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using WPFSoundVisualizationLib;

namespace DoubanFM.Bass
{
    public class BassEngine : ISpectrumPlayer
    {
        private static BassEngine instance;

        private readonly object gate = new object();
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private readonly Stopwatch clock = new Stopwatch();
        private readonly Timer endTimer;
        private TimeSpan startPosition = TimeSpan.Zero;
        private TimeSpan length = TimeSpan.Zero;
        private int openId;
        private bool opening;
        private bool playWhenOpen;
        private TimeSpan? seekWhenOpen;

        public event EventHandler TrackEnded;

        public event EventHandler OpenSucceeded;

        private BassEngine()
        {
            endTimer = new Timer(CheckEnd);
        }

        public static void ExplicitInitialize()
        {
            try
            {
                if (instance == null)
                    instance = new BassEngine();
            }
            catch (Exception e)
            {
                throw new BassInitializationFailureException("The audio engine could not start.", e);
            }
        }

        public static BassEngine Instance
        {
            get { return instance; }
        }

        public double Volume { get; set; }

        public bool IsPlaying
        {
            get { lock (gate) return clock.IsRunning || (opening && playWhenOpen); }
        }

        public TimeSpan ChannelLength
        {
            get { lock (gate) return length; }
        }

        public TimeSpan ChannelPosition
        {
            get
            {
                lock (gate)
                {
                    if (opening && seekWhenOpen.HasValue)
                        return seekWhenOpen.Value;
                    TimeSpan position = startPosition + clock.Elapsed;
                    return position > length ? length : position;
                }
            }
            set
            {
                lock (gate)
                {
                    if (opening)
                    {
                        seekWhenOpen = value;
                        return;
                    }
                    startPosition = value < TimeSpan.Zero ? TimeSpan.Zero : value > length ? length : value;
                    if (clock.IsRunning)
                        clock.Restart();
                    else
                        clock.Reset();
                    ScheduleEnd();
                }
            }
        }

        public void Play()
        {
            lock (gate)
            {
                if (opening)
                {
                    playWhenOpen = true;
                    return;
                }
                if (length == TimeSpan.Zero)
                    return;
                clock.Start();
                ScheduleEnd();
            }
        }

        public void Pause()
        {
            lock (gate)
            {
                playWhenOpen = false;
                startPosition = ChannelPosition;
                clock.Reset();
                ScheduleEnd();
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                playWhenOpen = false;
                startPosition = TimeSpan.Zero;
                clock.Reset();
                ScheduleEnd();
            }
        }

        public void OpenFile(string path)
        {
            TimeSpan fileLength;
            try
            {
                using (TagLib.File file = TagLib.File.Create(path))
                    fileLength = file.Properties.Duration;
            }
            catch (Exception)
            {
                lock (gate)
                    Reset(TimeSpan.Zero);
                return;
            }
            lock (gate)
                Reset(fileLength);
            Raise(OpenSucceeded);
        }

        public void OpenUrlAsync(string url)
        {
            int id;
            lock (gate)
            {
                Reset(TimeSpan.Zero);
                opening = true;
                id = openId;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                TimeSpan urlLength;
                try
                {
                    urlLength = ReadLength(url);
                }
                catch (Exception)
                {
                    lock (gate)
                        if (id == openId) Reset(TimeSpan.Zero);
                    return;
                }
                lock (gate)
                {
                    if (id != openId) return;
                    opening = false;
                    length = urlLength;
                    if (seekWhenOpen.HasValue)
                        ChannelPosition = seekWhenOpen.Value;
                    seekWhenOpen = null;
                    if (playWhenOpen)
                        clock.Start();
                    playWhenOpen = false;
                    ScheduleEnd();
                }
                Raise(OpenSucceeded);
            });
        }

        /// <summary>
        /// Fetches the address (http:, file: or any scheme WebRequest knows) and reads the length
        /// of the audio that came back, by its content type or else by the address's extension.
        /// </summary>
        private static TimeSpan ReadLength(string url)
        {
            using (WebResponse response = WebRequest.Create(url).GetResponse())
            using (MemoryStream data = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(data);
                data.Position = 0;
                string name = Path.GetFileName(new Uri(url).AbsolutePath);
                string mime = response.ContentType != null && response.ContentType.StartsWith("audio/")
                    ? response.ContentType
                    : "taglib/" + Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
                using (TagLib.File file = TagLib.File.Create(new StreamAbstraction(name, data), mime, TagLib.ReadStyle.Average))
                    return file.Properties.Duration;
            }
        }

        /// <summary>
        /// Lets TagLib# read audio that is held in memory.
        /// </summary>
        private class StreamAbstraction : TagLib.File.IFileAbstraction
        {
            public StreamAbstraction(string name, Stream stream)
            {
                Name = name;
                ReadStream = stream;
            }

            public string Name { get; private set; }

            public Stream ReadStream { get; private set; }

            public Stream WriteStream
            {
                get { return ReadStream; }
            }

            public void CloseStream(Stream stream)
            {
            }
        }

        private void Reset(TimeSpan newLength)
        {
            openId++;
            opening = false;
            playWhenOpen = false;
            seekWhenOpen = null;
            clock.Reset();
            startPosition = TimeSpan.Zero;
            length = newLength;
            ScheduleEnd();
        }

        /// <summary>
        /// Sets the timer to fire when the playing track reaches its end; a stopped clock disarms it.
        /// </summary>
        private void ScheduleEnd()
        {
            if (clock.IsRunning)
                endTimer.Change(length - ChannelPosition, Timeout.InfiniteTimeSpan);
            else
                endTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void CheckEnd(object state)
        {
            lock (gate)
            {
                if (!clock.IsRunning)
                    return;
                if (ChannelPosition < length)
                {
                    ScheduleEnd();
                    return;
                }
                clock.Reset();
                startPosition = length;
            }
            Raise(TrackEnded);
        }

        private void Raise(EventHandler handler)
        {
            if (handler == null)
                return;
            if (context != null)
                context.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }
    }
}
