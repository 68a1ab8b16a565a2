using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FlickrPhotos;
using Microsoft.Phone.Scheduler;
using WorkTime;
using Xunit;

namespace Tests
{
    public class AgentTests
    {
        /// <summary>
        /// Reads a whole isolated-storage file as bytes, so a download can be compared byte for
        /// byte with FlickrStandIn.Photo. FileMode.Open makes a missing file throw, which fails the
        /// test rather than comparing empty content.
        /// </summary>
        static byte[] Stored(string name)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var file = store.OpenFile(name, FileMode.Open))
            using (var bytes = new MemoryStream())
            {
                file.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        [Fact]
        public void WorkTimeAgentToastsOnlyWorkingItemsWithTheReminderOn()
        {
            using (var phone = new PhoneSession(typeof(WorkTime.App).Assembly))
            {
                phone.Do("open");
                using (var db = new WorkItemDataContext())
                {
                    // The three items cover both conditions for a toast: only Report is Working
                    // and has the reminder on. Silent lacks the reminder, and Paused is Holding.
                    db.WorkItems.InsertOnSubmit(new WorkItemEntity { Name = "Report", Status = Status.Working, EnableCheckOutToastReminder = true });
                    db.WorkItems.InsertOnSubmit(new WorkItemEntity { Name = "Silent", Status = Status.Working });
                    db.WorkItems.InsertOnSubmit(new WorkItemEntity { Name = "Paused", Status = Status.Holding, EnableCheckOutToastReminder = true });
                    db.SubmitChanges();
                }

                string printed = phone.Do("agent WorkTimePeriodicAgent");

                // Exactly one printed line may start with [toast], so a toast for Silent or Paused
                // fails here even when the one for Report is right.
                Assert.Single(printed.Split('\n'), l => l.StartsWith("[toast]"));
                Assert.Contains("[toast] Check-in Reminder: Work item 'Report' -> /WorkItem.xaml?name=Report", printed);
                Assert.Contains("[agent] WorkTimePeriodicAgent: completed", printed);
            }
        }

        [Fact]
        public void IdleAgentStoresEveryThumbnailOfTheList()
        {
            FlickrStandIn.Up();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open");

                Assert.Contains("[agent] Idle: completed", phone.Do("agent Idle"));

                // The list file holds one line per photo, with its fields split by \r and the
                // title first. RemoveEmptyEntries drops the empty piece after the last \n.
                string[] list = FileHelper.ReadFile(Log.ImageListFile).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(new[] { "Morning Fog", "Harbour Lights", "Meadow" }, list.Select(l => l.Split('\r')[0]));
                Assert.Equal(FlickrStandIn.Photo("5002"), Stored(@"\Shared\ShellContent\farm1.static.flickr.com.1.5002_e5f6a7b8_z.jpg"));
                // The idle agent's status must parse as a time written less than a minute before
                // this check.
                Assert.True(DateTime.Now - DateTime.Parse(Log.GetIdleAgentStatus()) < TimeSpan.FromMinutes(1));
                string log = Log.ReadLogFile();
                string[] steps = { "Found 3 photos", "Photo downloaded, 2 left", "Photo downloaded, 1 left", "Photo downloaded, 0 left", "Download completed" };
                // The steps pass only if their positions in the log, as found, equal the same
                // positions sorted, that is, if they appear in this order. The log is the failure
                // message.
                Assert.True(steps.Select(s => log.IndexOf(s)).SequenceEqual(steps.Select(s => log.IndexOf(s)).OrderBy(i => i)), log);
                // This is needed beside the order check: a missing step gives -1, which sorts
                // first, so the check above would still pass if the first step were absent.
                Assert.DoesNotContain(-1, steps.Select(s => log.IndexOf(s)));
            }
        }

