using System;
using System.ComponentModel;

namespace WPFMusicDownload
{
    /// <summary>
    /// A song found online or added from disk, as the lists show it and save it.
    /// </summary>
    [Serializable]
    public class SongResult : INotifyPropertyChanged
    {
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        [NonSerialized]
        private Action<int> btnCommand;
        private string tbValue;
        private double pbValue;
        private int length;

        public string SongName { get; set; }
        public string ArtistName { get; set; }
        public string AlbumName { get; set; }
        public string BitRate { get; set; }
        /// <summary>
        /// 0 an online song, 1 a local file.
        /// </summary>
        public int PlayType { get; set; }
        public string FilePath { get; set; }
        public string SongLink { get; set; }
        public string PicUrl { get; set; }
        public string SmallPic { get; set; }
        /// <summary>
        /// The service the song comes from: "qq" or "kg".
        /// </summary>
        public string Type { get; set; }
        public string SongId { get; set; }
        public string SongMid { get; set; }
        public string MediaMid { get; set; }
        /// <summary>
        /// The qualities the song has (standard, high, super, lossless): "" or "0" means not.
        /// </summary>
        public string LqUrl { get; set; }
        public string HqUrl { get; set; }
        public string SqUrl { get; set; }
        public string FlacSize { get; set; }
        /// <summary>
        /// The download task's handle.
        /// </summary>
        public IntPtr Sequence { get; set; }

        public Action<int> BtnCommand
        {
            get { return btnCommand; }
            set { btnCommand = value; }
        }

        /// <summary>
        /// Length in seconds.
        /// </summary>
        public int Length
        {
            get { return length; }
            set
            {
                length = value;
                OnPropertyChanged("Length");
                OnPropertyChanged("LengthFormat");
            }
        }

        public string LengthFormat
        {
            get { return string.Format("{0:00}:{1:00}", length / 60, length % 60); }
        }

        /// <summary>
        /// Download status text.
        /// </summary>
        public string TBValue
        {
            get { return tbValue; }
            set
            {
                tbValue = value;
                OnPropertyChanged("TBValue");
            }
        }

        /// <summary>
        /// Download progress in percent.
        /// </summary>
        public double PBValue
        {
            get { return pbValue; }
            set
            {
                pbValue = value;
                OnPropertyChanged("PBValue");
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }

        public override bool Equals(object obj)
        {
            SongResult other = obj as SongResult;
            return other != null && SongName == other.SongName && ArtistName == other.ArtistName && AlbumName == other.AlbumName;
        }

        public override int GetHashCode()
        {
            return (SongName ?? "").GetHashCode() ^ (ArtistName ?? "").GetHashCode() ^ (AlbumName ?? "").GetHashCode();
        }
    }
}
