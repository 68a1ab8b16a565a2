// Stands in for the phone's bitmaps (System.Windows.Media.Imaging) and media library
// (Microsoft.Xna.Framework.Media). There is no renderer: a bitmap keeps the encoded bytes it was
// given and writes them back; the library keeps pictures in the phone's own folder.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WindowsPhone;

namespace System.Windows.Media
{
    public class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        internal byte[] Bytes = new byte[0];

        public virtual void SetSource(Stream streamSource)
        {
            var copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Bytes = copy.ToArray();
        }

        public override string ToString()
        {
            return Bytes.Length + " bytes";
        }
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        /// <summary>
        /// A bitmap to be fetched from the address; with no renderer, nothing fetches it.
        /// </summary>
        public BitmapImage(Uri uriSource)
        {
        }

        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
        public event EventHandler<RoutedEventArgs> ImageOpened;
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            Bytes = source.Bytes;
        }

        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
    }

    public static class Extensions
    {
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            targetStream.Write(bitmap.Bytes, 0, bitmap.Bytes.Length);
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public class MediaLibrary
    {
        public void SavePicture(string name, Stream source)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WindowsPhone", "Pictures");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, Path.GetFileName(name.Replace('\\', '/')));
            using (FileStream target = File.Create(file))
            {
                source.CopyTo(target);
            }
            Emulator.Current.Print("[media library] picture saved: {0}", file);
        }
    }
}
