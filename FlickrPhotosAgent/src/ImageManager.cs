/*
 * Keeps a single shared list of photos, downloads each photo's thumbnail into isolated storage one
 * at a time, and tracks which photo is current. imageList holds the known photos; Save and Load
 * persist it as one record per line with carriage-return separated fields, along with the current
 * index. downloadList is the queue of pending downloads, and while downloading its head is the
 * request in flight. DownloadImages starts the chain and OnReadCompleted continues it until the
 * queue drains, raising OnPhotoDownloaded per file and OnPhotoDownloadCompleted at the end. Each
 * list is guarded by its own lock.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using System;

namespace FlickrPhotos
{
	public class ImageManager
	{
        /// <summary>
        /// Created with the type, so the constructor and its Load run before Instance first
        /// returns.
        /// </summary>
        static ImageManager instance = new ImageManager();
		static object instanceLockObj = new object();

        public static ImageManager Instance
        {
            get
            {
                return instance;
            }
        }
		
		List<ImageItem> imageList = new List<ImageItem>();
		List<ImageItem> downloadList = new List<ImageItem>();
		/// <summary>
		/// Index into imageList of the current photo; ValidateCurrentIndex keeps it in range.
		/// </summary>
		int currentItem;
		
        WebClient wc = new WebClient();
		/// <summary>
		/// True while a download chain runs, so DownloadImages does not start a second request on
		/// the shared WebClient.
		/// </summary>
		bool fIsDownloading = false;
		
		public delegate void PhotoDownloadedCallback(ImageItem item);
		public delegate void PhotoDownloadCompletedCallback(Exception ex);		
		
		public event PhotoDownloadedCallback OnPhotoDownloaded;
		public event PhotoDownloadCompletedCallback OnPhotoDownloadCompleted;
		
		private ImageManager()
		{
			wc.OpenReadCompleted += OnReadCompleted;
			
			wc.DownloadProgressChanged += (sender, e) => {
				Log.Debug("Downloaded {0} bytes", e.TotalBytesToReceive);				
			};
			// Empty handlers let both events be raised without null checks.
			OnPhotoDownloaded += delegate {};			
			OnPhotoDownloadCompleted += delegate {};
			
			Load();
		}

		/// <summary>
		/// Assumes the finished download belongs to downloadList[0]; downloads run one at a time,
		/// so queue order matches request order. A cancelled download is ignored, since Clear has
		/// emptied the queue; a failed one leaves the queue with no file written.
		/// </summary>
		void OnReadCompleted (object sender, OpenReadCompletedEventArgs e)
		{
			ImageItem item;
			lock (downloadList)
			{
				if (e.Cancelled)
				{
					return;
				}
				item = downloadList[0];
				downloadList.RemoveAt(0);
				if (e.Error == null)
				{
					Log.Add("Photo downloaded, {0} left", downloadList.Count);
					// The file is written while the downloadList lock is held, so DownloadImages
					// and Clear wait until it is saved.
					FileHelper.WriteStream(item.LocalPath, e.Result);
					OnPhotoDownloaded(item);
				}
				if (downloadList.Count > 0)
				{
        			// Starting the next request from the completion handler keeps the chain going
        			// until the queue is empty.
        			wc.OpenReadAsync(new System.Uri(downloadList[0].ThumbnailUrl));
				}
				else
				{
					fIsDownloading = false;
					OnPhotoDownloadCompleted(null);
				}							
			}			
		}
		
		public ImageItem[] GetAllItems()
		{
            lock (imageList)
            {
				return imageList.ToArray();
            }
		}
		
		/// <summary>
		/// Reads storage only when the in-memory list is empty; later calls only apply the 200-item
		/// cap. Lines that do not split into exactly five fields are skipped.
		/// </summary>
		public void Load()
		{
			lock (imageList)
			{
				if (imageList.Count == 0)
				{
					string text = FileHelper.ReadFile(Log.ImageListFile);
					if (!string.IsNullOrEmpty(text))
					{
						// Records end in '\n' and fields are separated by '\r', the format Save
						// writes, so a field containing either character splits its record.
						foreach(string line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
						{
							string[] fields = line.Split('\r');
							if (fields.Length == 5)
							{
								ImageItem item = new ImageItem(fields[0],fields[1],fields[2],fields[3],fields[4]);
								if (!imageList.Contains(item))
								{
									imageList.Add(item);
								}
							}
						}
					}
					
					text = FileHelper.ReadFile(Log.ImageIndexFile);
					// A missing index file gives null text, which TryParse rejects, so the index
					// restarts at 0.
					if (!int.TryParse(text, out currentItem))
					{
						currentItem = 0;
					}
					ValidateCurrentIndex();
				}
					
				// Drops the oldest entries from the front until at most 200 remain.
				while (imageList.Count > 200)
				{
					imageList.RemoveAt(0);
				}
				
				Log.Debug("ImageList loaded {0}", imageList.Count);
			}
		}
		
		/// <summary>
		/// Clamps into [0, Count-1], e.g. index 7 with 5 items becomes 4; with an empty list a
		/// non-negative index becomes -1.
		/// </summary>
		void ValidateCurrentIndex()
		{
			if (currentItem < 0)
			{
				currentItem = 0;
			}
			else if (currentItem >= imageList.Count)
			{
				currentItem = imageList.Count - 1;
			}			
		}

		/// <summary>
		/// Writes the line format Load parses, then the index as decimal text, both while holding
		/// the imageList lock.
		/// </summary>
		public void Save()
		{
			lock (imageList)
			{
				var sb = new StringBuilder();
				foreach (var item in imageList)
				{
					sb.Append(string.Format("{0}\r{1}\r{2}\r{3}\r{4}\n", item.Title, item.UserId, item.ThumbnailUrl, item.LocalPath, item.OriginalUrl));
				}
				FileHelper.WriteFile(Log.ImageListFile, sb.ToString());
				Log.Debug("ImageList saved {0}", imageList.Count);
				
				FileHelper.WriteFile(Log.ImageIndexFile, currentItem.ToString());
				Log.Debug("ImageIndex saved {0}", currentItem);
			}
		}
		
		/// <summary>
		/// Returns false when an item with the same thumbnail URL is already present; the local
		/// path comes from that URL under the shell content folder, and nothing is downloaded here.
		/// </summary>
		public bool Add(string title, string userId, string thumbnailUrl, string originalUrl)
        {
			lock (imageList)
			{
				foreach (var item in imageList)
				{
					if (item.ThumbnailUrl == thumbnailUrl)
					{
            			return false;
					}
				}
				string localPath = FileHelper.GetValidFileName(thumbnailUrl);
				var itemToAdd = new ImageItem(title, userId, thumbnailUrl, localPath, originalUrl);
				if (!imageList.Contains(itemToAdd))
				{
					imageList.Add(itemToAdd);
				}
				return true;
			}
		}
		
        /// <summary>
        /// Copies imageList under its lock. Then, under the downloadList lock, it reports photos
        /// already in storage through OnPhotoDownloaded and queues the rest without duplicates. An
        /// empty queue fires the completion event at once; otherwise a request starts only when
        /// none is running.
        /// </summary>
        public void DownloadImages()
        {
			ImageItem[] listToCheck;
			lock (imageList)
			{
				listToCheck = new ImageItem[imageList.Count];
				imageList.CopyTo(listToCheck);
			}
			lock (downloadList)
			{
				foreach (var item in listToCheck)
				{
					if (FileHelper.Exists(item.LocalPath))
					{
						OnPhotoDownloaded(item);
					}
					else if (!downloadList.Contains(item))
					{
 						downloadList.Add(item);
						Log.Debug("Add download {0}({1})", item.Title, downloadList.Count);
					}
				}
				if (downloadList.Count == 0)
				{
					OnPhotoDownloadCompleted(null);
				}
				else if (!fIsDownloading)
				{
					fIsDownloading = true;					
					try {
        			    wc.OpenReadAsync(new System.Uri(downloadList[0].ThumbnailUrl));
					} catch (Exception ex) {
						Log.Debug(ex);
						fIsDownloading = false;
						OnPhotoDownloadCompleted(ex);
					}					
				}
			}
		}
		
		/// <summary>
		/// Removes the first item with a matching thumbnail URL and returns at once, so the foreach
		/// does not continue over the changed list; stored files are left in place.
		/// </summary>
		public bool Remove(string url)
		{
			lock (imageList)
			{
				foreach (var item in imageList)
				{
					if (item.ThumbnailUrl == url)
					{
						imageList.Remove(item);
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Cancelling raises OpenReadCompleted with a cancelled result, which the handler ignores.
		/// The index file is left behind.
		/// </summary>
		public void Clear()
		{
			lock (downloadList)
			{
				wc.CancelAsync();
				downloadList.Clear();
				fIsDownloading = false;
				OnPhotoDownloadCompleted(null);
			}
			lock (imageList)
			{
				// Deletes the list file, then each item's thumbnail file and the file named from
				// its original URL, before emptying the list.
				FileHelper.Delete(Log.ImageListFile);			
				foreach (var item in imageList)
				{
					FileHelper.Delete(item.LocalPath);
					FileHelper.Delete(FileHelper.GetValidFileName(item.OriginalUrl));
				}
                imageList.Clear();
			}	
		}
		
        /// <summary>
        /// Returns null for an empty list; otherwise it clamps the index first, so an out-of-range
        /// value is not used.
        /// </summary>
        public ImageItem GetCurrentItem()
        {
			lock (imageList)
			{
				if (imageList.Count == 0)
				{
					return null;
				}
				ValidateCurrentIndex();
				return imageList[currentItem];
			}								
		}

        /// <summary>
        /// Steps back with wrap-around, e.g. index 0 of 5 items becomes 4.
        /// </summary>
        public ImageItem GetPrevItem()
        {
			lock (imageList)
			{
				if (imageList.Count == 0)
				{
					return null;
				}
				
				currentItem--;
				if (currentItem < 0)
				{
					currentItem = imageList.Count - 1;
				}
				ValidateCurrentIndex();
				return imageList[currentItem];
			}											
        }

        /// <summary>
        /// Steps forward with wrap-around, e.g. index 4 of 5 items becomes 0.
        /// </summary>
        public ImageItem GetNextItem()
        {
			lock (imageList)
			{
				if (imageList.Count == 0)
				{
					return null;
				}
				
				currentItem++;
				if (currentItem >= imageList.Count)
				{
					currentItem = 0;
				}
				ValidateCurrentIndex();
				return imageList[currentItem];
			}							    	
        }

        /// <summary>
        /// Matches by OriginalUrl; when nothing matches, the index is unchanged.
        /// </summary>
        public void SetCurrentImage(ImageItem item)
        {
            lock (imageList)
            {
                for (int i = 0; i < imageList.Count; ++i)
                {
                    if (imageList[i].OriginalUrl == item.OriginalUrl)
                    {
                        currentItem = i;
                        break;
                    }
                }
            }
        }
	}
}
