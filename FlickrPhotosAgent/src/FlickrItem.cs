/*
 * Holds the identifiers of one Flickr photo and builds its static image URLs from the farm,
 * server, id and secret.
 */
namespace FlickrPhotos
{
    public class FlickrItem
    {
        public FlickrItem()
        {
        }

        /// <summary>
        /// UserId has no parameter here, so it stays null with this constructor.
        /// </summary>
        public FlickrItem(string id, string title, string secret, string serverId, string farmId)
        {
			Id = id;
            Title = title;
            Secret = secret;
            ServerId = serverId;
            FarmId = farmId;
        }

        public string Title { get; set; }
        public string UserId { get; set; }
        public string Id { get; set; }

        public string Secret { get; set; }
        public string ServerId { get; set; }
        public string FarmId { get; set; }

        public string ThumbnailUrl
        {
            get
            {
                return string.Format("http://farm{0}.static.flickr.com/{1}/{2}_{3}_z.jpg", FarmId, ServerId, Id, Secret);
            }
        }
        /// <summary>
        /// Same pattern as ThumbnailUrl without the "_z" suffix.
        /// </summary>
        public string OriginalUrl
        {
            get
            {
                return string.Format("http://farm{0}.static.flickr.com/{1}/{2}_{3}.jpg", FarmId, ServerId, Id, Secret);
            }
        }
    }
}
