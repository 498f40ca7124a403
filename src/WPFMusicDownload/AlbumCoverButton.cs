using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WPFMusicDownload
{
    /// <summary>
    /// A button that shows a picture.
    /// </summary>
    public class AlbumCoverButton : Button
    {
        private string uriBackImage;

        public AlbumCoverButton()
        {
            BtnImage = new Image { Stretch = Stretch.Uniform };
            Content = BtnImage;
        }

        /// <summary>
        /// The Image inside the button.
        /// </summary>
        public Image BtnImage { get; private set; }

        /// <summary>
        /// The picture's address; setting it shows that picture.
        /// </summary>
        public string UriBackImage
        {
            get { return uriBackImage; }
            set
            {
                uriBackImage = value;
                BackImage = new BitmapImage(new Uri(value));
            }
        }

        public ImageSource BackImage
        {
            get { return BtnImage.Source; }
            set { BtnImage.Source = value; }
        }
    }
}
