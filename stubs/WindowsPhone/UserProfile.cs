// Stands in for the phone's lock screen (Windows.Phone.System.UserProfile) and the app's local
// folder (Windows.Storage), which is the folder of the app's isolated storage.
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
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
            Emulator.Current.LockScreenImage = uri;
            Emulator.Current.Print("[lock screen] {0}", uri);
        }
    }
}

namespace Windows.Storage
{
    public class StorageFolder
    {
        public string Path { get; internal set; }
    }

    public class ApplicationData
    {
        static readonly ApplicationData current = new ApplicationData();

        public static ApplicationData Current
        {
            get { return current; }
        }

        public StorageFolder LocalFolder
        {
            get
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    var root = typeof(IsolatedStorageFile).GetProperty("RootDirectory", BindingFlags.NonPublic | BindingFlags.Instance);
                    return new StorageFolder { Path = (string)root.GetValue(store) };
                }
            }
        }
    }
}
