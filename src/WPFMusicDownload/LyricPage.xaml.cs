/*
 * Code-behind holding nothing beyond the InitializeComponent call for its XAML.
 */
using System.Windows.Controls;

namespace WPFMusicDownload
{
    public partial class LyricPage : UserControl
    {
        public LyricPage()
        {
            InitializeComponent();
        }
    }
}
