using System;
using System.IO;
using System.Linq;
using FlickrPhotos;
using Xunit;

namespace Tests
{
    public class FlickrPhotosTests
    {
        /// <summary>
        /// This is where the viewer keeps the full-size image of photo 5001: the full URL's host
        /// and path joined with dots, under \FullImages.
        /// </summary>
        const string FullImage = @"\FullImages\farm1.static.flickr.com.1.5001_a1b2c3d4.jpg";

        /// <summary>
        /// Counts lines that contain part, so two hits on one line count once.
        /// </summary>
        static int Count(string text, string part)
        {
            return text.Split('\n').Count(l => l.Contains(part));
        }

        [Fact]
        public void LaunchAsksOnceMakesTheTileAndRegistersTheAgents()
        {
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                string printed = phone.Do("open", "start");

                // The permission question must come exactly once on the first launch.
                Assert.Equal(1, Count(printed, "[message] Ask for permission"));
                Assert.Contains("We will change LockScreen Wallpaper and create tile", printed);
                Assert.Contains("[Idle]Photo Download Agent: Never run", printed);
                Assert.Contains("[Periodic]Tile Update Agent: Never run", printed);
                // Once \r is removed, the primary tile's line must end right after its target /,
                // with no back text.
                Assert.Contains("tile \"FlickrPhotos\" -> /\n", printed.Replace("\r", string.Empty));
                // The second tile opens the main page with launcher=tile and carries a back text
                // asking to wait for the idle agent.
                Assert.Contains("tile \"FlickrPhotos\" -> /MainPage.xaml?launcher=tile, back \"Wait for idle agent to run\"", printed);
                // Both agents must expire 14 days from today, by local date.
                string expires = DateTime.Now.AddDays(14).ToString("yyyy-MM-dd");
                Assert.Contains("agent Periodic (PeriodicTask) expires " + expires, printed);
                Assert.Contains("agent Idle (ResourceIntensiveTask) expires " + expires, printed);
                Assert.Contains("Wallpaper provider: Granted", Log.ReadLogFile());

                // Opening again through the tile must not ask again. It must land on the main page
                // with launcher=tile and still print just two FlickrPhotos tile lines.
                printed = phone.Do("open FlickrPhotos", "start");

                Assert.DoesNotContain("[message]", printed);
                Assert.Contains("== /MainPage.xaml?launcher=tile ==", printed);
                Assert.Equal(2, Count(printed, "tile \"FlickrPhotos\""));
            }
        }

