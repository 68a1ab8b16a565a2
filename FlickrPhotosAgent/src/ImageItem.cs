/*
 * Immutable record of one stored photo: its title, owner id, the thumbnail URL it is downloaded
 * from, the storage path of the downloaded file, and the original-size URL.
 */
namespace FlickrPhotos
{
	public class ImageItem
	{
		/// <summary>
		/// The url parameter becomes ThumbnailUrl; localPath comes before originalUrl, which
		/// differs from the order of the properties.
		/// </summary>
		public ImageItem (string title,
		             string userId,
		             string url,
		             string localPath,
		             string originalUrl)
		{
			Title = title;
			UserId = userId;
			ThumbnailUrl = url;
			OriginalUrl = originalUrl;
			LocalPath = localPath;
		}
		
		public string Title {
			get;
			private set;
		}
		public string UserId {
			get;
			private set;
		}
		public string ThumbnailUrl {
			get;
			private set;
		}		
		public string OriginalUrl {
			get;
			private set;
		}
		public string LocalPath {
			get;
			private set;
		}		
	}
}
