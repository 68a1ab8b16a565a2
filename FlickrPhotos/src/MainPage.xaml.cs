/*
 * Runs the start page, which shows the app's log and the status of two background agents. Each
 * construction removes and re-adds the periodic tile-update task and the resource-intensive
 * download task. On first load the page pins a secondary tile and asks for lock-screen provider
 * access. While the page is shown, a one-second timer rereads the log on a pool thread and hands
 * the status and log refresh to the UI thread. A launch from the secondary tile jumps once to
 * PhotoView. Menu handlers run the agent work by hand, open the photo list, clear the log or
 * compose a report with device details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using System.Text;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Tasks;
using Windows.Phone.System.UserProfile;
using System.Threading;
using Microsoft.Phone.Info;
namespace FlickrPhotos
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Set on the first tile launch, so that coming back to this page does not redirect to
        /// PhotoView again.
        /// </summary>
        bool launchedFromTile = false;
        /// <summary>
        /// Used only to run the agent's work from the menu buttons instead of waiting for the
        /// scheduler.
        /// </summary>
        PhotoUpdaterAgent agent = new PhotoUpdaterAgent();
        /// <summary>
        /// Last log text shown. RefreshLog compares against it to skip rebuilding the list when the
        /// file has not changed.
        /// </summary>
        string logContent;
        /// <summary>
        /// Null whenever the page is not shown. OnNavigatedFrom and OnPhotosClick both dispose and
        /// clear it.
        /// </summary>
        Timer timer;

        public MainPage()
        {
            InitializeComponent();
            UpdateAgentsStatus();
            this.Loaded += OnMainPageLoaded;
            // Re-registering on every construction moves both tasks' expiration 14 days forward
            // from now.
            EnableAgents();  
        }

        private void UpdateAgentsStatus()
        {
            // A null or empty status means the agent has recorded no run, and it is shown as
            // "Never run".
            string status = Log.GetIdleAgentStatus();
            IdleAgentStatus.Text = string.Format("[Idle]Photo Download Agent: {0}",
                string.IsNullOrEmpty(status) ? "Never run" : status);

            status = Log.GetPeriodicAgentStatus();
            PeriodicAgentStatus.Text = string.Format("[Periodic]Tile Update Agent: {0}",
                string.IsNullOrEmpty(status) ? "Never run" : status);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The tile created in CheckTile navigates with launcher=tile in its query, which is
            // how a tile launch is recognised.
            if (!launchedFromTile && e.Uri.ToString().Contains("launcher=tile"))
            {
                launchedFromTile = true;
                // The redirect needs both a current image and at least one recorded periodic run;
                // otherwise the page stays put.
                if (ImageManager.Instance.GetCurrentItem() != null
                    && !string.IsNullOrEmpty(Log.GetPeriodicAgentStatus()))
                {
                    this.NavigationService.Navigate(new Uri("/PhotoView.xaml", UriKind.Relative));
                }
            }

            // Start the timer after 1 sec
            timer = new Timer(TimerCallback, null, 1000, 1000);

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // The timer runs only while the page is shown; OnNavigatedTo starts a new one on
            // return.
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
            base.OnNavigatedFrom(e);
        }

        private void OnMainPageLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooking means that a second Loaded, such as after navigating back, does not repeat
            // the tile check or the access request.
            this.Loaded -= OnMainPageLoaded;
            CheckTile();

            UpdateAgentsStatus();
            RefreshLog(Log.ReadLogFile());

            // RequestProvider is async void, so loading does not wait for the user's answer to the
            // lock-screen prompt.
            RequestProvider();
        }

        private async void RequestProvider()
        {
            try
            {
                var result = await LockScreenManager.RequestAccessAsync();
                Log.Add("Wallpaper provider: {0}", result.ToString());
            }
            catch (Exception)
            {
                // Ignore if we're unable to access lockscreen API
            }
        }

        private void RefreshLog(string content)
        {
            // Null content leaves the list as it is, and identical content skips the rebuild.
            if (content != null && logContent != content)
            {
                logContent = content;
                lbLog.Items.Clear();
                // Each line is inserted at index 0, so the newest line, which is last in the file,
                // shows first. For example, "a\nb\n" lists b then a, and RemoveEmptyEntries drops
                // the empty piece after the final newline.
                foreach (var log in content.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    lbLog.Items.Insert(0, log);
                }
            }
        }

        private void CheckTile()
        {
            try
            {
                int tilesCount = 0;
                // ActiveTiles can only be enumerated, so the tiles are counted by walking it. The
                // tile is created only when exactly one tile is listed, meaning just the app's own
                // tile, so the secondary tile is pinned at most once.
                foreach (var activeTile in ShellTile.ActiveTiles)
                {
                    tilesCount++;
                }

                if (tilesCount == 1)
                {
                    // The box only informs the user: it offers a single OK button and no choice.
                    MessageBox.Show("We will change LockScreen Wallpaper and create tile",
                        "Ask for permission", MessageBoxButton.OK);
                    ShellTile.Create(new Uri("/MainPage.xaml?launcher=tile", UriKind.Relative), new StandardTileData
                    {
                        Title = "FlickrPhotos",
                        BackContent = "Wait for idle agent to run",
                    });
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.StackTrace, e.Message, MessageBoxButton.OK);
            }
        }

        #region Schedule Agents

        private void EnableAgents()
        {
            try
            {
                // Each task is removed before it is added, because adding a name that is already
                // registered fails.
                var oldTask = ScheduledActionService.Find(PhotoUpdaterAgent.UpdateAgentName);
                if (oldTask != null)
                {
                    ScheduledActionService.Remove(PhotoUpdaterAgent.UpdateAgentName);
                }
                var task = new Microsoft.Phone.Scheduler.PeriodicTask(PhotoUpdaterAgent.UpdateAgentName);

                task.Description = "Periodic";
                task.ExpirationTime = DateTime.Now.AddDays(14);
                ScheduledActionService.Add(task);
                Log.Debug("Added ScheduledTask");

                var oldIdleTask = ScheduledActionService.Find(PhotoUpdaterAgent.DownloadAgentName);
                if (oldIdleTask != null)
                {
                    ScheduledActionService.Remove(PhotoUpdaterAgent.DownloadAgentName);
                }

                // The help text in OnHelpClick describes the conditions under which the scheduler
                // runs this idle task.
                var idleTask = new Microsoft.Phone.Scheduler.ResourceIntensiveTask(PhotoUpdaterAgent.DownloadAgentName);
                idleTask.Description = "Idle";
                idleTask.ExpirationTime = DateTime.Now.AddDays(14);
                ScheduledActionService.Add(idleTask);

                Log.Debug("Added DownloadIdleAgent");

            }
            catch (Exception e)
            {
                // A failure while adding the periodic task also skips adding the idle task,
                // because both share this single try.
                MessageBox.Show(e.StackTrace, e.Message, MessageBoxButton.OK);
            }
        }

        #endregion

        private void TimerCallback(object state)
        {
            // The file is read on the timer's pool thread so the I/O stays off the UI thread. The
            // controls are then updated through the Dispatcher because they belong to the UI
            // thread.
            var content = Log.ReadLogFile();
            this.Dispatcher.BeginInvoke(() =>
            {
                UpdateAgentsStatus();
                RefreshLog(content);
            });
        }


        private void OnIdleDownloadAgentClick(object sender, EventArgs e)
        {
            agent.DownloadPhoto();
        }

        private void OnPeriodicUpdateAgentClick(object sender, EventArgs e)
        {
            agent.UpdateTile();
            // The tile is updated before the wallpaper, in that order, as one manual run of the
            // periodic work.
            agent.UpdateWallpaper();
        }

        private void OnPhotosClick(object sender, EventArgs e)
        {
            if (ImageManager.Instance.GetCurrentItem() == null)
            {
                MessageBox.Show("Please wait for the idle agent to download all the photos", "No photos", MessageBoxButton.OK);
                return;
            }
            // The timer is disposed here and set to null, so the OnNavigatedFrom that follows
            // skips its own dispose.
            timer.Dispose();
            timer = null;
            this.NavigationService.Navigate(new Uri("/PhotoList.xaml", UriKind.Relative));
        }

        private void OnClearLogClick(object sender, EventArgs e)
        {
            Log.ClearLogFile();
            RefreshLog(Log.ReadLogFile());
        }

        private void OnReportClick(object sender, EventArgs e)
        {
            try
            {
                var emailComposeTask = new EmailComposeTask();

                emailComposeTask.To = "reports@example.com";
                emailComposeTask.Subject = "[GBA Selfhost]Flickr Photo Report";
                // Log lines end in \n, so they are converted to \r\n for the email body.
                emailComposeTask.Body = GetDeviceInfo() + "\r\n\r\n" + Log.ReadLogFile().Replace("\n", "\r\n");
                emailComposeTask.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButton.OK);
            }
        }

        private void OnHelpClick(object sender, EventArgs e)
        {
            MessageBox.Show("This app uses:\n1) IdleAgent to download the flickr photos (when your device is on A/C, WiFi connected and ScreenLock for 10mins)\n2) PeriodicAgent to update the tiles using the downloaded photos (every 30mins)\n\nYou can also manully run these agents in the menu", "Help", MessageBoxButton.OK);
        }

        private string GetDeviceInfo()
        {
            StringBuilder info = new StringBuilder();

            info.AppendLine(GetDeviceInfo("DeviceManufacturer"));
            info.AppendLine(GetDeviceInfo("DeviceFirmwareVersion"));
            info.AppendLine(string.Format("DeviceType={0}", Microsoft.Devices.Environment.DeviceType.ToString()));
            info.AppendLine(string.Format("NetworkConnected={0}", NetworkInterface.GetIsNetworkAvailable().ToString()));
            info.AppendLine(string.Format("NetworkType={0}", Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType.ToString()));
            info.AppendLine(GetDeviceInfo("DeviceName"));
            info.AppendLine(GetDeviceInfo("DeviceUniqueId"));
            info.AppendLine(GetDeviceInfo("DeviceHardwareVersion"));
            info.AppendLine(GetDeviceInfo("DeviceTotalMemory"));
            info.AppendLine(GetDeviceInfo("ApplicationCurrentMemoryUsage"));
            info.AppendLine(GetDeviceInfo("ApplicationPeakMemoryUsage"));

            return info.ToString();
        }

        /// <summary>
        /// Only string values are printed. A missing property, or a value of any other type, gives
        /// "name=N/A".
        /// </summary>
        private string GetDeviceInfo(string name)
        {
            object value = null;
            if (DeviceExtendedProperties.TryGetValue(name, out value))
            {
                var strValue = value as string;
                if (strValue != null)
                {
                    return string.Format("{0}={1}", name, strValue);
                }
            }

            return string.Format("{0}=N/A", name);
        }
    }
}
