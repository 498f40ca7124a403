using System.Windows;

namespace WPFMusicDownload
{
    /// <summary>
    /// The base class of the app's windows.
    /// </summary>
    public class DMSkinWindow : Window
    {
    }
}
