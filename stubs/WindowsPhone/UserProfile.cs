// Stands in for the phone's lock screen (Windows.Phone.System.UserProfile).
using System;
using System.Linq;
using System.Threading.Tasks;
using WindowsPhone;

namespace Windows.Phone.System.UserProfile
{
    public enum LockScreenRequestResult
    {
        Denied,
        Granted
    }

    public static class LockScreenManager
    {
        public static bool IsProvidedByCurrentApplication
        {
            get { return Emulator.Current.LockScreenProvider; }
        }

        /// <summary>
        /// The user grants the request of an app whose manifest declares the lock-screen background
        /// extension, and the app becomes the provider.
        /// </summary>
        public static Task<LockScreenRequestResult> RequestAccessAsync()
        {
            bool declared = Emulator.Current.Manifest.Descendants("Extension")
                .Any(e => (string)e.Attribute("ExtensionName") == "LockScreen_Background");
            Emulator.Current.LockScreenProvider |= declared;
            return Task.FromResult(declared ? LockScreenRequestResult.Granted : LockScreenRequestResult.Denied);
        }
    }

    public static class LockScreen
    {
        public static Uri GetImageUri()
        {
            if (!Emulator.Current.LockScreenProvider)
                throw new InvalidOperationException("The app is not the lock screen provider.");
            return Emulator.Current.LockScreenImage;
        }

        public static void SetImageUri(Uri uri)
        {
            if (!Emulator.Current.LockScreenProvider)
                throw new InvalidOperationException("The app is not the lock screen provider.");
            // The lock screen shows an image of the app's package or of its local folder only.
            if (uri.Scheme != "ms-appx" && uri.Scheme != "ms-appdata")
                throw new ArgumentException("The lock screen takes ms-appx:/// and ms-appdata:///Local/ images only: " + uri);
            Emulator.Current.LockScreenImage = uri;
            Emulator.Current.Print("[lock screen] {0}", uri);
        }
    }
}
