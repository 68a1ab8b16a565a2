// Stands in for the phone's shell (Microsoft.Phone.Shell): tiles, toasts, the application bar,
// the system tray and the application's lifetime events. What the phone would show is printed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using WindowsPhone;

namespace Microsoft.Phone.Shell
{
    public class ShellToast
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public Uri NavigationUri { get; set; }

        public void Show()
        {
            Emulator.Current.Print("[toast] {0}: {1} -> {2}", Title, Content, NavigationUri);
        }
    }

    public class StandardTileData
    {
        public string Title { get; set; }
        public Uri BackgroundImage { get; set; }
        public string BackContent { get; set; }
    }

    public class ShellTile
    {
        readonly StandardTileData data = new StandardTileData();

        internal ShellTile(Uri navigationUri, StandardTileData data)
        {
            NavigationUri = navigationUri;
            Update(data);
        }

        public Uri NavigationUri { get; private set; }

        internal StandardTileData Data
        {
            get { return data; }
        }

        /// <summary>
        /// The application's primary tile comes first, then its secondary tiles.
        /// </summary>
        public static IEnumerable<ShellTile> ActiveTiles
        {
            get
            {
                lock (Emulator.Current.Tiles)
                {
                    return Emulator.Current.Tiles.ToList();
                }
            }
        }

        /// <summary>
        /// The phone leaves the app for the Start screen once a tile is created; here the app keeps
        /// running.
        /// </summary>
        public static void Create(Uri navigationUri, StandardTileData initialData)
        {
            lock (Emulator.Current.Tiles)
            {
                if (Emulator.Current.Tiles.Any(t => t.NavigationUri.ToString() == navigationUri.ToString()))
                    throw new InvalidOperationException("Tiles can only be created once for a navigation URI.");
                Emulator.Current.Tiles.Add(new ShellTile(navigationUri, initialData));
            }
        }

        /// <summary>
        /// Only the values that are set change the tile.
        /// </summary>
        public void Update(StandardTileData newData)
        {
            data.Title = newData.Title ?? data.Title;
            data.BackgroundImage = newData.BackgroundImage ?? data.BackgroundImage;
            data.BackContent = newData.BackContent ?? data.BackContent;
        }

        /// <summary>
        /// Any tile is removed here, the primary one included, while the phone throws
        /// InvalidOperationException for the primary tile.
        /// </summary>
        public void Delete()
        {
            lock (Emulator.Current.Tiles)
            {
                Emulator.Current.Tiles.Remove(this);
            }
        }
    }

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        /// <summary>
        /// Activated and Deactivated are never raised by this class, and it keeps no State
        /// dictionary, so leaving and resuming the app is not imitated.
        /// </summary>
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching()
        {
            if (Launching != null)
                Launching(this, new LaunchingEventArgs());
        }

        internal void RaiseClosing()
        {
            if (Closing != null)
                Closing(this, new ClosingEventArgs());
        }
    }

    [ContentProperty("Buttons")]
    public class ApplicationBar
    {
        public ApplicationBar()
        {
            Buttons = new List<object>();
            MenuItems = new List<object>();
        }

        public bool IsVisible { get; set; }
        public bool IsMenuEnabled { get; set; }
        public IList Buttons { get; private set; }
        public IList MenuItems { get; private set; }
    }

    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem()
        {
            IsEnabled = true;
        }

        public string Text { get; set; }
        public bool IsEnabled { get; set; }
        public event EventHandler Click;

        internal void RaiseClick()
        {
            if (Click != null)
                Click(this, EventArgs.Empty);
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }

    public class ProgressIndicator
    {
        public bool IsIndeterminate { get; set; }
        public bool IsVisible { get; set; }
        public string Text { get; set; }
    }

    public static class SystemTray
    {
        /// <summary>
        /// One global indicator here, where the phone sets it per page through
        /// SystemTray.SetProgressIndicator.
        /// </summary>
        public static ProgressIndicator ProgressIndicator { get; set; }
    }
}
