/*
 * Wraps an annex record for editing in the panels. It copies the base fields in, tracks whether
 * the binary Content was replaced, exposes Content as a displayable image, and copies the fields
 * back out for saving. PropertyChanged is raised only when OnPropertyChanged is called explicitly;
 * setting the inherited properties raises nothing.
 */
namespace MelviRix.Test.Panel
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Windows.Media;
    using MelviRix.Message;
    using MelviRix.Test.Logic;
    using MelviRix.TestServer;
    using MelviRix.Test.Base;

    /// <summary>
    /// IsAnnexFileChanged is the only state this class adds to the record. The list panel reads it
    /// to decide whether Content must be sent on save, and clears it once the server has accepted
    /// the upload.
    /// </summary>
    public class ExtAnnexFileInfo : AnnexFileInfo, INotifyPropertyChanged
    {
        /// <summary>
        /// 新加入的附件
        /// </summary>
        public bool IsAnnexFileChanged { get; set; }

        /// <summary>
        /// 从二进制中反序列化出来的图片用于页面显示
        /// </summary>
        public ImageSource AnnexImg
        {
            // Decodes Content and re-encodes it as PNG on every read, so each read returns a new
            // image. A null or empty Content gives no image.
            get
            {
                ImageSource imgSource = null;
                if (Content != null && Content.Length > 0)
                {
                    Image img = SerializerHelper.RestoreImage(Content);
                    MemoryStream ms = new MemoryStream();
                    ImageFormat imgFormat = ImageFormat.Png;
                    img.Save(ms, imgFormat);
                    ImageSourceConverter imgSourceConverter = new ImageSourceConverter();
                    imgSource = (ImageSource)imgSourceConverter.ConvertFrom(ms);
                }
                return imgSource;
            }
        }

        /// <summary>
        /// Builds a blank record. ID -1 stands for a record with no server ID yet; the list panel's
        /// OnSave replaces it with the ID the server returns. String fields start empty rather than
        /// null.
        /// </summary>
        public ExtAnnexFileInfo()
        {
            this.IsAnnexFileChanged = false;
            this.ID = -1;
            this.AnnexType = default(AnnexTypes);
            this.Name = "";
            this.Content = null;
            this.OldFileName = "";
            this.FileName = "";
            this.FolderPath = "";
        }
        /// <summary>
        /// The change flag starts false, so an annex loaded from the server is not uploaded again
        /// until its Content is replaced.
        /// </summary>
        public ExtAnnexFileInfo(AnnexFileInfo annex)
        {
            this.IsAnnexFileChanged = false;
            this.ID = annex.ID;
            this.AnnexType = annex.AnnexType;
            this.Name = annex.Name;
            this.Content = annex.Content;
            this.OldFileName = annex.OldFileName;
            this.FileName = annex.FileName;
            this.FolderPath = annex.FolderPath;
        }

        /// <summary>
        /// Copies the fields into a plain AnnexFileInfo and drops the change flag. The list panel
        /// sends these copies to the server and may set their Content to null without touching this
        /// instance.
        /// </summary>
        public AnnexFileInfo GetMainInfo()
        {
            AnnexFileInfo info = new AnnexFileInfo()
            {
                ID = this.ID,
                Name = this.Name,
                AnnexType = this.AnnexType,
                OldFileName = this.OldFileName,
                FileName = this.FileName,
                FolderPath = this.FolderPath,
                Content = this.Content,
            };
            return info;
        }
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public so that code changing Content from outside can raise a notice for AnnexImg, which
        /// has no setter of its own.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        } 

        #endregion

        /// <summary>
        /// Builds the copy through GetMainInfo and the copying constructor, which would reset the
        /// change flag to false, then carries the flag over.
        /// </summary>
        public ExtAnnexFileInfo Clone()
        {
            ExtAnnexFileInfo clone = new ExtAnnexFileInfo(GetMainInfo()) { IsAnnexFileChanged = IsAnnexFileChanged};
            return clone;
        }
    }
}
