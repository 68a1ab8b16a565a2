/*
 * Refreshes every active tile of the app with the next downloaded photo from the shared
 * ImageManager list, or with the title "NoPhoto" when none is found, and writes the current time
 * on the back. GetNextPhoto skips entries whose file is missing and saves the new position only
 * when it finds a file.
 */
namespace FlickrPhotos
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using Microsoft.Phone.Shell;

    public static class TileHelper
    {
        public static void Update()
        {
            ImageManager.Instance.Load();

            StandardTileData data = new StandardTileData();
            ImageItem next = GetNextPhoto();
            if (next != null)
            {
                Log.Debug("Show photo {0}", next.LocalPath);
                data.Title = next.Title;
                // The isostore: scheme makes the tile read the file from the app's isolated
                // storage.
                data.BackgroundImage = new Uri("isostore:" + next.LocalPath, UriKind.RelativeOrAbsolute);
            }
            else
            {
                Log.Debug("No photo to show");
                data.Title = "NoPhoto";
            }
            data.BackContent = DateTime.Now.ToString();

            foreach (ShellTile tile in ShellTile.ActiveTiles)
            {
                tile.Update(data);
            }
        }

        private static ImageItem GetNextPhoto()
        {
            ImageManager.Instance.Load();
            ImageItem current = ImageManager.Instance.GetCurrentItem();

            if (current == null)
            {
                return null;
            }

            ImageItem next = ImageManager.Instance.GetNextItem();
            // Stops on null, on reaching the current item itself, or at the first item whose file
            // exists.
            while (next != null && current != next && !FileHelper.Exists(next.LocalPath))
            {
                Log.Debug("Photo not found {0}", next.LocalPath);
                next = ImageManager.Instance.GetNextItem();
            }

            // The file is checked again because the loop may have stopped on null or on the
            // current item rather than on an existing file.
            if (next != null && FileHelper.Exists(next.LocalPath))
            {
                ImageManager.Instance.Save();
                Log.Debug("Show photo {0}", next.LocalPath);
            }
            else
            {
                next = null;
                Log.Debug("No photo is downloaded");
            }

            return next;
        }
    }
}
