/*
 * Shows a copy of a GDI+ image in a WPF Image control and lets the user save that copy to disk.
 * The constructor copies the image, chooses no scaling when it fits inside the grid panel and
 * uniform scaling otherwise, then converts it through an in-memory BMP to a frozen BitmapImage.
 * The save handler asks for a file name and picks the encoder from its extension, with PNG as the
 * fallback.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace MelviRix.WPF.Controls.Monitor
{
    /// <summary>
    /// WImagePanel.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WImagePanel : UserControl
    {
        /// <summary>
        /// Private copy made in the constructor; both the display and the save path use it, and no
        /// reference to the caller's image is kept.
        /// </summary>
        private Bitmap _bitmap;

        public bool IsCustomSize { get; set; }
        public bool IsLockRatio { get; set; }
        public int BmpX { get; set; }
        public int BmpY { get; set; }
        public int BmpWidth { get; set; }
        public int BmpHeight { get; set; }

        public WImagePanel(System.Drawing.Image image)
        {
            InitializeComponent();

            _bitmap = new System.Drawing.Bitmap(image);

            // Both sides must be strictly smaller: in a 400x300 panel a 200x100 bitmap is shown at
            // pixel size, while 500x100 gets Uniform and shrinks to fit with its aspect ratio
            // kept.
            if ((_bitmap.Width < gdPanel.Width) && (_bitmap.Height < gdPanel.Height))
            {
                imageCtrl.Stretch = System.Windows.Media.Stretch.None;
            }
            else
            {
                imageCtrl.Stretch = System.Windows.Media.Stretch.Uniform;
            }

            BitmapImage bmImage = BitmapToBitmapImage(_bitmap);
            imageCtrl.Source = bmImage;

            // Lets bindings in the XAML resolve against this control's own properties.
            DataContext = this;
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.Filter = Resource.IDS_ImageFileFilter;
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // Any failure, such as a bad path or denied access, is caught and reported in
                    // a message box instead of propagating.
                    _bitmap.Save(sfd.FileName, GetImageFormat(sfd.FileName));
                }
                catch
                {
                    MessageBox.Show(Resource.IDS_SaveImageFileFailed);
                }
            }
        }

        private static ImageFormat GetImageFormat(string fileName)
        {
            // Matching ignores case; a name with no extension or an unlisted one such as ".png" or
            // ".txt" falls to the default and is saved as PNG.
            switch ((Path.GetExtension(fileName) ?? string.Empty).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".gif":
                    return ImageFormat.Gif;
                case ".tif":
                case ".tiff":
                    return ImageFormat.Tiff;
                default:
                    return ImageFormat.Png;
            }
        }

        private static BitmapImage BitmapToBitmapImage(Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // This changes the shared _bitmap itself, so later saves also carry 96 DPI; at 96
                // DPI WPF maps one image pixel to one device-independent unit.
                bitmap.SetResolution(96, 96);
                bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Bmp);
                memory.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // using block disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memory;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }
    }
}
