/*
 * Sets up the phone application and its root frame, and reports failures. The constructor hooks
 * the unhandled-exception handler, loads the XAML and creates the frame; when a debugger is
 * attached it also turns on the frame-rate counter and stops the phone from idling. The frame is
 * built early but becomes the RootVisual only after its first navigation, when a one-shot handler
 * removes itself. Navigation failures and unhandled exceptions break into an attached debugger,
 * and unhandled exceptions also show their message and stack trace.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace FlickrPhotos
{
    public partial class App : Application
    {
        /// <summary>
        /// Guards InitializePhoneApplication so that a repeated call does not build a second frame
        /// or subscribe the handlers twice.
        /// </summary>
        private bool phoneApplicationInitialized = false;

        public App()
        {
            UnhandledException += Application_UnhandledException;

            InitializeComponent();

            InitializePhoneApplication();

            if (Debugger.IsAttached)
            {
                Application.Current.Host.Settings.EnableFrameRateCounter = true;
                // With idle detection off, the app keeps running when the screen would otherwise
                // lock, so a debugging session is not cut short.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        public PhoneApplicationFrame RootFrame { get; private set; }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
        }

        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
            // The box is shown whether or not a debugger is attached; the break only comes first.
            MessageBox.Show(e.ExceptionObject.StackTrace, e.ExceptionObject.Message, MessageBoxButton.OK);
        }

        #region Phone application initialization

        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            RootFrame = new PhoneApplicationFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Showing the frame only after its first navigation means it already holds a page when
            // it becomes visible.
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // The handler unhooks itself so that later navigations skip this step.
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
