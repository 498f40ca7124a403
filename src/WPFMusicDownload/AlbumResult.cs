namespace WPFMusicDownload
{
    /// <summary>
    /// A playlist (歌单) that a search found.
    /// </summary>
    public class AlbumResult
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
