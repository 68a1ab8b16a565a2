using System.IO;
using System.Windows.Media.Imaging;

namespace FlickrPhotos
{
    /// <summary>
    /// One entry of the photo list. It is made on the worker thread that fills the list, so the
    /// thumbnail bitmap is made only when the list's binding reads it, on the UI thread.
    /// </summary>
    public class PhotoItem
    {
        BitmapImage thumbnail;

        public PhotoItem(ImageItem item)
        {
            Item = item;
        }

        public ImageItem Item { get; private set; }

        public BitmapImage Thumbnail
        {
            get
            {
                if (thumbnail == null)
                {
                    using (Stream stream = FileHelper.ReadMemoryStream(Item.LocalPath))
                    {
                        thumbnail = new BitmapImage();
                        if (stream != null)
                        {
                            thumbnail.SetSource(stream);
                        }
                    }
                }
                return thumbnail;
            }
        }
    }
}
