/*
 * Fetches Flickr's interestingness list over HTTP and turns each "photo" element of the XML reply
 * into a FlickrItem. One WebClient and one stored callback serve every request.
 * InterestingnessGetListAsync stores the callback and then starts the download.
 * OnDownloadStringCompleted later reports either the item array or an exception through that
 * callback.
 */
using System;
using System.Net;
using System.Linq;
using System.Xml.Linq;

namespace FlickrPhotos
{
	public class Flickr
	{
    	const string GetInterestingUrl = "http://api.flickr.com/services/rest/?method=flickr.interestingness.getList&api_key=YOUR_FLICKR_API_KEY";
		/// <summary>
		/// Normally exactly one of items and ex is non-null; a cancelled download with no error
		/// passes null for both.
		/// </summary>
		public delegate void InterestingnessGetListAsyncCallback(FlickrItem[] items, Exception ex);
		InterestingnessGetListAsyncCallback callback;		

        WebClient wc = new WebClient();
		public Flickr ()
		{
			wc.DownloadStringCompleted += OnDownloadStringCompleted;
		}

        /// <summary>
        /// A missing attribute makes .Value throw; because the query is deferred, that happens
        /// inside ToArray and is caught and passed to the callback.
        /// </summary>
        void OnDownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled || e.Result == null)
            {
                callback(null, e.Error);
                return;
            }

            try
            {
                var doc = XDocument.Parse(e.Result);
                var query = from item in doc.Descendants("photo")
                            select new FlickrItem ()
                            {
                                Id = item.Attribute("id").Value,
								UserId = item.Attribute("owner").Value,
								Secret = item.Attribute("secret").Value,
                                ServerId = item.Attribute("server").Value,
                                FarmId = item.Attribute("farm").Value,
                                Title = item.Attribute("title").Value,
                            };
                callback(query.ToArray(), null);
            }
            catch (Exception ex)
            {
				Log.Debug(ex);
                callback(null, ex);
            }
        }
		
		/// <summary>
		/// A second call before the first completes replaces the stored callback; WebClient throws
		/// on an overlapping request, which ends up in the catch below.
		/// </summary>
		public void InterestingnessGetListAsync(InterestingnessGetListAsyncCallback callback)
		{
			this.callback = callback;
			try
			{
            	wc.DownloadStringAsync(new System.Uri(GetInterestingUrl, UriKind.Absolute));
 			}
            catch (Exception ex)
            {
				Log.Debug(ex);
                this.callback(null, ex);
            }		
		}
	}
}
