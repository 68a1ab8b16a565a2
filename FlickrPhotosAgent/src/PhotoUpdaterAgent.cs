/*
 * Scheduled background agent that branches on the task name. The task named "Idle" downloads
 * photos, and any other name refreshes the live tile and the lock screen image. Each run has to
 * end in NotifyComplete. The download path calls it only when PhotoDownloader reports completion,
 * and keeps the downloader in a field so that an overlapping invocation can detect the running
 * download. startTime is set at the start of each path and used to log the elapsed milliseconds.
 */
namespace FlickrPhotos
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using Microsoft.Phone.Scheduler;
    using Microsoft.Phone.Shell;
    using Windows.Phone.System.UserProfile;

    public class PhotoUpdaterAgent : ScheduledTaskAgent
    {
        /// <summary>
        /// Only DownloadAgentName is compared in OnInvoke, so any other task name, UpdateAgentName
        /// included, takes the tile and wallpaper path.
        /// </summary>
        public const string UpdateAgentName = "Periodic";
        public const string DownloadAgentName = "Idle";

        /// <summary>
        /// Non-null while a download is running; OnDownloadComplete clears it.
        /// </summary>
        private PhotoDownloader downloader;
        private string taskName;
        private DateTime startTime;

        protected override void OnInvoke(ScheduledTask task)
        {
            this.taskName = task.Name;
            Log.Add("[{0}]OnInvoke", taskName);

            if (task.Name == DownloadAgentName)
            {
                DownloadPhoto();
            }
            else
            {
                UpdateTile();
                UpdateWallpaper();
            }
        }

        public void DownloadPhoto()
        {
            startTime = DateTime.Now;
            Log.SetIdleAgentStatus(startTime.ToString());

            if (downloader == null)
            {
                // Loads the stored image list and starts its downloads before the new Flickr
                // search begins.
                ImageManager.Instance.Load();
                ImageManager.Instance.DownloadImages();

                downloader = new PhotoDownloader();
                downloader.OnDownloadComplete += new PhotoDownloader.PhotoDownloadCompletedCallback(OnDownloadComplete);
                downloader.Start();
            }
            else
            {
                // An invocation during a running download does no work and reports completion
                // immediately, leaving the running download to call NotifyComplete later.
                Log.Add("Download is in progress");
                Log.Add("[{0}]NotifyComplete({1}ms)", taskName, (DateTime.Now - startTime).TotalMilliseconds);
                NotifyComplete();
            }
        }

        public void UpdateTile()
        {
            startTime = DateTime.Now;

            Log.SetPeriodicAgentStatus(startTime.ToString());

            // Stays empty on success so the log line gets no suffix. A failure is logged rather
            // than rethrown, so NotifyComplete is still reached.
            string error = string.Empty;
            try
            {
                TileHelper.Update();
            }
            catch (Exception e)
            {
                Log.Debug(e.Message + e.StackTrace);
                error = e.Message;
            }

            Log.Add("[{0}]NotifyComplete({1}ms){2}", taskName, (DateTime.Now - startTime).TotalMilliseconds, error);
            NotifyComplete();
        }

        private void OnDownloadComplete(Exception exception)
        {
            Log.Add("Download completed");
            // Detaching and clearing the field lets the next DownloadPhoto start a new download
            // instead of taking the in-progress branch.
            downloader.OnDownloadComplete -= new PhotoDownloader.PhotoDownloadCompletedCallback(OnDownloadComplete);
            downloader = null;
            Log.Add("[{0}]NotifyComplete({1}ms){2}", taskName, (DateTime.Now - startTime).TotalMilliseconds, 
                (exception == null) ? string.Empty : exception.Message);
            NotifyComplete();
        }

        public void UpdateWallpaper()
        {
            // LockScreenサービスが使われているかチェック
            if (LockScreenManager.IsProvidedByCurrentApplication)
            {
                string currentWallpaper = string.Empty;
                string currentFileName = string.Empty;
                string nextFilePath = string.Empty;
                ImageItem item = null;

                // If reading the current image fails, currentFileName stays empty.
                try
                {
                    currentWallpaper = LockScreen.GetImageUri().ToString();
                    currentFileName = currentWallpaper.Substring(currentWallpaper.LastIndexOf('/') + 1);
                }
                catch (Exception) { }

                item = ImageManager.Instance.GetCurrentItem();

                if (item != null)
                {
                    nextFilePath = item.LocalPath;
                    
                    // Compares the whole LocalPath with only the last segment of the current image
                    // URI; for example, .../Local/a.jpg yields a.jpg.
                    if (nextFilePath != currentFileName)
                    {
                        // The lock screen takes images of the app's local folder by ms-appdata only;
                        // LocalPath is appended straight after "Local", so it must carry its own
                        // leading separator.
                        Uri uri = new Uri(string.Format("ms-appdata:///Local{0}", nextFilePath), UriKind.Absolute);

                        try
                        {
                            LockScreen.SetImageUri(uri);
                            Log.Add("UpdateWallpaper:{0}", uri.ToString());
                        }
                        catch (Exception ex)
                        {
                            Log.Add("Error:{0}, URI:{1}", ex.Message, uri);
                        }
                    }
                }
            }
            else
            {
                Log.Add("Not a Wallpaper provider!");
            }
        }
    }
}
