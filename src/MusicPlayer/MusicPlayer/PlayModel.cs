/*
 * Enum of four play modes, valued 0 (RandomPlay) to 3 (OrderPlay).
 */
namespace MusicPlayer.MusicPlayer
{
    /// <summary>
    /// 播放模式：随机播放、单曲循环、列表循环、顺序播放
    /// </summary>
    public enum PlayModel
    {
        RandomPlay,
        SingleCycle,
        LoopPlay,
        OrderPlay
    }
}