        [Fact]
        public void IdleAgentLogsTheSearchErrorAndCompletesWhenFlickrIsDown()
        {
            FlickrStandIn.Down();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                phone.Do("open");

                Assert.Contains("[agent] Idle: completed", phone.Do("agent Idle"));

                // With the service down, the agent must still report completed; the failure shows
                // only as Search error in the log.
                Assert.Contains("Search error", Log.ReadLogFile());
            }
        }

        [Fact]
        public void PeriodicAgentShowsTheNextPhotoOnEveryTileAndTheLockScreen()
        {
            FlickrStandIn.Up();
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                // The idle run fills the list with three photos first, so the periodic run has
                // something to show.
                phone.Do("open", "agent Idle");

                string printed = phone.Do("agent Periodic", "start");

                // The shown photo is Harbour Lights, index 1 of Morning Fog, Harbour Lights and
                // Meadow, which matches the index file checked below. Two tile lines must carry
                // its thumbnail.
                Assert.Equal(2, printed.Split('\n').Count(l => l.StartsWith("tile \"Harbour Lights\"") && l.Contains(@"image isostore:\Shared\ShellContent\farm1.static.flickr.com.1.5002_e5f6a7b8_z.jpg")));
                Assert.Contains("lock screen: ms-appdata:///Local/Shared/ShellContent/farm1.static.flickr.com.1.5002_e5f6a7b8_z.jpg", printed);
                Assert.Contains("UpdateWallpaper:", Log.ReadLogFile());
                Assert.Equal("1", FileHelper.ReadFile(Log.ImageIndexFile));
                // Two more runs step the index from 1 to 2, then wrap from the last of three
                // photos back to 0.
                phone.Do("agent Periodic", "agent Periodic");
                Assert.Equal("0", FileHelper.ReadFile(Log.ImageIndexFile));
            }
        }

        [Fact]
        public void PeriodicAgentWithoutPhotosOrLockScreenShowsNoPhoto()
        {
            using (var phone = new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                // The agent runs straight away with no launch, so there is no photo list and no
                // lock-screen access. Run must still return true within its 25-second limit and
                // leave the NoPhoto tile.
                Assert.True(new PhotoUpdaterAgent().Run(new PeriodicTask(PhotoUpdaterAgent.UpdateAgentName), TimeSpan.FromSeconds(25)));

                Assert.Contains("tile \"NoPhoto\"", phone.Do("start"));
                Assert.Contains("Not a Wallpaper provider!", Log.ReadLogFile());
            }
        }

        [Fact]
        public void ImageManagerRules()
        {
            using (new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                ImageManager images = ImageManager.Instance;
                Assert.True(images.Add("A", "u", "http://farm1.static.flickr.com/1/1_a_z.jpg", "http://farm1.static.flickr.com/1/1_a.jpg"));
                // A second Add with the same thumbnail URL is refused, even though its title and
                // full-size URL differ.
                Assert.False(images.Add("A again", "u", "http://farm1.static.flickr.com/1/1_a_z.jpg", "http://other"));
                images.Add("B", "u", "http://farm1.static.flickr.com/1/2_b_z.jpg", "http://farm1.static.flickr.com/1/2_b.jpg");
                images.Add("C", "u", "http://farm1.static.flickr.com/1/3_c_z.jpg", "http://farm1.static.flickr.com/1/3_c.jpg");
                images.SetCurrentImage(images.GetAllItems()[0]);

                // With A current, the previous item wraps round to C. Each call moves the current
                // item, so next from C wraps to A and then gives B.
                Assert.Equal("C", images.GetPrevItem().Title);
                Assert.Equal("A", images.GetNextItem().Title);
                Assert.Equal("B", images.GetNextItem().Title);
                images.Save();
                string list = FileHelper.ReadFile(Log.ImageListFile);
                images.Clear();
                // A line of four \r-separated fields is appended after the saved list. The Load
                // below must not turn it into an item.
                FileHelper.WriteFile(Log.ImageListFile, list + "four\rfields\ronly\rhere\n");
                // Index 1 picks B, the second of the three items loaded.
                FileHelper.WriteFile(Log.ImageIndexFile, "1");
                images.Load();

                Assert.Equal(new[] { "A", "B", "C" }, images.GetAllItems().Select(i => i.Title));
                Assert.Equal("B", images.GetCurrentItem().Title);
                Assert.Equal(@"\Shared\ShellContent\farm1.static.flickr.com.1.2_b_z.jpg", images.GetCurrentItem().LocalPath);
            }
        }

        [Fact]
        public void ThumbnailDownloadsGoOnAfterACancelledAndAFailedOne()
        {
            // A listener that is started but never accepts gives a proxy that never answers. Port
            // 0 lets the system pick a free port.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            using (var completed = new ManualResetEvent(false))
            {
                ImageManager images = ImageManager.Instance;
                // The handler captures completed, which is disposed at the end of the using, so it
                // is removed again in finally.
                ImageManager.PhotoDownloadCompletedCallback done = ex => completed.Set();
                images.OnPhotoDownloadCompleted += done;
                try
                {
                    FlickrStandIn.PointProxyAt(((IPEndPoint)silent.LocalEndpoint).Port);
                    images.Add("Meadow", "u", "http://farm1.static.flickr.com/1/5003_c9d0e1f2_z.jpg", "http://farm1.static.flickr.com/1/5003_c9d0e1f2.jpg");
                    // This first download hangs on the silent proxy, and Clear is called while it
                    // runs. The pause and the Reset drop any completion signalled by that run, so
                    // the wait below counts only the second batch.
                    images.DownloadImages();
                    images.Clear();
                    Thread.Sleep(500);
                    completed.Reset();

                    FlickrStandIn.Up();
                    images.Add("Gone", "u", "http://farm1.static.flickr.com/1/9999_00000000_z.jpg", "http://farm1.static.flickr.com/1/9999_00000000.jpg");
                    images.Add("Meadow", "u", "http://farm1.static.flickr.com/1/5003_c9d0e1f2_z.jpg", "http://farm1.static.flickr.com/1/5003_c9d0e1f2.jpg");
                    images.DownloadImages();

                    Assert.True(completed.WaitOne(TimeSpan.FromSeconds(10)));
                    Assert.False(FileHelper.Exists(@"\Shared\ShellContent\farm1.static.flickr.com.1.9999_00000000_z.jpg"));
                    Assert.Equal(FlickrStandIn.Photo("5003"), Stored(@"\Shared\ShellContent\farm1.static.flickr.com.1.5003_c9d0e1f2_z.jpg"));
                }
                finally
                {
                    images.OnPhotoDownloadCompleted -= done;
                    silent.Stop();
                }
            }
        }

        [Fact]
        public void FlickrReportsAReplyMissingAnAttributeAsAnErrorWithNoItems()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // The thread accepts one client and reads until the blank line that ends the request
            // headers. It then answers with a photo element lacking an attribute the reader needs.
            // It runs in the background, so a client that never connects cannot keep the process
            // alive.
            new Thread(() =>
            {
                using (TcpClient client = server.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    var request = new StringBuilder();
                    var buffer = new byte[4096];
                    while (!request.ToString().Contains("\r\n\r\n"))
                        request.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                    string body = "<rsp stat=\"ok\"><photos><photo id=\"1\" owner=\"o\" secret=\"s\" server=\"1\" farm=\"1\"/></photos></rsp>";
                    // Content-Length can be body.Length because ASCII gives one byte per
                    // character.
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                    stream.Write(reply, 0, reply.Length);
                }
            }) { IsBackground = true }.Start();
            FlickrStandIn.PointProxyAt(((IPEndPoint)server.LocalEndpoint).Port);
            // Starts non-null, so the Assert.Null below shows that the callback really passed null
            // items.
            FlickrItem[] items = new FlickrItem[0];
            Exception error = null;
            using (var answered = new ManualResetEvent(false))
            {
                new Flickr().InterestingnessGetListAsync((i, ex) => { items = i; error = ex; answered.Set(); });
                Assert.True(answered.WaitOne(TimeSpan.FromSeconds(10)));
            }
            server.Stop();

            Assert.Null(items);
            Assert.NotNull(error);
        }

        [Fact]
        public void FileHelperReadsNoFileAsNull()
        {
            using (new PhoneSession(typeof(FlickrPhotos.App).Assembly))
            {
                // A file that does not exist reads as null, not as an empty string.
                Assert.Null(FileHelper.ReadFile("missing.txt"));
            }
        }
    }
}
