/*
 * Code-behind whose only work is loading its XAML-declared content.
 */
using System.Windows.Controls;

namespace WPFMusicDownload
{
    public partial class PlayListPage : UserControl
    {
        public PlayListPage()
        {
            InitializeComponent();
        }
    }
}
