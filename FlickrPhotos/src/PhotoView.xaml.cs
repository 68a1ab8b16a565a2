/*
 * Shows the current image full screen and lets the user step through images or save one. ShowImage
 * uses the full-size file in the images folder when it exists. Otherwise it shows the item's local
 * copy and, if the network is up, starts a background transfer of the original URL; on completion
 * the file is moved into the images folder and displayed. The app bar buttons are disabled while
 * an image loads and enabled once a source is set. Prev and Next change the current item in
 * ImageManager and show it again; Save stores the displayed bitmap in the media library as a JPEG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using System.IO;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.BackgroundTransfer;
using Extensions = System.Windows.Media.Imaging.Extensions;
using System.Net.NetworkInformation;
using System.Windows.Navigation;

namespace FlickrPhotos
{
    public partial class PhotoView : PhoneApplicationPage
    {
        /// <summary>
        /// A single BitmapImage is kept and given each new image's stream through SetSource.
        /// </summary>
        BitmapImage bitmapImage;
        ImageItem item;
        /// <summary>
        /// When true, ShowImage shows the local copy without starting a network download.
        /// </summary>
        bool loadFromNetworkFailed;

        public PhotoView()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The current item is read on every navigation here, so a selection made on another
            // page is picked up.
            item = ImageManager.Instance.GetCurrentItem();

            ShowImage();
        }

        private void ShowImage()
        {
            try
            {
                // The buttons stay disabled if no file can be shown, because the exception skips
                // SetImageSource's re-enable.
                EnableApplicationButtons(false);

                var localPath = item.LocalPath;
                // The full-size path is derived from the original URL; the completed transfer is
                // moved to this same path.
                var fullFilePath = FileHelper.GetFullImagesPath(item.OriginalUrl);

                if (FileHelper.Exists(fullFilePath))
                {
                    SetImageSource(fullFilePath);
                }
                else
                {
                    // If the local copy is missing, this throws before any download starts, and
                    // the catch below shows the error.
                    SetImageSource(localPath);

                    if (!loadFromNetworkFailed && NetworkInterface.GetIsNetworkAvailable())
                    {
                        DownloadWithBTS();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.StackTrace, e.Message, MessageBoxButton.OK);
            }
        }

        private void SetImageSource(string imagePath)
        {
            // The explicit check raises FileNotFoundException carrying the path, which the
            // callers' catch blocks show or log.
            if (!FileHelper.Exists(imagePath))
            {
                throw new FileNotFoundException(imagePath);
            }
            using (Stream stream = FileHelper.ReadMemoryStream(imagePath))
            {
                if (bitmapImage == null)
                {
                    bitmapImage = new BitmapImage();
                }

                bitmapImage.SetSource(stream);

                stream.Close();
            }
            // The buttons are enabled only after decoding succeeds, so Save never runs before a
            // bitmap exists.
            EnableApplicationButtons(true);

            image1.Source = bitmapImage;
        }

        private void DownloadWithBTS()
        {
            // Every pending request for the app is removed first, so opening another image cancels
            // the download started for the previous one.
            ClearBTSRequests();
            ProgressIndicator.Maximum = 100;
            ProgressIndicator.Value = 0;
            ProgressIndicator.IsIndeterminate = false;
            ProgressIndicator.Visibility = Visibility.Visible;
            BackgroundTransferRequest transferRequest =
                new BackgroundTransferRequest(new Uri(item.OriginalUrl, UriKind.Absolute));

            // The file is first downloaded to a separate path; the completion handler then moves
            // it into the images folder.
            transferRequest.DownloadLocation =
                new Uri(FileHelper.GetBTSDownloadPath(item.OriginalUrl), UriKind.Relative);

            // Without this preference the transfer would wait for Wi-Fi and external power.
            transferRequest.TransferPreferences = TransferPreferences.AllowCellularAndBattery;

            transferRequest.TransferProgressChanged += (object sender, BackgroundTransferEventArgs e) =>
                {
                    // For example, 512 of 2048 bytes received sets the bar to 25. When the total
                    // size is not yet known, the bar switches to indeterminate instead.
                    if (e.Request.TotalBytesToReceive > 0)
                    {
                        ProgressIndicator.IsIndeterminate = false;
                        ProgressIndicator.Value = (100 * e.Request.BytesReceived) / (double)e.Request.TotalBytesToReceive;
                    }
                    else
                    {
                        ProgressIndicator.IsIndeterminate = true;
                    }
                };

            transferRequest.TransferStatusChanged += (object sender, BackgroundTransferEventArgs e) =>
                {
                    // Only the final Completed state is handled here. A transfer that failed also
                    // ends as Completed, so the HTTP status decides between success and failure.
                    if (e.Request.TransferStatus != TransferStatus.Completed)
                        return;

                    // 206 (partial content) is accepted as success along with 200.
                    if (e.Request.TransferStatus == TransferStatus.Completed && e.Request.StatusCode != 200 && e.Request.StatusCode != 206)
                    {
                        // Save response codes in the log file
                        Log.Add(
                            "BTS Download - StatusCode: " + e.Request.StatusCode + "\r\nException: "
                            + e.Request.TransferError.Message);
                        ProgressIndicator.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        Log.Add("Image Donwloaded using BTS");
                        ProgressIndicator.Visibility = Visibility.Collapsed;

                        try
                        {
                            // Move to main images folder
                            FileHelper.MoveToImagesFolder(item.OriginalUrl);

                            // After the move the full-size file exists, so the next ShowImage for
                            // this item loads it directly.
                            var fullImagePath = FileHelper.GetFullImagesPath(item.OriginalUrl);
                            SetImageSource(fullImagePath);
                        }
                        catch (Exception ex)
                        {
                            Log.Add("BTS Download Copy Failed. \r\nException: " + ex.Message);
                            Log.Debug(ex);
                        }
                    }
                };

            // Start the download and process the response
            try
            {
                // A failure to add the request is only written to the debug log.
                BackgroundTransferService.Add(transferRequest);
            }
            catch (Exception e)
            {
                Log.Debug(e);
            }
        }


        private void ClearBTSRequests()
        {
            // The Service Can Store Up-to 25 Requests Per App And We Might Reach The Quota Exceeded Exception
            try
            {
                var transfers = BackgroundTransferService.Requests;
                // ToList takes a copy, so removing requests does not change the collection being
                // enumerated.
                foreach (BackgroundTransferRequest r in transfers.ToList())
                {
                    BackgroundTransferService.Remove(r);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Exception: " + e);
            }
        }

        private void DownloadWithImageSource()
        {
            bitmapImage = new BitmapImage(new Uri(item.OriginalUrl, UriKind.Absolute));
            bitmapImage.ImageFailed += (object sender, ExceptionRoutedEventArgs e) =>
            {
                loadFromNetworkFailed = false;
                this.Dispatcher.BeginInvoke(ShowImage);
            };

            bitmapImage.ImageOpened += (object sender, RoutedEventArgs e) =>
            {
                try
                {
                    if (bitmapImage != null)
                    {
                        var wb = new WriteableBitmap(bitmapImage);
                        using (MemoryStream stream = new MemoryStream())
                        {
                            wb.SaveJpeg(stream, wb.PixelWidth, wb.PixelHeight, 0, 100);
                            stream.Position = 0;
                            FileHelper.WriteStream(FileHelper.GetFullImagesPath(item.OriginalUrl), stream);

                            stream.Close();
                        }

                        EnableApplicationButtons(true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug(ex);

                    loadFromNetworkFailed = true;
                    this.Dispatcher.BeginInvoke(ShowImage);
                }
            };
        }

        private void EnableApplicationButtons(bool enabled)
        {
            foreach (var button in this.ApplicationBar.Buttons)
            {
                (button as Microsoft.Phone.Shell.ApplicationBarIconButton).IsEnabled = enabled;
            }
        }

        private void OnPrevClick(object sender, EventArgs e)
        {
            // The current item is changed in ImageManager itself, so ShowImage and Save both
            // follow the new selection.
            item = ImageManager.Instance.GetPrevItem();
            ShowImage();
        }

        private void OnNextClick(object sender, EventArgs e)
        {
            item = ImageManager.Instance.GetNextItem();
            ShowImage();
        }

        private void OnSaveClick(object sender, EventArgs e)
        {
            EnableApplicationButtons(false);

            try
            {
                // Save takes the item from ImageManager, which Prev and Next keep in step with the
                // image on screen.
                var imageItem = ImageManager.Instance.GetCurrentItem();

                if (bitmapImage != null)
                {
                    // The displayed bitmap is re-encoded at its full size, with orientation 0 and
                    // quality 100.
                    var wb = new WriteableBitmap(bitmapImage);
                    using (MemoryStream stream = new MemoryStream())
                    {
                        wb.SaveJpeg(stream, wb.PixelWidth, wb.PixelHeight, 0, 100);
                        stream.Position = 0;

                        MediaLibrary library = new MediaLibrary();
                        var filePath = FileHelper.GetFullImagesPath(imageItem.OriginalUrl);
                        var tempFile = FileHelper.GetValidFileName(imageItem.OriginalUrl);
                        // The first argument is the name given in the media library. If neither
                        // file exists, nothing is saved and the throw skips the message below.
                        if (FileHelper.Exists(filePath))
                        {
                            library.SavePicture(filePath, stream);
                        }
                        else if (FileHelper.Exists(tempFile))
                        {
                            library.SavePicture(tempFile, stream);
                        }
                        else
                        {
                            throw new FileNotFoundException(tempFile);
                        }

                        stream.Close();
                    }

                    MessageBox.Show("Saved to PhotoHub");
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged, and the buttons below are enabled again in every
                // case.
                Log.Debug(ex);
            }

            EnableApplicationButtons(true);
        }


        private void OnImageTap(object sender, GestureEventArgs e)
        {
            NavigationService.GoBack();
        }
    }
}
