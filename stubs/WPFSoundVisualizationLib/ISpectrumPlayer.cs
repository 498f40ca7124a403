// Stand-in for the WPFSoundVisualizationLib library: the player that a SpectrumAnalyzer is given.
namespace WPFSoundVisualizationLib
{
    public interface ISpectrumPlayer
    {
    }
}
