using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Drawing;
using WD = System.Drawing;
using System.Drawing.Imaging;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// ImagePanel.xaml の相互作用ロジック
    /// </summary>
    public partial class ImagePanel : UserControl
    {
        public ImagePanel()
        {
            InitializeComponent();
        }

        public void ShowImage(WD.Image image)
        {
            // 非界面线程显示图形会报如下错，故创建新的BitmapImage,用于解决问题
            // Creating a Freezable object and using the Freeze method is currently the only 
            // way to create a Freezable object that can be shared across threads.

            System.Windows.Media.Imaging.BitmapImage bmpImage;

            using (MemoryStream ms = new MemoryStream())
            {
                // Saved as BMP into memory and read back as a WPF image.
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);

                bmpImage = new System.Windows.Media.Imaging.BitmapImage();
                bmpImage.BeginInit();

                // Save leaves the stream position at its end, so it is rewound before decoding.
                ms.Seek(0, SeekOrigin.Begin);

                bmpImage.StreamSource = ms;
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed when
                // the using block ends.
                bmpImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmpImage.EndInit();
            }

            if (bmpImage != null)
            {
                // A frozen image can cross threads, which lets ShowImage be called off the UI
                // thread. The Source is set through the dispatcher.
                bmpImage.Freeze();

                // 界面显示
                Dispatcher.BeginInvoke(new ThreadStart(delegate
                {
                    imageCtrl.Source = bmpImage;
                }));
            }
        }
    }
}
