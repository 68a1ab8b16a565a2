/*
 * Fills a list of every stored image and opens the one that is tapped. The constructor queues
 * LoadData on the thread pool. LoadData clears the bound collection and then adds one PhotoItem at
 * a time through the Dispatcher, blocking until each UI update has run. Because of this, items
 * arrive in order and the progress text counts up item by item. photoListLoaded decides whether a
 * later navigation shows the progress indicator. A tap makes the item current in ImageManager and
 * opens PhotoView.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Threading;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace FlickrPhotos
{
    public partial class PhotoList : PhoneApplicationPage
    {
        /// <summary>
        /// Bound as the list's ItemsSource, so it is changed only on the UI thread, inside
        /// Dispatcher calls.
        /// </summary>
        ObservableCollection<PhotoItem> photoList = new ObservableCollection<PhotoItem>();
        /// <summary>
        /// Written on the pool thread at the end of LoadData and read on the UI thread in
        /// OnNavigatedTo.
        /// </summary>
        bool photoListLoaded;
        ProgressIndicator progressIndicator = new ProgressIndicator();

        public PhotoList()
        {
            InitializeComponent();
            progressIndicator.IsIndeterminate = true;
            progressIndicator.IsVisible = true;
            progressIndicator.Text = "Loading...";

            lbInterestPhoto.ItemsSource = this.photoList;

            // Loading starts at construction, before navigation; OnNavigatedTo then decides
            // whether the indicator appears.
            ThreadPool.QueueUserWorkItem(LoadData);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
                {
                    SystemTray.ProgressIndicator = null;
                });
            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
                {
                    // If loading has already finished, no indicator is shown.
                    SystemTray.ProgressIndicator = photoListLoaded ? null : progressIndicator;
                });
            base.OnNavigatedTo(e);
        }

        private void LoadData(object state)
        {
            // The wait makes sure Clear has run before any Add is queued.
            using (AutoResetEvent ev = new AutoResetEvent(false))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    photoList.Clear();
                    ev.Set();
                });
                ev.WaitOne();
            }

            var items = ImageManager.Instance.GetAllItems();
            foreach (var item in items)
            {
                // The PhotoItem is built on the pool thread; only the change to the collection is
                // sent to the UI thread.
                var photoItem = new PhotoItem(item);

                using (AutoResetEvent ev = new AutoResetEvent(false))
                {
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        photoList.Add(photoItem);
                        // For example, the third item of ten shows "Loading 3/10...".
                        progressIndicator.Text = string.Format("Loading {0}/{1}...", photoList.Count, items.Length);
                        ev.Set();
                    });
                    // Blocking here keeps the pool thread one item ahead at most, so the count
                    // read above is exact.
                    ev.WaitOne();
                }
            }
            photoListLoaded = true;

            this.Dispatcher.BeginInvoke(() => SystemTray.ProgressIndicator = null);
        }

        private void OnBackClick(object sender, EventArgs e)
        {
            this.NavigationService.GoBack();
        }

        private void OnPhotoTap(object sender, GestureEventArgs e)
        {
            var uiElement = sender as Border;
            if (uiElement != null)
            {
                // The Border's Tag is expected to hold an ImageItem; a tap on anything else is
                // ignored.
                var item = uiElement.Tag as ImageItem;
                if (item != null)
                {
                    ImageManager.Instance.SetCurrentImage(item);
                    NavigationService.Navigate(new System.Uri("/PhotoView.xaml", UriKind.Relative));
                }
            }
        }
    }
}
