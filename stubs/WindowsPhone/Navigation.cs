// Stands in for the phone's page navigation (System.Windows.Navigation, PhoneApplicationFrame,
// PhoneApplicationPage): a frame that makes a new page for each XAML file it navigates to, keeps
// the pages left behind for Back, and calls each page as it is left and entered.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using WindowsPhone;

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    /// <summary>
    /// This holds only Cancel, where the phone's event data also names the target Uri and the
    /// NavigationMode.
    /// </summary>
    public class NavigatingCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class NavigationContext
    {
        internal NavigationContext(Uri uri)
        {
            QueryString = new Dictionary<string, string>();
            string text = uri.OriginalString;
            int query = text.IndexOf('?');
            if (query < 0)
                return;
            foreach (string pair in text.Substring(query + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                QueryString[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            }
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    /// <summary>
    /// As on the phone, a navigation asked for by the app happens after the work in hand.
    /// </summary>
    public sealed class NavigationService
    {
        readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            frame.Dispatcher.BeginInvoke(() => frame.Navigate(source));
            return true;
        }

        public void GoBack()
        {
            // With no page to go back to, the phone throws InvalidOperationException from GoBack.
            // Here the queued call only tells the page it is being left for the outside, and
            // nothing reaches the caller.
            frame.Dispatcher.BeginInvoke(() => frame.GoBack());
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : UserControl
    {
        public ApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        internal Uri Uri { get; set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }
    }

    public class PhoneApplicationFrame : FrameworkElement
    {
        /// <summary>
        /// This stack is private, so the frame here offers no CanGoBack, BackStack or
        /// RemoveBackEntry as the phone's frame does.
        /// </summary>
        readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();
        static readonly Uri External = new Uri("app://external/");

        public PhoneApplicationFrame()
        {
            Emulator.Current.Frame = this;
        }

        public PhoneApplicationPage Content { get; private set; }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return Content != null ? new FrameworkElement[] { Content } : new FrameworkElement[0]; }
        }

        internal void Navigate(Uri uri)
        {
            PhoneApplicationPage page;
            if (Content != null)
            {
                var leaving = new NavigatingCancelEventArgs();
                Content.OnNavigatingFrom(leaving);
                if (leaving.Cancel)
                    return;
            }
            try
            {
                page = Emulator.Current.CreatePage(uri);
            }
            catch (Exception ex)
            {
                if (NavigationFailed != null)
                    NavigationFailed(this, new NavigationFailedEventArgs(ex));
                throw;
            }
            page.Uri = uri;
            page.NavigationContext = new NavigationContext(uri);
            page.NavigationService = new NavigationService(this);
            if (Content != null)
            {
                Content.OnNavigatedFrom(new NavigationEventArgs(uri));
                backStack.Push(Content);
            }
            Show(page);
        }

        /// <summary>
        /// False when there is no page to go back to: Back then leaves the app.
        /// </summary>
        internal bool GoBack()
        {
            Uri target = backStack.Count > 0 ? backStack.Peek().Uri : External;
            var leaving = new NavigatingCancelEventArgs();
            Content.OnNavigatingFrom(leaving);
            if (leaving.Cancel)
                return true;
            Content.OnNavigatedFrom(new NavigationEventArgs(target));
            if (backStack.Count == 0)
                return false;
            Show(backStack.Pop());
            return true;
        }

        void Show(PhoneApplicationPage page)
        {
            Content = page;
            page.Parent = this;
            var e = new NavigationEventArgs(page.Uri);
            page.OnNavigatedTo(e);
            if (Navigated != null)
                Navigated(this, e);
            Dispatcher.BeginInvoke(page.RaiseLoaded);
        }
    }
}
