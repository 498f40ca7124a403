/*
 * Code-behind that only builds the XAML-declared content in its constructor.
 */
using System.Windows.Controls;

namespace WPFMusicDownload
{
    public partial class DownloadListPage : UserControl
    {
        public DownloadListPage()
        {
            InitializeComponent();
        }
    }
}
