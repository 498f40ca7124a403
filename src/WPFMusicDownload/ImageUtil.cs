using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WPFMusicDownload
{
    public static class ImageUtil
    {
        /// <summary>
        /// Shows the picture file in the Image, without keeping the file open.
        /// </summary>
        public static void setUriSource(Image image, string path)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            image.Source = bitmap;
        }
    }
}
