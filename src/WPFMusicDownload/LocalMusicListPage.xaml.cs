/*
 * Code-behind; the constructor just builds the content declared in XAML.
 */
using System.Windows.Controls;

namespace WPFMusicDownload
{
    public partial class LocalMusicListPage : UserControl
    {
        public LocalMusicListPage()
        {
            InitializeComponent();
        }
    }
}
