/*
 * Code-behind whose constructor only loads the control's XAML-defined content.
 */
using System.Windows.Controls;

namespace WPFMusicDownload
{
    public partial class AlbumListPage : UserControl
    {
        public AlbumListPage()
        {
            InitializeComponent();
        }
    }
}