        [Fact]
        public void IdleDownloadShowsInTheLogNewestFirstWithoutAnotherCommand()
        {
            FlickrStandIn.Up();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open", "tap run idle agent");

                // No further command is sent, so the page must pick up the agent's result on its
                // own during the wait.
                string printed = phone.Do("wait 2");

                Assert.DoesNotContain("Photo Download Agent: Never run", printed);
                // The log is shown newest first, so the steps appear in reverse of the order the
                // agent wrote them: Download completed, then 0 left, then Found 3 photos.
                Assert.True(printed.IndexOf("Download completed") < printed.IndexOf("Photo downloaded, 0 left"), printed);
                Assert.True(printed.IndexOf("Photo downloaded, 0 left") < printed.IndexOf("Found 3 photos"), printed);
            }
        }

        [Fact]
        public void PeriodicRunPutsAPhotoOnTheTilesAndTheLockScreen()
        {
            FlickrStandIn.Up();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open", "agent Idle");

                string printed = phone.Do("tap run periodic agent");

                // The button runs the periodic agent at once, which puts photo 5002 on the lock
                // screen; the page's status must change within the wait.
                Assert.Contains("[lock screen] ms-appdata:///Local/Shared/ShellContent/farm1.static.flickr.com.1.5002_e5f6a7b8_z.jpg", printed);
                Assert.DoesNotContain("Tile Update Agent: Never run", phone.Do("wait 1.5"));
                printed = phone.Do("start");
                Assert.Equal(2, Count(printed, "tile \"Harbour Lights\""));
            }
        }

        [Fact]
        public void ClearLogHelpAndReport()
        {
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open");

                string printed = phone.Do("tap report");
                Assert.Contains("[mail] To: reports@example.com", printed);
                Assert.Contains("[mail] Subject: [GBA Selfhost]Flickr Photo Report", printed);
                Assert.Contains("DeviceType=Emulator", printed);
                Assert.Contains("DeviceManufacturer=N/A", printed);
                // The log goes into the mail body with its own \r\n line endings.
                Assert.Contains("Wallpaper provider: Granted\r\n", printed);

                Assert.Contains("[message] Help", phone.Do("tap help"));

                printed = phone.Do("tap clear log", "wait 1.5");
                // Clearing must empty the log file itself, not only what the page shows.
                Assert.Equal(string.Empty, Log.ReadLogFile());
                Assert.DoesNotContain("  [0]", printed);
            }
        }

        [Fact]
        public void PhotosBeforeAnyDownloadSaysNoPhotos()
        {
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open");

                string printed = phone.Do("tap photos");

                // With no photos stored, tapping photos shows a message and stays on the main
                // page.
                Assert.Contains("[message] No photos", printed);
                Assert.Contains("== /MainPage.xaml ==", printed);
            }
        }

        [Fact]
        public void PhotoListShowsEveryDownloadedPhotoAndGoesBack()
        {
            FlickrStandIn.Up();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open", "agent Idle");

                Assert.Contains("== /PhotoList.xaml ==", phone.Do("tap photos"));
                string printed = phone.Do("wait 1");

                // Each of the three photos is printed as an image with its byte count, and one of
                // them must have the length of photo 5002.
                Assert.Equal(3, Count(printed, "<image "));
                Assert.Contains("<image " + FlickrStandIn.Photo("5002").Length + " bytes>", printed);
                Assert.Contains("== /MainPage.xaml ==", phone.Do("tap back"));
            }
        }

        [Fact]
        public void ViewerFetchesTheFullImageOnceThenPrefersIt()
        {
            FlickrStandIn.Up();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open", "agent Idle", "tap photos", "wait 1");

                // The first list item is photo 5001. The viewer must show an image of that photo's
                // length at once, before the full image arrives.
                string printed = phone.Do("tap lbInterestPhoto 0");

                Assert.Contains("== /PhotoView.xaml ==", printed);
                Assert.Contains("image1: <image " + FlickrStandIn.Photo("5001").Length + " bytes>", printed);
                phone.Do("wait 1");
                // After the wait, the full image must be at FullImage, with nothing left at the
                // transfer's download path.
                Assert.True(FileHelper.Exists(FullImage));
                Assert.False(FileHelper.Exists(FileHelper.GetBTSDownloadPath("http://farm1.static.flickr.com/1/5001_a1b2c3d4.jpg")));
                Assert.Contains("== /PhotoList.xaml ==", phone.Do("tap image1"));

                // Overwriting the stored full image with the 4 bytes of "full" shows which copy
                // the viewer uses. It must print an image of 4 bytes, and the log must still hold
                // a single BTS download.
                FileHelper.WriteFile(FullImage, "full");
                printed = phone.Do("tap lbInterestPhoto 0", "wait 1");

                Assert.Contains("image1: <image 4 bytes>", printed);
                Assert.Equal(1, Count(Log.ReadLogFile(), "Image Donwloaded using BTS"));
            }
        }

        [Fact]
        public void ViewerStepsThroughThePhotosAndSavesTheOneShown()
        {
            FlickrStandIn.Up();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open", "agent Idle", "tap photos", "wait 1", "tap lbInterestPhoto 0", "wait 1");

                // Prev from the first photo wraps to the last, 5003, and next from there wraps
                // back to 5001.
                Assert.Contains("<image " + FlickrStandIn.Photo("5003").Length + " bytes>", phone.Do("tap prev", "wait 1"));
                Assert.Contains("<image " + FlickrStandIn.Photo("5001").Length + " bytes>", phone.Do("tap next"));
                string printed = phone.Do("tap save");

                Assert.Contains("Saved to PhotoHub", printed);
                // The saved path follows the 31-character prefix "[media library] picture saved: "
                // and must hold the bytes of photo 5001.
                string saved = printed.Split('\n').Single(l => l.StartsWith("[media library] picture saved: ")).Substring(31).Trim();
                Assert.Equal(FlickrStandIn.Photo("5001"), File.ReadAllBytes(saved));
            }
        }

        [Fact]
        public void SecondaryTileOpensTheViewerOnTheCurrentPhoto()
        {
            FlickrStandIn.Up();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open", "agent Idle", "tap run periodic agent");

                // After a periodic run, open FlickrPhotos lands on the viewer showing photo 5002
                // rather than on the main page reached in the launch test. Back then returns to
                // MainPage.xaml?launcher=tile.
                string printed = phone.Do("open FlickrPhotos");

                Assert.Contains("== /PhotoView.xaml ==", printed);
                Assert.Contains("<image " + FlickrStandIn.Photo("5002").Length + " bytes>", printed);
                Assert.Contains("== /MainPage.xaml?launcher=tile ==", phone.Do("back"));
            }
        }

        [Fact]
        public void FailedTransferIsLoggedAndTheThumbnailStays()
        {
            FlickrStandIn.Up();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open", "agent Idle", "tap photos", "wait 1");
                // The service goes down only after the list is on the phone, so the thumbnails are
                // stored but the full-size transfer fails.
                FlickrStandIn.Down();

                string printed = phone.Do("tap lbInterestPhoto 0", "wait 1");

                Assert.Contains("image1: <image " + FlickrStandIn.Photo("5001").Length + " bytes>", printed);
                // The failed transfer must be logged with status code 0, the viewer must keep the
                // thumbnail, and no full image may be saved.
                Assert.Contains("BTS Download - StatusCode: 0", Log.ReadLogFile());
                Assert.False(FileHelper.Exists(FullImage));
            }
        }
    }
}
