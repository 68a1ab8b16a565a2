/*
 * Searches Flickr's interestingness list and hands every result to the shared ImageManager for
 * download, raising OnDownloadComplete with any error. Start begins the asynchronous search.
 * Callback either reports the search error at once, or queues and saves the photos, subscribes to
 * ImageManager's completion event and starts the downloads.
 */
namespace FlickrPhotos
{
    using System;
    using System.Collections.Generic;

    public class PhotoDownloader
    {
        public delegate void PhotoDownloadCompletedCallback(Exception ex);
        /// <summary>
        /// Receives null on success; otherwise it receives the search error or the exception that
        /// ImageManager reports.
        /// </summary>
        public event PhotoDownloadCompletedCallback OnDownloadComplete;

        private Flickr flickr = new Flickr();
        private List<string> downloadUrlList = new List<string>();

        public PhotoDownloader()
        {
        }

        private void MyPhotoDownloadCompleted(Exception ex)
        {
            // Detaches before forwarding, so later ImageManager download batches no longer reach
            // this instance. A freshly built delegate still removes the earlier one because
            // delegates compare equal by target and method.
            ImageManager.Instance.OnPhotoDownloadCompleted -= new ImageManager.PhotoDownloadCompletedCallback(MyPhotoDownloadCompleted);
            if (OnDownloadComplete != null)
            {
                OnDownloadComplete(ex);
            }
        }

        public void Start()
        {
            flickr.InterestingnessGetListAsync(new Flickr.InterestingnessGetListAsyncCallback(Callback));
        }

        private void Callback(FlickrItem[] items, Exception error)
        {
            if (error == null)
            {
                Log.Add("Found {0} photos", items.Length);
                foreach (FlickrItem item in items)
                {
                    ImageManager.Instance.Add(item.Title, item.UserId, item.ThumbnailUrl, item.OriginalUrl);
                }
                ImageManager.Instance.Save();
                // Subscribes only here, as the new list is queued, so downloads resumed before Start
                // cannot complete this instance early, and a search error leaves nothing subscribed.
                ImageManager.Instance.OnPhotoDownloadCompleted += new ImageManager.PhotoDownloadCompletedCallback(MyPhotoDownloadCompleted);
                ImageManager.Instance.DownloadImages();
            }
            else
            {
                Log.Add("Search error {0}", error.Message);
                if (OnDownloadComplete != null)
                {
                    OnDownloadComplete(error);
                }
            }
        }
    }
}
