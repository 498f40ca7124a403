/*
 * Five player states, valued 0 (Stop) to 4 (LoadDone) in order.
 */
namespace MusicPlayer.MusicPlayer
{
    /// <summary>
    /// 播放器状态
    /// </summary>
    public enum PlayerStatus
    {
        Stop,
        Play,
        Pause,
        FileNotFound,
        LoadDone
    }
}
