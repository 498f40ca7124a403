using System.Windows;
using System.Windows.Controls;

namespace WPFMusicDownload
{
    public partial class SearchListPage : UserControl
    {
        public SearchListPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A row's download button calls that row's BtnCommand with the row's index.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            SongResult song = (SongResult)((FrameworkElement)sender).DataContext;
            if (song.BtnCommand != null) song.BtnCommand(searchDataGrid.Items.IndexOf(song));
        }
    }
}
