using System;
using System.IO;
using System.Windows.Controls;

namespace WPFMusicDownload
{
    public partial class ManagePage : UserControl
    {
        public ManagePage()
        {
            InitializeComponent();
            // File names are appended to the folder, so it ends with a separator.
            downloadPath.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + Path.DirectorySeparatorChar;
        }
    }
}
