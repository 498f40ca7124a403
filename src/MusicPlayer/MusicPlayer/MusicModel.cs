/*
 * Holds one playlist entry: its link, source kind, position and length.
 */
namespace MusicPlayer.MusicPlayer
{
    public class MusicModel
    {
        public string SongLink { get; set; }
        public int SongType { get; set; }
        public double Schedule { get; set; }
        public double Length { get; set; }
    }
}
