// Stand-in for the WPFSoundVisualizationLib library: a plain control that keeps the player it is
// given and draws no spectrum, since the engine stand-in has no audio to analyse.
using System.Windows.Controls;

namespace WPFSoundVisualizationLib
{
    public class SpectrumAnalyzer : Control
    {
        public ISpectrumPlayer SoundPlayer { get; private set; }

        public void RegisterSoundPlayer(ISpectrumPlayer soundPlayer)
        {
            SoundPlayer = soundPlayer;
        }
    }
}
