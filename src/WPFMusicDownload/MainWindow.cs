/*
 * Runs the main window of a music player and downloader. It searches songs or song lists through
 * TxMusic or KgMusic on worker threads, and keeps a play list, a recently played list and a
 * download list in observable collections bound to data grids. The play list and the shared Player
 * instance's own list are kept in step by index: every add or remove on MusicPlayList is matched
 * by player.Add or player.Remove, because Play_Event and GetSongLink look songs up by the player's
 * index. Downloads are queued in DownloadList and run one at a time by a background loop
 * (DownloadRuning), while a one-second timer (timer_Tick) polls the current task and advances
 * downloadIndex. Lists and settings are loaded in Window_Loaded and written back in
 * Window_Closing; worker threads reach controls through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using MusicPlayer.MusicPlayer;
using System.IO;
using System.Net;
using System.Threading;
using WPFSoundVisualizationLib;
using System.Collections.ObjectModel;
using System.Runtime.Serialization.Formatters.Binary;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Reflection;
using System.Timers;
using TagLib;
using LrcView;
using System.Windows.Media.Effects;

namespace WPFMusicDownload
{
    public partial class MainWindow : DMSkinWindow
    {
        /// <summary>
        /// Songs in the play list, in the same order as the player's internal list, so index i
        /// names the same song in both. PlayType 0 marks an online entry played from SongLink and 1
        /// a local file played from FilePath.
        /// </summary>
        private ObservableCollection<SongResult> MusicPlayList = new ObservableCollection<SongResult>();
        /// <summary>
        /// Songs that have reached LoadDone in Play_Event, oldest first and capped at 100 entries;
        /// saved as LocalMusic.lst.
        /// </summary>
        private ObservableCollection<SongResult> RecentlyMusicList = new ObservableCollection<SongResult>();
        /// <summary>
        /// Download queue: entries before downloadIndex are finished or failed, and the entry at
        /// downloadIndex is the one being polled or about to start.
        /// </summary>
        private ObservableCollection<SongResult> DownloadList = new ObservableCollection<SongResult>();
        /// <summary>
        /// Results of the last song search or opened song list; rows here share one index space
        /// with DownloadList in downloadFile.
        /// </summary>
        private ObservableCollection<SongResult> SearchList = new ObservableCollection<SongResult>();
        /// <summary>
        /// Song lists found by SearchSongList; the list box's selected index is passed to
        /// loadAlbumList.
        /// </summary>
        private ObservableCollection<AlbumResult> SearchAlbumList = new ObservableCollection<AlbumResult>();
        
        private DataGrid searchDataGrid;
        private DataGrid musicPlaydataGrid;
        private DataGrid RecentlyMusicDatagrid;
        private DataGrid downloadDatagrid;
        /// <summary>
        /// Status buffer filled by XL_QueryTaskInfoEx; DownloadRuning and timer_Tick both write
        /// into this one instance.
        /// </summary>
        private XL.DownTaskInfo XLInfo = new XL.DownTaskInfo();
        /// <summary>
        /// Only saved to and restored from Application.config within this file.
        /// </summary>
        private bool breakOrMinWindow = false;
        /// <summary>
        /// Index into playmodeListsPath and the value cast to PlayModel; playType_Click keeps it in
        /// the range 0 to 3.
        /// </summary>
        private int playmodeIndex = 0;
        /// <summary>
        /// Icon order is the play-mode order: playType_Click passes the same index to
        /// ChangePlayModel, so reordering these needs the player's PlayModel numbering to agree.
        /// </summary>
        private String[] playmodeListsPath = {
            @"pack://application:,,,/WPFMusicDownload;component/Images/button/random_normal.png",//随机播放
            @"pack://application:,,,/WPFMusicDownload;component/Images/button/song_circulation_normal.png",//单曲循环
            @"pack://application:,,,/WPFMusicDownload;component/Images/button/list_circulation_normal.png",//列表循环
            @"pack://application:,,,/WPFMusicDownload;component/Images/button/sequence_normal.png",//顺序播放
        };
           

        /// <summary>
        /// The player instance returned by Player.GetInstance in the constructor.
        /// </summary>
        private MusicPlayer.MusicPlayer.Player player;
        public MainWindow()
        {
            // Controls must exist before the page grids below are read from the named pages.
            InitializeComponent();
            // Caps concurrent connections per host for requests made through ServicePointManager,
            // such as the HttpWebRequest in SaveImageFromWeb.
            System.Net.ServicePointManager.DefaultConnectionLimit = 5;
            searchDataGrid = searchListPage.searchDataGrid;
            musicPlaydataGrid = playListPage.dataGrid;
            RecentlyMusicDatagrid = RecentlyPlayListPage.dataGrid;
            // Grids are bound here to the initially empty collections; LoadApplicationSettings
            // later replaces the collections and rebinds.
            RecentlyMusicDatagrid.ItemsSource = RecentlyMusicList;
            downloadDatagrid=downloadListPage.dataGrid;
            searchDataGrid.ItemsSource = SearchList;
            musicPlaydataGrid.ItemsSource = MusicPlayList;
            downloadDatagrid.ItemsSource = DownloadList;
            searchSongListPage.listBox1.ItemsSource = SearchAlbumList;
            searchDataGrid.MouseDoubleClick += searchDataGrid_MouseDoubleClick;
            musicPlaydataGrid.MouseDoubleClick += PlayList_MouseDoubleClick;
            // Double-clicking a download row goes through the same handler as its context menu's
            // play item.
            downloadDatagrid.MouseDoubleClick += Down_ContextMenu_Play_Click;
            searchSongListPage.listBox1.SelectionChanged += listBox1_SelectionChanged;

            searchListPage.Search_PlayAll_Btn.Click += Search_PlayAll_Btn_Click;
            searchListPage.Search_DownloadAll_Btn.Click += Search_DownloadAll_Btn_Click;

            playListPage.PlayAllBtn.Click += PlayAllBtn_Click;
            playListPage.AddPlayListBtn.Click += AddPlayListBtn_Click;
            playListPage.AddMusicBtn.Click += AddMusicBtn_Click;

            // All context menu items share Public_MenuItem_Click, which tells them apart by the
            // menu item's Name.
            RecentlyPlayListPage.local_ContextMenu_Play.Click += Public_MenuItem_Click;
            RecentlyPlayListPage.local_ContextMenu_Del.Click += Public_MenuItem_Click;
            RecentlyPlayListPage.local_clear_list.Click += Public_MenuItem_Click;
            RecentlyPlayListPage.PlayAllBtn.Click += Local_PlayAllBtn_Click;

            playListPage.play_ContextMenu_Play.Click += Public_MenuItem_Click;
            playListPage.play_ContextMenu_Del.Click += Public_MenuItem_Click;
            playListPage.play_clear_list.Click += Public_MenuItem_Click;

            downloadListPage.Down_ContextMenu_Del.Click += Public_MenuItem_Click;
            downloadListPage.Down_ContextMenu_Play.Click += Public_MenuItem_Click;

            // InitPlayer runs before the events are hooked, and both handlers index MusicPlayList
            // with the player's index.
            player = MusicPlayer.MusicPlayer.Player.GetInstance();
            player.InitPlayer();
            player.StatusShowEvent += Play_Event;
            player.GetSongLinkEvent += GetSongLink;

            
            // Creates the polling timer in a stopped state; it is started only once a download
            // task starts.
            InitDownload();
        }

        /// <summary>
        /// Lists the modes in the same order as the icons in playmodeListsPath.
        /// </summary>
        private enum PlayMode
        { RandomPlay, SingleCycle, LoopPlay, OrderPlay }

        private enum PlayerState
        { Stop,Play,Pause }

        /// <summary>
        /// Restored from Application.config in LoadApplicationSettings and used as the index to
        /// resume.
        /// </summary>
        private int nowplayingIndex = -1;
        private PlayerState playerState = PlayerState.Stop;
        private Stack<TimeSpan> pauseTime = new Stack<TimeSpan>(1);
        private String nowPlayingSongName = string.Empty;
        private List<int> randomIndexList = new List<int>();
        /// <summary>
        /// The running search thread; Search refuses to start another while this one is alive.
        /// </summary>
        private Thread thread = null;
        /// <summary>
        /// Copies each public property value from right to left by reflection, using left's runtime
        /// type for both the lookup and the read. With id given, the property of that name is left
        /// alone and setter failures propagate; without id, a property whose get or set throws is
        /// skipped silently.
        /// </summary>
        public void Assignment<T>(T left, T right,string id=null)
        {
            Type t = left.GetType();
            List<PropertyInfo> RInfo = t.GetProperties().ToList();
            for (int i = 0; i < RInfo.Count; i++)
            {
                var s = t.GetProperty(RInfo[i].Name);
                if (id != null)
                {
                    // No try here, so a read-only property other than id makes the whole copy
                    // throw partway through.
                    if (RInfo[i].Name != id) s.SetValue(left, RInfo[i].GetValue(right, null), null);
                }
                else
                {
                    try
                    {
                        s.SetValue(left, RInfo[i].GetValue(right, null), null);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Writes the three lists to .lst files in the working directory, then the play mode,
        /// quality choices, source, download path, lyric option and, when something is loaded, the
        /// resume point into Application.config.
        /// </summary>
        private void SaveApplicationSettings()
        {
            SaveSongListPath(MusicPlayList, "MusicPlay.lst");
            SaveSongListPath(DownloadList, "Download.lst");
            SaveSongListPath(RecentlyMusicList, "LocalMusic.lst");
            Editor editor = new Editor();

            
            editor.PutInt32("playmodeIndex", playmodeIndex);
            editor.PutInt32("playBitIndex", managePage.playBit.SelectedIndex);
            editor.PutInt32("downloadBitIndex", managePage.downloadBit.SelectedIndex);
            editor.PutBoolean("qqIsChecked", managePage.isQQMusic.IsChecked == true);
            editor.PutString("downloadPath",managePage.downloadPath.Text);
            editor.PutBoolean("saveLrc",managePage.CheckBoxSaveLrc.IsChecked == true);

            editor.PutBoolean("breakOrMinWindow", breakOrMinWindow);
           
            // The resume point is stored only while playing or paused; LoadApplicationSettings
            // treats a missing nowplayingIndex (its -2 default) as nothing to resume.
            if(player.GetPlayerStatus==PlayerStatus.Pause||player.GetPlayerStatus==PlayerStatus.Play)
            {
                editor.PutInt32("nowplayingIndex", player.GetNowPlayIndex);
                // musicSlider.Value is the position in the player's units, since the slider's
                // Maximum is set from music.Length.
                editor.PutDouble("pausePosition", musicSlider.Value);
            }
            // If saving fails, the config file is deleted and the save is tried once more; a
            // second failure is swallowed so closing continues.
            try
            {
                SharedPreferences preferences = new SharedPreferences("Application.config", false);
                preferences.Save(editor);
            }catch(Exception e)
            {
                try
                {
                    File.Delete("Application.config");
                    SharedPreferences preferences = new SharedPreferences("Application.config", false);
                    preferences.Save(editor);
                }
                catch(Exception ex) {}
            }
        }

        /// <summary>
        /// Binary-serializes the whole collection into fileName. The dialog is never shown; only
        /// its FileName property is read, so the stream opens the bare name relative to the working
        /// directory.
        /// </summary>
        private void SaveSongListPath(ObservableCollection<SongResult> list,String fileName)
        {
            if (File.Exists(@".\" + fileName))
            {
                File.Delete(@".\" + fileName);
            }
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.FileName = fileName;
            saveFileDialog.RestoreDirectory = true;
            saveFileDialog.FilterIndex = 1;
            // FileMode.Create truncates any existing file, so the delete above only matters for a
            // file that cannot be overwritten.
            FileStream fs = new FileStream(saveFileDialog.FileName, FileMode.Create);
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(fs, list);
            fs.Close();
        }

        /// <summary>
        /// Returns an empty collection when the file is missing or zero bytes long. Deserialization
        /// errors are not caught here; they reach LoadApplicationSettings' catch, which deletes
        /// Application.config.
        /// </summary>
        public ObservableCollection<SongResult> LoadMusicList(String fileName)
        {
            if (!File.Exists(@".\" + fileName)) return new ObservableCollection<SongResult>();
            System.Windows.Forms.OpenFileDialog oFile = new System.Windows.Forms.OpenFileDialog();
            oFile.FileName = fileName;
            oFile.RestoreDirectory = true;
            oFile.FilterIndex = 1;
            FileStream fs = new FileStream(oFile.FileName, FileMode.Open);
            if (fs.Length < 1)
            {
                fs.Close();
                return new ObservableCollection<SongResult>();
            }
            BinaryFormatter bf = new BinaryFormatter();
            try
            {
                return (ObservableCollection<SongResult>)bf.Deserialize(fs);
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Runs only when Application.config exists. It reloads the lists, rebuilds the player's
        /// list from the play list, restores the settings controls and, if a position was saved,
        /// reopens that song paused at that position. Any exception logs and deletes the config so
        /// the next start begins from defaults.
        /// </summary>
        private void LoadApplicationSettings()
        {
            if (!File.Exists("Application.config")) return;
            try
            {
                SharedPreferences preferences = new SharedPreferences("Application.config", true);

                // Assigning a new collection replaces the one bound in the constructor, so
                // ItemsSource is set again or the grid would keep showing the old empty list.
                MusicPlayList = LoadMusicList("MusicPlay.lst");
                musicPlaydataGrid.ItemsSource = MusicPlayList;
                MusicPlayer.MusicPlayer.MusicModel model;
                // Rebuilds the player's list in play-list order so their indexes line up; the
                // mapping from PlayType matches ToMusicModel.
                foreach (SongResult item in MusicPlayList)
                {
                    model = new MusicModel();
                    if(item.PlayType==0)
                    {
                        model.SongLink = item.SongLink;
                        model.SongType = 1;
                    }else
                    {
                        model.SongLink = item.FilePath;
                        model.SongType = 0;
                    }
                    player.Add(model);
                }

                DownloadList = LoadMusicList("Download.lst");
                downloadDatagrid.ItemsSource = DownloadList;
                RecentlyMusicList = LoadMusicList("LocalMusic.lst");
                RecentlyMusicDatagrid.ItemsSource = RecentlyMusicList;
                RecentlyMusicDatagrid.Items.Refresh();
                musicPlaydataGrid.Items.Refresh();
                downloadDatagrid.Items.Refresh();
                // Decremented because playType_Click increments before use: a saved 2 becomes 1
                // here and 2 again there, which also applies the icon and player mode.
                playmodeIndex = preferences.GetInt32("playmodeIndex",-1);
                playmodeIndex--;
                playType_Click(null, null);
          
                breakOrMinWindow = preferences.GetBoolean("breakOrMinWindow", false);
                

                managePage.playBit.SelectedIndex=preferences.GetInt32("playBitIndex",managePage.playBit.SelectedIndex);
                managePage.downloadBit.SelectedIndex=preferences.GetInt32("downloadBitIndex", managePage.downloadBit.SelectedIndex);
                // The radio pair is set from the saved flag; with no saved value the current state
                // of isQQMusic is kept.
                bool qqIsCheck = preferences.GetBoolean("qqIsChecked", managePage.isQQMusic.IsChecked == true);
                if (qqIsCheck) managePage.isQQMusic.IsChecked = true;
                else managePage.isKgMusic.IsChecked = true;
                // Only ever checks the box: a saved false leaves the control as it was.
                if(preferences.GetBoolean("saveLrc",true)) managePage.CheckBoxSaveLrc.IsChecked = true;
                managePage.downloadPath.Text=preferences.GetString("downloadPath",managePage.downloadPath.Text);
   
                if(musicPlaydataGrid.Items.Count!=0)
                {
                    // -2 is a sentinel default that no saved index uses, so this asks whether
                    // nowplayingIndex was stored at all.
                    if(preferences.GetInt32("nowplayingIndex", -2)!=-2)
                    {
                        nowplayingIndex = preferences.GetInt32("nowplayingIndex", -1);
                        musicPlaydataGrid.SelectedIndex = nowplayingIndex;
                        // StartPlay, then the seek, then Pause restores the song at its saved
                        // position without letting it run on.
                        player.StartPlay(nowplayingIndex);
                        player.ChangePlayPosition(preferences.GetDouble("pausePosition", 0));
                        player.Pause();
                    }
                }



            }
            catch (Exception e)
            {
                Console.WriteLine("捕获到的异常：" + e);
                try
                {
                    File.Delete("Application.config");
                }catch(Exception ex) { }
            }

        }

        /// <summary>
        /// Lets the user pick a folder and adds every .mp3 and .flac below it, recursively, through
        /// AddSong without showing the file dialog.
        /// </summary>
        private void AddSongDirectory()
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = "选择歌曲文件夹...";
            fbd.ShowNewFolderButton = true;  //可以有新建文件夹
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Called on the UI thread, so Invoke runs the enumeration synchronously before
                // AddSong returns.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    string[] fileNames = null;
                    fileNames = Directory.EnumerateFiles(fbd.SelectedPath, "*.mp3", SearchOption.AllDirectories).ToArray();//获得mp3文件
                    // MergerArray puts its first argument first, so the .flac files come before
                    // the .mp3 files in the added order.
                    fileNames = MergerArray(Directory.EnumerateFiles(fbd.SelectedPath, "*.flac", SearchOption.AllDirectories).ToArray(),fileNames);
                    AddSong(false,fileNames);
                }));
            }
        }

        /// <summary>
        /// Returns a new array holding First then Second; for First of length 2 and Second of
        /// length 3, Second starts at index 2 of a 5-element result.
        /// </summary>
        public string[] MergerArray(string[] First, string[] Second)
        {
            string[] Reslut = new string[First.Length + Second.Length];
            First.CopyTo(Reslut, 0);
            Second.CopyTo(Reslut, First.Length);
            return Reslut;
        }

        /// <summary>
        /// Adds local files to the play list and the player, from a multi-select dialog or from
        /// fileNames when openFileDialog is false. A cancelled dialog leaves fileNames null and
        /// nothing is added.
        /// </summary>
        private void AddSong(bool openFileDialog=true,string[] fileNames=null)
        {
            if (openFileDialog)
            {
                OpenFileDialog openFileDialog1 = new OpenFileDialog();
                openFileDialog1.Filter = "支持的音频文件|*.mp3;*.flac;*.mp1;*.mp2;*.mpa;*.mp3pro;*.wav;*.cda;*.cue;*.m4a;*.mp4;*.aac;*.aa;*.ac3;*.wma;*.wmv|所有文件|*.*";
                openFileDialog1.Multiselect = true;
                openFileDialog1.FileName = "";
                openFileDialog1.Title = "选择音频文件...";
                if (openFileDialog1.ShowDialog() == true)
                {
                    fileNames = openFileDialog1.FileNames;
                }
            }
            
            if(fileNames!=null)
            {
                foreach (string fileName in fileNames)
                {
                    bool isSame = false;
                    SongResult s1 = new SongResult();
                    s1.SongName = AnalyzePath(fileName);
                    // Contains uses SongResult's equality with s1, which so far has only the
                    // file-derived name set; a match skips the file.
                    if (MusicPlayList.Contains(s1))
                    {
                        isSame = true;
                    }
                    if(!isSame)
                    {
                        // Takes the text after the last dot as the type; for "C:\music\song.flac"
                        // BitRate becomes "flac".
                        string Type = fileName.Substring(fileName.LastIndexOf(".") + 1, fileName.Length - fileName.LastIndexOf(".") - 1);
                        s1.BitRate = Type;
                        SongResult song = FlacToSongResult(fileName);
                        if(song!=null)
                        {
                            // Tag values override the file-derived name only when the tag title is
                            // non-empty; artist and album are taken from the tags as they are.
                            if((song.SongName!=null)&&(song.SongName!="")) s1.SongName = song.SongName;
                            s1.ArtistName = song.ArtistName;
                            s1.AlbumName = song.AlbumName;
                        }
                        s1.PlayType = 1;
                        s1.FilePath =fileName;
                        MusicPlayList.Add(s1);
                        // The player gets the file path with SongType 0, the local-file
                        // counterpart of PlayType 1.
                        MusicPlayer.MusicPlayer.MusicModel model=new MusicPlayer.MusicPlayer.MusicModel();
                        model.SongLink = s1.FilePath;
                        model.SongType = 0;
                        player.Add(model);
                    }
                    s1 = null;
                }
                musicPlaydataGrid.Items.Refresh();
            }
        }

        
        
        /// <summary>
        /// Item shown in timgViewer: File is the full image path used for the background and Name
        /// the file name alone.
        /// </summary>
        internal class SkinFile
        {
            public string File { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Returns the first embedded picture from the file's tags, or the packaged default cover
        /// when there is none or the file cannot be read.
        /// </summary>
        private ImageSource GetSongAlbumImage(string p)
        {
            BitmapImage image = new BitmapImage();
            try
            {
                TagLib.File file = TagLib.File.Create(p);
                if (file.Tag.Pictures.Length > 0)
                {
                    byte[] bin = file.Tag.Pictures[0].Data.Data;

                    image.BeginInit();
                    image.StreamSource = new System.IO.MemoryStream(bin);
                    image.EndInit();
                }
                else
                {
                    image.BeginInit();
                    image.UriSource = new Uri(@"pack://application:,,,/WPFMusicDownload;component/Images/AlbumCover/背景.png");
                    image.EndInit();
                }
            }
            catch (Exception e)
            {
                image.BeginInit();
                image.UriSource = new Uri(@"pack://application:,,,/WPFMusicDownload;component/Images/AlbumCover/背景.png");
                image.EndInit();
            }
            return image;
        }

        /// <summary>
        /// Reads title, album and artist from any file TagLib can open, not only FLAC. The artist
        /// is the first album artist, or all performers joined when that is empty. Returns null if
        /// reading fails.
        /// </summary>
        private SongResult FlacToSongResult(string path)
        {
            try
            {
                TagLib.File file = TagLib.File.Create(path);
                String ArtistName = file.Tag.FirstAlbumArtist;
                if ((ArtistName == null) || (ArtistName == "")) ArtistName = file.Tag.JoinedArtists;
                SongResult songResult = new SongResult { SongName = file.Tag.Title, AlbumName = file.Tag.Album, ArtistName = ArtistName };
                return songResult;
            }catch
            {
                return null;
            }
        }


        /// <summary>
        /// Whole seconds as "mm:ss" with hours dropped: 125.7 gives "02:05", and 3725 (1 h 2 min 5
        /// s) also gives "02:05".
        /// </summary>
        public String LengthFormat(double length)
        {
            TimeSpan t = new TimeSpan(0, 0, (int)length);
            return t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
        }

        /// <summary>
        /// Last backslash-separated part without its extension: "C:\m\a.b.mp3" gives "a.b". A name
        /// with no dot makes Substring throw because LastIndexOf returns -1.
        /// </summary>
        private string AnalyzePath(string path)
        {
            string[] Items = path.Split('\\');
            string name = Items[Items.Length - 1];
            return name.Substring(0, name.LastIndexOf("."));
        }

        /// <summary>
        /// Writes str as GB2312 bytes, replacing any existing file; the local-lyric reader in
        /// Play_Event decodes with the same encoding.
        /// </summary>
        private void saveLrcFile(string str,string fileName)
        {
            FileStream fsstream = new FileStream(fileName, FileMode.Create);
            byte[] buffer = Encoding.GetEncoding("GB2312").GetBytes(str);
            fsstream.Write(buffer, 0, buffer.Length);
            fsstream.Flush();
            fsstream.Close();
        }

        /// <summary>
        /// Replaces each character not allowed in file names with '_', so "AC/DC" becomes "AC_DC";
        /// null or empty input is returned unchanged.
        /// </summary>
        private static string ToFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Divides by 1024 until below 1024 or at GB: 1536 gives "1.5 KB" and 5,000,000 gives "4.77
        /// MB"; larger values stay in GB.
        /// </summary>
        private String GetFileSize(float Len)
        {
            float fa = Len;
            string[] Sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            while (fa >= 1024 && order + 1 < Sizes.Length)
            {
                order++;
                fa /= 1024;
            }
            return String.Format("{0:0.##} {1}", fa, Sizes[order]);
        }


        /// <summary>
        /// Downloads an image into path + fileName + extension and returns the saved name with its
        /// extension, or "" when the response is not an image or anything throws. path is joined by
        /// concatenation, so it must end with a separator.
        /// </summary>
        public String SaveImageFromWeb(String imgUrl, String path, String fileName)
        {
            try
            {
                String FileName = imgUrl.Substring(imgUrl.LastIndexOf("/") + 1);
                String type = ".jpg";
                String[] types = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
                // The extension comes from the last dot in the URL; a URL without a dot makes
                // Substring throw and the method returns "".
                String fileType = imgUrl.Substring(imgUrl.LastIndexOf("."));
                // An extension matching none of the listed types is replaced with ".jpg" when the
                // loop reaches ".bmp": "a.webp" is saved as ".jpg".
                foreach (String item in types)
                {
                    if (fileType.ToLower().Equals(item))
                    {
                        break;
                    }
                    if (item.Equals(".bmp"))
                        fileType = type;
                }
                    HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(imgUrl);
                    req.UserAgent = "Mozilla/6.0 (MSIE 6.0; Windows NT 5.1; Natas.Robot)";
                    // Three-second timeout, in milliseconds.
                    req.Timeout = 3000;
                using (WebResponse wr = req.GetResponse())
                {
                    Stream stream = wr.GetResponseStream();
                    if (wr.ContentType.ToLower().StartsWith("image/"))
                    {
                        byte[] buffer = new byte[1024];
                        int length = (int)wr.ContentLength;
                        int offset = 0;
                        // An empty fileName falls back to the URL's last path segment, which keeps
                        // that segment's own extension.
                        if (fileName == "") fileName = FileName;
                        fileName = ToFileName(fileName);
                        using (FileStream file = new FileStream(path + fileName + fileType, FileMode.Create))
                        {
                            // A length of -1 is unknown: read to the end of the stream.
                            while (length < 0 || offset < length)
                            {
                                int read = stream.Read(buffer, 0, 1024);
                                if (read == 0) break;
                                file.Write(buffer, 0, read);
                                offset += read;
                            }
                        }
                        stream.Close();
                        return fileName + fileType;
                    }
                    return "";
                }
            }
            catch
            {
                return "";
            }

        }

        /// <summary>
        /// Number of started tasks not yet reported finished by timer_Tick; DownloadRuning waits
        /// while it is 1 or more, so tasks run one at a time.
        /// </summary>
        private int DownloadThreadNum = 0;
        /// <summary>
        /// Created once by the first downloadFile call and never reset in this file.
        /// </summary>
        private Thread DownloadThread=null;
        /// <summary>
        /// Index of the current entry in DownloadList; advanced by DownloadRuning on skips and
        /// start failures and by timer_Tick on completion or error.
        /// </summary>
        private int downloadIndex=0;
        /// <summary>
        /// Loop flag for DownloadRuning; nothing here sets it false, and Window_Closing kills the
        /// process instead.
        /// </summary>
        private bool downloadRuning = true;
        private System.Timers.Timer timer;

        private void InitDownload()
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
            timer = new System.Timers.Timer(1000);
            //到达时间的时候执行事件；   
            timer.AutoReset = true;
            //设置是执行一次（false）还是一直执行(true)；
            timer.Enabled = true;
            //是否执行System.Timers.Timer.Elapsed事件；   
            timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Tick);
            // Left stopped until DownloadRuning starts a task, so timer_Tick never runs with
            // nothing to poll.
            timer.Stop();
        }
     
        /// <summary>
        /// Polls the task of DownloadList[downloadIndex] each second. Error and complete stop the
        /// timer, move to the next entry and drop the active count to release DownloadRuning; a
        /// task still downloading only updates its progress and size text.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            SongResult song = DownloadList[downloadIndex];
            XL.XL_QueryTaskInfoEx(song.Sequence, XLInfo);
            if (XLInfo.stat == XL.DOWN_TASK_STATUS.TSC_ERROR)
            {
                song.TBValue = "下载失败";
                timer.Stop();
                downloadIndex++;
                Interlocked.Decrement(ref DownloadThreadNum);
            }else if (XLInfo.stat == XL.DOWN_TASK_STATUS.TSC_DOWNLOAD)
            {
                // The percentage is scaled by 100 into PBValue, which DownloadRuning compares with
                // 99 and Down_ContextMenu_Play_Click with 100.
                song.PBValue = XLInfo.fPercent * 100;
                song.TBValue = GetFileSize(XLInfo.nTotalDownload) + "/" + GetFileSize(XLInfo.nTotalSize);
            }else if (XLInfo.stat == XL.DOWN_TASK_STATUS.TSC_COMPLETE)
            {
                song.PBValue = XLInfo.fPercent * 100;
                song.TBValue = "下载完成";
                timer.Stop();
                downloadIndex++;
                Interlocked.Decrement(ref DownloadThreadNum);
            }
        }

        

        /// <summary>
        /// Starts a search on a new thread, passing the key and the source choice (true for
        /// TxMusic, false for KgMusic) in an object array. Empty text and a search already running
        /// are refused with a message.
        /// </summary>
        public void Search()
        {
            string key = SearchBox.Text;
            if(SearchBox.Text=="")
            {
                UMessageBox.Show("搜索内容不能为空!", "提示");
                return;
            }
            if (thread != null&&thread.IsAlive)
            {
                UMessageBox.Show("请等待当前搜索完毕！", "提示");
                return;
            }
            // Both result lists are cleared before the thread starts, so results from this search
            // are never appended to earlier ones.
            SearchList.Clear();
            SearchAlbumList.Clear();
            object[] arr = new object[2];
            arr[0] = key;
            // The source flag is read here on the UI thread, because the worker thread cannot
            // touch the radio button.
            arr[1] = managePage.isQQMusic.IsChecked == true;
            if (searchSong.IsChecked == true)
            {
                searchTabItem.IsSelected = true;
                thread = new Thread(new ParameterizedThreadStart(MusicResolve));
            }               
            else
            {
                searchSongListTabItem.IsSelected = true;
                thread = new Thread(new ParameterizedThreadStart(SearchSongList));
            }
                
            thread.Start(arr);
        }

        /// <summary>
        /// Worker-thread body for a song-list search: page 1 with up to 30 results. A null result
        /// shows a message; otherwise each result is added to SearchAlbumList through the
        /// dispatcher.
        /// </summary>
        public void SearchSongList(object obj)
        {
            Console.WriteLine("====开始搜索歌单====");
            object[] arr = (object[])obj;
            String key = (String)arr[0];
            Boolean isQq = (Boolean)arr[1];
            IMusic iMusic = null;
            if (isQq) iMusic = new TxMusic();
            else iMusic = new KgMusic();
            List<AlbumResult> albumResults = iMusic.AlbumSearch(key, 1, 30);
            if (albumResults == null)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    UMessageBox.Show("未搜索到歌单，请检查关键字后重新搜索！", "提示");
                }));
                return;

            }
            foreach (AlbumResult album in albumResults)
            {
                // Collection changes are marshalled with BeginInvoke because the collection is
                // bound to a control owned by the UI thread.
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    SearchAlbumList.Add(album);
                }));

            }
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                searchDataGrid.Items.Refresh();
            }));
        }
        /// <summary>
        /// Worker-thread body for a song search: page 1 with up to 999 results, added to SearchList
        /// through the dispatcher.
        /// </summary>
        public void MusicResolve(object obj)//搜索歌曲
        {
            Console.WriteLine("====开始搜索歌曲====");
            object[] arr = (object[])obj;
            String key = (String)arr[0];
            Boolean isQq = (Boolean)arr[1];
            IMusic iMusic = null;
            if (isQq) iMusic = new TxMusic();
            else iMusic = new KgMusic();

            List<SongResult> songResults = iMusic.SongSearch(key, 1, 999);
            if (songResults == null)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    UMessageBox.Show("未搜索到歌曲，请检查关键字后重新搜索！", "提示");
                }));    
                return;
            }              
            foreach (SongResult song in songResults)
            {
                // Each row's download button calls downloadFile with the row index, which
                // downloadFile reads as a SearchList index.
                song.BtnCommand = new Action<int>(downloadFile);
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    SearchList.Add(song);
                }));
            }
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                searchDataGrid.Items.Refresh();
            }));
        }

        /// <summary>
        /// Queues a song for download and starts the download loop thread on first use. May be
        /// called from a worker thread, so the list change and tab switch go through the
        /// dispatcher.
        /// </summary>
        public void downloadFile(int index)
        {
            SongResult song = null;
            // Indexes from SearchList.Count on name the download list's entries.
            if (index < SearchList.Count)
                song = SearchList[index];
            else
                song = DownloadList[index - SearchList.Count];

            // A song already in the queue is not added again; it is picked up where it stands when
            // downloadIndex reaches it.
            if (!DownloadList.Contains(song))
            {
                song.TBValue = "准备中";
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (myTabControl.SelectedIndex != 3)
                        myTabControl.SelectedIndex = 3;
                    DownloadList.Add(song);
                }));
            }
            if (DownloadThread==null)
            {
                DownloadThread = new Thread(DownloadRuning);
                DownloadThread.Start();
            }
        }

        /// <summary>
        /// Background loop that starts each queued download in turn. Quality, save path and lyric
        /// option are read once through the dispatcher, so later changes in the settings page do
        /// not reach a running loop.
        /// </summary>
        private void DownloadRuning()
        {
            int bit = 3;
            bool isSaveLrc = false;
            String savePath = "";
            SongResult song=null;
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                isSaveLrc = managePage.CheckBoxSaveLrc.IsChecked == true;
                bit = managePage.downloadBit.SelectedIndex;
                savePath = managePage.downloadPath.Text;
            }));
            
            while (downloadRuning)
            {
                // Both checks spin until the current task is reported done and an entry waits at
                // downloadIndex.
                if (DownloadThreadNum >= 1) continue;
                if (downloadIndex >= DownloadList.Count) continue;
                song = DownloadList[downloadIndex];
                // Entries at 99 percent or more count as already downloaded and are skipped.
                if (song.PBValue >= 99)
                {
                    song.TBValue = "下载完成";
                    downloadIndex++;
                    continue;
                }
                if(isSaveLrc)
                {
                    String lrcFileName = savePath + ToFileName(song.ArtistName) + " - " + ToFileName(song.SongName) + ".lrc";
                    // Lyrics are fetched and saved on their own thread so the audio download is
                    // not held up by it.
                    Thread thread = new Thread(() => {
                        String Lrc = getLrc(song);
                        saveLrcFile(Lrc, lrcFileName);
                    });
                    thread.Start();
                }
                
                // getUrl fills song.SongLink for the chosen quality and returns the extension,
                // "flac" or "mp3", used for the saved file name.
                String Type = getUrl(song, bit);
                // Files are named "Artist - Title.ext" with invalid characters replaced; savePath
                // is concatenated as-is, so it must end with a separator.
                String filename = ToFileName(song.ArtistName) + " - " + ToFileName(song.SongName) + "." + Type;
                song.FilePath = savePath + filename;
                song.TBValue = "等待中...";
                Boolean b = XL.XL_Init();
                bool success;
                if (b)
                {
                    XL.DownTaskParam param = new XL.DownTaskParam
                    {
                        IsResume = 0, //# 非续传
                        szTaskUrl = song.SongLink,
                        szFilename = filename,
                        szSavePath = savePath
                    };
                    // The returned value is kept in Sequence, the handle timer_Tick passes to
                    // XL_QueryTaskInfoEx.
                    song.Sequence = XL.XL_CreateTask(param);
                    success = XL.XL_StartTask(song.Sequence);
                    if (success)
                    {
                        // The timer polls this task from now on; the immediate query fills the
                        // first progress text without waiting a second.
                        timer.Start();
                        XL.XL_QueryTaskInfoEx(song.Sequence, XLInfo);
                        song.PBValue = XLInfo.fPercent * 100;
                        song.TBValue = GetFileSize(XLInfo.nTotalDownload) + "/" + GetFileSize(XLInfo.nTotalSize);
                    }
                    else
                    {
                        // A task that does not start is passed over as failed, as timer_Tick passes over a failed one.
                        song.TBValue = "下载失败";
                        downloadIndex++;
                        continue;
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("下载引擎初始化失败");
                }
                // Raises the active count, so the first check in the loop holds it until
                // timer_Tick decrements the count.
                Interlocked.Increment(ref DownloadThreadNum);
            }

        }

        /// <summary>
        /// Songs of Type "kg" go to KgMusic and all others to TxMusic; GetSongUrl with the "lrc"
        /// format yields the text that callers save as a lyric file or load into the lyric view.
        /// </summary>
        public String getLrc(SongResult song)
        {
            IMusic iMusic = null;
            if (song.Type == "kg") iMusic = new KgMusic();
            else iMusic = new TxMusic();
            String Lrc = iMusic.GetSongUrl(song.SongId, "","lrc");
            return Lrc;
        }

        /// <summary>
        /// Resolves the download or play link for the requested quality and stores it in
        /// song.SongLink. bit is the quality combo index: 0 standard, 1 high, 2 very high, anything
        /// else lossless, each falling back to lower tiers whose field is neither "" nor "0". For
        /// bit 2 with SqUrl "0" and HqUrl set, the 192 mp3 link is used.
        /// </summary>
        public String getUrl(SongResult song,int bit)
        {
            IMusic iMusic = null;
            if (song.Type == "kg") iMusic = new KgMusic();
            else iMusic = new TxMusic();
            String Type = "mp3";
            String url = "";
            String MediaMid = song.MediaMid;
            // The id sent is MediaMid, or SongMid when MediaMid is empty, except KgMusic, which is
            // always given SongId.
            if ((MediaMid == null) || (MediaMid == "")) MediaMid = song.SongMid;
            if (typeof(KgMusic).IsAssignableFrom(iMusic.GetType())) MediaMid = song.SongId;

            switch (bit)
            {
                case 0://标准音质

                    // Standard quality has no fallback: with LqUrl empty or "0", url stays "" and
                    // SongLink is cleared.
                    if (song.LqUrl != ""&& song.LqUrl != "0")url = iMusic.GetSongUrl(MediaMid, "128", "mp3");
                    break;
                case 1://高音质

                    if (song.HqUrl != "" && song.HqUrl != "0") url = iMusic.GetSongUrl(MediaMid, "192", "mp3");
                    else url= iMusic.GetSongUrl(MediaMid, "128", "mp3");
                    break;
                case 2://超高音质

                    if (song.SqUrl != "" && song.SqUrl != "0") url = iMusic.GetSongUrl(MediaMid, "320", "mp3");
                    else if (song.HqUrl != "" && song.HqUrl != "0") url = iMusic.GetSongUrl(MediaMid, "192", "mp3");
                    else url = iMusic.GetSongUrl(MediaMid, "128", "mp3");
                    break;
                default://无损音
                    // Only this branch returns "flac"; every fallback keeps the "mp3" default.
                    if(song.FlacSize!="" && song.FlacSize!="0")
                    {
                        url = iMusic.GetSongUrl(MediaMid, "", "flac");
                        Type = "flac";
                    }
                    else if (song.SqUrl != ""&& song.SqUrl != "0") url = iMusic.GetSongUrl(MediaMid, "320", "mp3");
                    else if (song.HqUrl != "" && song.HqUrl != "0") url = iMusic.GetSongUrl(MediaMid, "192", "mp3");
                    else url = iMusic.GetSongUrl(MediaMid, "128", "mp3");
                    break;
            }
            song.SongLink = url;
            return Type;
        }

        /// <summary>
        /// Opening a song list: its index and the source flag go to loadAlbumList on a worker
        /// thread, and the song tab is shown where the songs will appear.
        /// </summary>
        private void listBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = searchSongListPage.listBox1.SelectedIndex;
            if (index < 0) return;
            if ((SearchAlbumList.Count < index) || (index == -1)) return;
            SearchList.Clear();
            object[] arr = new object[2];
            arr[0] = index;
            arr[1] = managePage.isQQMusic.IsChecked == true;
            Thread thread = new Thread(new ParameterizedThreadStart(loadAlbumList));
            thread.Start(arr);
            searchTabItem.IsSelected = true;
        }

        /// <summary>
        /// Worker-thread body that opens song list number index from SearchAlbumList and adds its
        /// songs to SearchList through the dispatcher, each with the same download command as a
        /// search result.
        /// </summary>
        public void loadAlbumList(object obj)
        {
            object[] arr = (object[])obj;
            int index = (int)arr[0];
            Boolean isQq = (Boolean)arr[1];
            AlbumResult a = SearchAlbumList[index];
            IMusic iMusic = null;
            if (isQq) iMusic = new TxMusic();
            else iMusic = new KgMusic();
            List<SongResult> songResults = iMusic.AlbumOpen(a.Id);
            if (songResults == null) return;
            foreach (SongResult song in songResults)
            {
                song.BtnCommand = new Action<int>(downloadFile);
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    SearchList.Add(song);
                }));
            }
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                searchDataGrid.Items.Refresh();
            }));
        }

        /// <summary>
        /// Toggles the skin picker; when opening, it lists every .jpg and .png below the
        /// application's images folder, recursively, as SkinFile items.
        /// </summary>
        public void buttonSkin_click(object sender, RoutedEventArgs e)
        {
            // Comparing with the window's own Visibility tests whether the picker is currently
            // shown.
            if (timgViewer.Visibility == this.Visibility)
            {
                timgViewer.Visibility = Visibility.Collapsed;
            }
            else
            {
                timgViewer.Visibility = this.Visibility;
                string sourceIco = System.AppDomain.CurrentDomain.BaseDirectory + "images";
                var jpgFiles = System.IO.Directory.GetFiles(sourceIco, "*.jpg", System.IO.SearchOption.AllDirectories);
                var pngFiles = System.IO.Directory.GetFiles(sourceIco, "*.png", System.IO.SearchOption.AllDirectories);
                List<string> allFiles = new List<string>();
                allFiles.AddRange(jpgFiles);
                allFiles.AddRange(pngFiles);
                List<SkinFile> files = new List<SkinFile>();
                foreach (var file in allFiles)
                {
                    files.Add(new SkinFile
                    {
                        File = file,
                        Name = Path.GetFileName(file)
                    });
                }
                timgViewer.ItemsSource = files;
            }
        }

        /// <summary>
        /// Hides the picker and uses the chosen image as the window background; a cleared selection
        /// only hides it.
        /// </summary>
        public void timgViewer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            timgViewer.Visibility = Visibility.Collapsed;

            var url = (SkinFile)timgViewer.SelectedItem;
            if (url == null) return;
            Uri uri1 = new Uri(url.File, UriKind.Relative);
            ImageBrush brush = new ImageBrush();
            brush.ImageSource = new BitmapImage(uri1);
            this.Background = brush;
        }

        /// <summary>
        /// Plays a search result. A song already in the play list is played at the index where
        /// name, artist and album match; otherwise it is appended as an online entry and played
        /// from the new last index.
        /// </summary>
        public void searchDataGrid_MouseDoubleClick(object sender,MouseButtonEventArgs e)
        {
            int Select = searchDataGrid.SelectedIndex;
            if (Select < 0) return;
            SongResult s = SearchList[Select];
            if(MusicPlayList.Contains(s))
            {
                for(int i=0;i< MusicPlayList.Count; i++)
                {
                    SongResult song=MusicPlayList[i];
                    if((song.SongName==s.SongName)&&(song.ArtistName==s.ArtistName)&&(song.AlbumName==s.AlbumName))
                    {
                        player.StartPlay(i);
                        return;
                    }
                }

            }
            s.PlayType = 0;
            MusicPlayList.Add(s);
            musicPlaydataGrid.Items.Refresh();
            // Resolves SongLink with the play quality; the player's model carries no link, and
            // GetSongLink resolves links by index when the player asks.
            getUrl(s, managePage.playBit.SelectedIndex);
            MusicModel musicModel = new MusicModel();
            musicModel.SongType = 1;
            player.Add(musicModel);
            player.StartPlay(MusicPlayList.Count - 1);

        }


        /// <summary>
        /// Replaces the play list and the player's list with the recently played songs after
        /// confirmation, then starts playback. Only an explicit false from the dialog cancels.
        /// </summary>
        public void  Local_PlayAllBtn_Click(object sender, EventArgs e)
        {
            if(RecentlyMusicList.Count<1)
            {
                UMessageBox.Show("列表为空!", "提示");
                return;
            }
            bool? isRemove = UMessageBox.Show("此操作会清空当前播放列表，是否确认？", "警告", MessageBoxButton.OKCancel, null);
            if (isRemove == false) return;
            MusicPlayList.Clear();
            player.Clear();
            foreach (SongResult song in RecentlyMusicList)
            {
                MusicPlayList.Add(song);
                player.Add(ToMusicModel(song));
            }
            musicPlaydataGrid.Items.Refresh();
            player.StartPlay(-1);
        }

        /// <summary>
        /// The player's model of a listed song, as LoadApplicationSettings builds it from PlayType.
        /// </summary>
        private MusicModel ToMusicModel(SongResult song)
        {
            if (song.PlayType == 0)
                return new MusicModel { SongLink = song.SongLink, SongType = 1 };
            return new MusicModel { SongLink = song.FilePath, SongType = 0 };
        }

        public void Local_ClearListBtn_Click(object sender, EventArgs e)
        {
            RecentlyMusicList.Clear();
            RecentlyMusicDatagrid.Items.Refresh();
        }

        /// <summary>
        /// Handler of the player's GetSongLinkEvent. The index is a play-list index, valid because
        /// both lists stay in step. The quality is read through the dispatcher because the call may
        /// come from another thread.
        /// </summary>
        public string GetSongLink(int index)//当歌曲链接为空时
        {
            int bit = 0;
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                bit = managePage.playBit.SelectedIndex;
            }));
            getUrl(MusicPlayList[index], bit);
            return MusicPlayList[index].SongLink;
        }

        /// <summary>
        /// A download row that is not at 100 percent is queued again; a finished one is played from
        /// its file, reusing its play-list index when name, artist and album match.
        /// </summary>
        private void Down_ContextMenu_Play_Click(object sender, MouseButtonEventArgs e)
        {
            int index = downloadDatagrid.SelectedIndex;
            if (index < 0) return;
            SongResult song= DownloadList[index];
            if (song.PBValue != 100) {
                // Adding SearchList.Count makes downloadFile map the index back to this row: with
                // 5 search rows, row 2 becomes 7 and then DownloadList[2].
                downloadFile(SearchList.Count + index);
            }
            else
            {
                if (MusicPlayList.Contains(song))//如果当前播放列表已存在下载列表的歌曲
                {
                
                    for (int i = 0; i < MusicPlayList.Count; i++)
                    {
                        SongResult s1 = MusicPlayList[i];
                        if ((s1.SongName == song.SongName) && (s1.ArtistName == song.ArtistName) && (s1.AlbumName == song.AlbumName))
                        {
                            player.StartPlay(i);
                            return;
                        }
                    }
                }
                song.PlayType = 1;
                MusicPlayList.Add(song);
                musicPlaydataGrid.Items.Refresh();
                MusicPlayer.MusicPlayer.MusicModel model = new MusicPlayer.MusicPlayer.MusicModel();
                model.SongLink = song.FilePath;
                model.SongType = 0;
                player.Add(model);
                player.StartPlay(MusicPlayList.Count-1);
            }

        }

        public void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
                Search();
        }

        public void SearchBox_Click(object sender, EventArgs e)
        {
            Search();
        }

        //词
        public void Show_Lyric_Click(object sender, EventArgs e)
        {
            lyricTabItem.IsSelected = true;
        }

        #region 播放

        public void PlayAllBtn_Click(object sender, EventArgs e)
        {
            player.StartPlay(-1);
        }

        /// <summary>
        /// Appends every search result to the play list as an online entry and starts at the first
        /// appended one: with 4 songs already listed, the new songs take indexes 4 to 6 and play
        /// starts at 4.
        /// </summary>
        public void Search_PlayAll_Btn_Click(object sender, EventArgs e)
        {
            if (SearchList.Count < 1) return;
            int index = MusicPlayList.Count;
            foreach (SongResult song in SearchList)
            {
                MusicPlayList.Add(song);
                MusicPlayer.MusicPlayer.MusicModel model = new MusicPlayer.MusicPlayer.MusicModel();
                model.SongType = 1;
                player.Add(model);
            }
            PlayListTabItem.IsSelected = true;
            downloadDatagrid.Items.Refresh();

            player.StartPlay(index);
        }

        /// <summary>
        /// Queues every search row from a worker thread, so the UI stays responsive; downloadFile
        /// marshals its list changes to the UI thread.
        /// </summary>
        public void Search_DownloadAll_Btn_Click(object sender, EventArgs e)
        {
            
            Thread thread = new Thread(() => {
                for (int i = 0; i < SearchList.Count; i++)
                {
                    downloadFile(i);
                }
            });
            thread.Start();
        }


        public void AddPlayListBtn_Click(object sender, EventArgs e)
        {
            AddSongDirectory();
        }

        public void AddMusicBtn_Click(object sender, EventArgs e)
        {
            AddSong();
        }

        public void PlayList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int Select = musicPlaydataGrid.SelectedIndex;
            if (Select < 0) return;
            player.StartPlay(Select);
        }

        #region  字幕
        /// <summary>
        /// Playback is paused while the slider is dragged, and DragCompleted seeks to where it was
        /// dropped; Play_Btn_Click makes the same Pause call whenever the player is not stopped.
        /// </summary>
        private void musicSlider_DragStarted(object sender, DragStartedEventArgs e)
        {
            player.Pause();
        }
        private void musicSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        private void musicSlider_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            player.ChangePlayPosition(musicSlider.Value);
        }
        #endregion

        /// <summary>
        /// Handles player status reports, which may arrive off the UI thread. LoadDone records the
        /// song as recently played and fills in title, length, cover images and lyrics; Play
        /// updates progress; Stop resets the display; FileNotFound drops the song from both lists.
        /// </summary>
        public void Play_Event(MusicPlayer.MusicPlayer.MusicModel music, PlayerStatus status)
        {
            if (status == PlayerStatus.LoadDone)
            {
                // Guards against a player index that no longer exists in the play list.
                if (player.GetNowPlayIndex >= MusicPlayList.Count)
                {
                    return;
                }
                SongResult playSong = MusicPlayList[player.GetNowPlayIndex];
                if (!RecentlyMusicList.Contains(playSong))
                {
                    RecentlyMusicList.Add(playSong);
                    // Keeps only the 100 most recent songs: adding the 101st removes the oldest at
                    // index 0.
                    if (RecentlyMusicList.Count > 100) RecentlyMusicList.RemoveAt(0);
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        RecentlyMusicDatagrid.Items.Refresh();
                    }));

                }

                musicPlaydataGrid.SelectedIndex = player.GetNowPlayIndex;
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Length is in milliseconds, since dividing by 1000 gives the seconds kept in
                    // playSong.Length and shown by LengthFormat.
                    playSong.Length = (int)music.Length / 1000;
                    playBtn.UriBackImage = @"pack://application:,,,/WPFMusicDownload;component/Images/button/Pause.png";
                    musicSlider.Maximum = music.Length;
                    textBlockSongName.Text = playSong.SongName + " - " + playSong.ArtistName;
                    textBlockTrackBar.Text = "00:00/" + playSong.LengthFormat;
                    string songFileName = ToFileName(playSong.SongName);
                    // Covers are cached under the working directory as Images\AlbumCover and its
                    // min subfolder, named by ToFileName of the song name plus ".jpg".
                    string albumUrl = "\\Images\\AlbumCover\\" + songFileName + ".jpg";
                    string albumMinUrl = "\\Images\\AlbumCover\\min\\" + songFileName + ".jpg";

                    // Only online songs (SongType other than 0) fetch a missing cover; KgMusic
                    // songs get the image link from GetSongUrl with "jpg", others use PicUrl or
                    // SmallPic.
                    if (!File.Exists(Environment.CurrentDirectory + albumUrl)&&(music.SongType!=0))
                    {
                        albumUrl = playSong.PicUrl;
                        if (playSong.Type == "kg")
                        {
                            IMusic iMusic = new KgMusic();
                            albumUrl = iMusic.GetSongUrl(playSong.SongId, "high", "jpg");
                        }    
                        albumUrl = SaveImageFromWeb(albumUrl, Environment.CurrentDirectory + "\\Images\\AlbumCover\\", songFileName);
                    }
                    if (!File.Exists(Environment.CurrentDirectory + albumMinUrl) && (music.SongType != 0))
                    {
                        albumMinUrl = playSong.SmallPic;
                        if (playSong.Type == "kg")
                        {
                            IMusic iMusic = new KgMusic();
                            albumMinUrl = iMusic.GetSongUrl(playSong.SongId, "", "jpg");
                        }
                        albumMinUrl = SaveImageFromWeb(albumMinUrl, Environment.CurrentDirectory + "\\Images\\AlbumCover\\min\\", songFileName);
                    }

                    // The paths are reset to the cache files whatever SaveImageFromWeb returned,
                    // and each image is set only if that file exists.
                    albumMinUrl = Environment.CurrentDirectory + "\\Images\\AlbumCover\\min\\" +songFileName + ".jpg";
                    albumUrl = Environment.CurrentDirectory + "\\Images\\AlbumCover\\"  + songFileName + ".jpg";
                    if (File.Exists(albumMinUrl)) ImageUtil.setUriSource(AlbumCoverBtn.BtnImage, albumMinUrl);
                    if (File.Exists(albumUrl)) ImageUtil.setUriSource(lyrucPage.albumCover_img, albumUrl);
                   
                    if (music.SongType == 0)//本地音乐的话
                    {
                        string Type = playSong.FilePath.Substring(playSong.FilePath.LastIndexOf(".") + 1, playSong.FilePath.Length - playSong.FilePath.LastIndexOf(".") - 1);
                        // Replaces the extension with "lrc": "D:\m\a.flac" gives Type "flac", then
                        // "D:\m\a." plus "lrc", "D:\m\a.lrc".
                        string lrcPath = playSong.FilePath.Substring(0, playSong.FilePath.Length - Type.Length) + "lrc";
                        if(File.Exists(lrcPath))
                        {
                            FileStream fs = new FileStream(lrcPath, FileMode.Open);
                            StreamReader sr = new StreamReader(fs, System.Text.Encoding.GetEncoding("gb2312"), true);
                            String Lrc = sr.ReadToEnd();
                            fs.Close();
                            lyrucPage.LrcView.LoadLrc(Lrc);
                        }
                    }else
                    {
                        String lrc = getLrc(playSong);
                        lyrucPage.LrcView.LoadLrc(lrc);
                    }
                }));

            }
            if (status == PlayerStatus.Stop)
            {
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    textBlockSongName.Text = "";
                    textBlockTrackBar.Text = "00:00/00:00";
                    musicSlider.Value = 0;
                    playBtn.UriBackImage = @"pack://application:,,,/WPFMusicDownload;component/Images/button/Play.png";
                    lyrucPage.LrcView.clear();
                    AlbumCoverBtn.BackImage = new BitmapImage(new Uri(@"pack://application:,,,/WPFMusicDownload;component/Images/AlbumCover/背景.png"));
                    lyrucPage.albumCover_img.Source = new BitmapImage(new Uri(@"pack://application:,,,/WPFMusicDownload;component/Images/AlbumCover/背景.png"));
                }));
            }
            else if (status == PlayerStatus.Play)
            {
                SongResult playSong = MusicPlayList[player.GetNowPlayIndex];
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (playBtn.UriBackImage.IndexOf("Pause") < 0)
                        playBtn.UriBackImage = @"pack://application:,,,/WPFMusicDownload;component/Images/button/Pause.png";

                    textBlockTrackBar.Text = LengthFormat(music.Schedule / 1000) + "/" + playSong.LengthFormat;
                    // A Maximum below 10 means the slider was never sized for this song, so length
                    // and maximum are filled in from the running report.
                    if (musicSlider.Maximum < 10)
                    {
                        playSong.Length = (int)music.Length / 1000;
                        musicSlider.Maximum = music.Length;
                        textBlockTrackBar.Text = LengthFormat(music.Schedule / 1000) + "/" + playSong.LengthFormat;
                    }
                    musicSlider.Value = music.Schedule;
                    lyrucPage.LrcView.LrcRoll(music.Schedule);
                }));
            }
            else if (status == PlayerStatus.FileNotFound)
            {
                // The index is captured now, before the UI-thread work runs, so the removal
                // targets the song that failed.
                int missingIndex = player.GetNowPlayIndex;
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    textBlockSongName.Text = "文件 " + MusicPlayList[missingIndex].SongName + " 不存在";
                    // Removing from both lists at the same index keeps them in step.
                    MusicPlayList.RemoveAt(missingIndex);
                    player.Remove(missingIndex);
                    musicPlaydataGrid.Items.Refresh();
                }));

            }
            else if (status == PlayerStatus.Pause)
            {
                playBtn.UriBackImage = @"pack://application:,,,/WPFMusicDownload;component/Images/button/Play.png";
            }
        }

       


        /// <summary>
        /// Starts playback when stopped and otherwise calls Pause; the icon then follows the status
        /// the player reports afterwards.
        /// </summary>
        private void Play_Btn_Click(object sender, EventArgs e)
        {
            if (player.GetPlayerStatus == PlayerStatus.Stop)
            {
                player.StartPlay(-1);
            }
            else player.Pause();
            if (player.GetPlayerStatus == PlayerStatus.Play)
                playBtn.UriBackImage = @"pack://application:,,,/WPFMusicDownload;component/Images/button/Pause.png";
            else playBtn.UriBackImage = @"pack://application:,,,/WPFMusicDownload;component/Images/button/Play.png";
        }

        public void Backward_Btn_Click(object sender, EventArgs e)
        {
            player.LastSong();

        }

        public void Forward_Btn_Click(object sender, EventArgs e)
        {
            player.NextSong();
        }

        /// <summary>
        /// Cycles the mode 0, 1, 2, 3, 0; LoadApplicationSettings also calls this with the saved
        /// index minus one to apply it.
        /// </summary>
        private void playType_Click(object sender, EventArgs e)
        {
            playmodeIndex++;
            if (playmodeIndex == 4)
            {
                playmodeIndex = 0;
            }
            playType.UriBackImage = playmodeListsPath[playmodeIndex];
            player.ChangePlayModel((PlayModel)playmodeIndex);
        }


        private void Show_Play_List_Click(object sender, EventArgs e)
        {
            PlayListTabItem.IsSelected = true;
        }

        #endregion

        #region 菜单
        /// <summary>
        /// Settings load here rather than in the constructor; the spectrum view is attached only
        /// when the player exposes its underlying player.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            LoadApplicationSettings();
            if (player.getPlayer != null)
            {
                lyrucPage.SpectrumAnalyzer.RegisterSoundPlayer(player.getPlayer);
            }
           
        }

        /// <summary>
        /// Settings are saved before the player stops, so the resume index and position are still
        /// stored; killing the process then ends the download loop, the timer and any search
        /// threads too.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveApplicationSettings();
            player.Stop();
            e.Cancel = false;
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Shared handler for every list context menu, dispatched on the clicked item's Name.
        /// </summary>
        private void Public_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            string itemName = item.Name;
            if (itemName == "play_ContextMenu_Play")
            {
                int Select = musicPlaydataGrid.SelectedIndex;
                player.StartPlay(Select);
            }
            else if (itemName == "play_ContextMenu_Del")
            {
                int Select = musicPlaydataGrid.SelectedIndex;
                if (Select < 0) return;
                // Removed from the player and the play list at the same index to keep them in
                // step.
                player.Remove(Select);
                MusicPlayList.RemoveAt(Select);
                musicPlaydataGrid.Items.Refresh();
            }
            else if (itemName == "local_ContextMenu_Play")
            {
                int Select = RecentlyMusicDatagrid.SelectedIndex;
                if (Select < 0) return;
                SongResult song = RecentlyMusicList[Select];
                // A recent song not yet in the play list is appended and played; otherwise its
                // existing index is played.
                if (!MusicPlayList.Contains(song))
                {
                    MusicPlayList.Add(song);
                    player.Add(ToMusicModel(song));
                    player.StartPlay(MusicPlayList.Count - 1);
                }
                else
                {
                    Select= MusicPlayList.IndexOf(song);
                    player.StartPlay(Select);
                }
            }
            else if (itemName == "local_ContextMenu_Del")
            {
                int Select = RecentlyMusicDatagrid.SelectedIndex;
                if (Select < 0) return;
                RecentlyMusicList.RemoveAt(Select);
            }
            else if (itemName == "local_clear_list")
            {
                RecentlyMusicList.Clear();
            }
            else if (itemName == "Down_ContextMenu_Del")
            {
                int Select = downloadDatagrid.SelectedIndex;
                if (Select < 0) return;
                DownloadList.RemoveAt(Select);
                downloadDatagrid.Items.Refresh();
            }
            else if (itemName == "Down_ContextMenu_Play")
            {
                Down_ContextMenu_Play_Click(null, null);
            }
            else if (itemName == "play_clear_list")
            {
                MusicPlayList.Clear();
                musicPlaydataGrid.Items.Refresh();
                player.Clear();
            }
        }
        #endregion

        /// <summary>
        /// Toggles the panel, using the window's own Visibility as the shown state.
        /// </summary>
        private void FButton_Pay_Click(object sender, RoutedEventArgs e)
        {
            if (Pay_StackPanel.Visibility == Visibility.Collapsed)
                Pay_StackPanel.Visibility = this.Visibility;
            else
                Pay_StackPanel.Visibility = Visibility.Collapsed;
        }
    }
}
