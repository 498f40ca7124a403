using System.Collections.Generic;

namespace WPFMusicDownload
{
    /// <summary>
    /// An online music service. A list is null when the service finds nothing or cannot be reached.
    /// </summary>
    public interface IMusic
    {
        List<SongResult> SongSearch(string key, int page, int size);

        /// <summary>
        /// Searches playlists (歌单).
        /// </summary>
        List<AlbumResult> AlbumSearch(string key, int page, int size);

        /// <summary>
        /// The songs of a playlist.
        /// </summary>
        List<SongResult> AlbumOpen(string id);

        /// <summary>
        /// format "mp3" or "flac" (quality "128", "192", "320" or ""): the song's address;
        /// "lrc": the lyric text itself; "jpg": a cover's address, large for quality "high".
        /// </summary>
        string GetSongUrl(string id, string quality, string format);
    }
}
