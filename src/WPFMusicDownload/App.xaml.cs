using System.Windows;

namespace WPFMusicDownload
{
    public partial class App : Application
    {
    }
}
