using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using FlickrPhotos;
using Microsoft.Phone.BackgroundTransfer;
using WindowsPhone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-in phone with one app installed, on a cleared isolated store; Do types commands
    /// as a user would and returns what the phone printed meanwhile.
    /// </summary>
    public sealed class PhoneSession : IDisposable
    {
        readonly StringWriter screen = new StringWriter();

        public PhoneSession(Assembly app)
        {
            if (app == typeof(FlickrPhotos.App).Assembly)
                ImageManager.Instance.Clear();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (string file in store.GetFileNames("*"))
                    store.DeleteFile(file);
                string root = (string)typeof(IsolatedStorageFile).GetProperty("RootDirectory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(store);
                foreach (string folder in store.GetDirectoryNames("*"))
                    Directory.Delete(Path.Combine(root, folder), true);
            }
            Phone = new Emulator(app, screen);
        }

        public Emulator Phone { get; private set; }

        public string Do(params string[] commands)
        {
            int start = screen.GetStringBuilder().Length;
            foreach (string command in commands)
                Phone.Execute(command);
            lock (screen)
                return screen.GetStringBuilder().ToString(start, screen.GetStringBuilder().Length - start);
        }

        /// <summary>
        /// Lets the transfers in flight end first, so that none writes into the next test's store.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < 50 && BackgroundTransferService.Requests.Any(); i++)
                Thread.Sleep(100);
            Phone.Execute("exit");
        }
    }

    /// <summary>
    /// stubs/FlickrServer, started once in this process on a free loopback port; the proxy setting
    /// points the code's fixed Flickr addresses at it, or at a port where nothing answers.
    /// </summary>
    public static class FlickrStandIn
    {
        static readonly Lazy<int> port = new Lazy<int>(Start);

        public static void Up()
        {
            PointProxyAt(port.Value);
        }

        public static void Down()
        {
            PointProxyAt(FreePort());
        }

        public static void PointProxyAt(int proxyPort)
        {
            HttpClient.DefaultProxy = WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxyPort);
        }

        public static byte[] Photo(string id)
        {
            return File.ReadAllBytes(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "photos"), id + "_*.jpg")[0]);
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        static int Start()
        {
            int free = FreePort();
            MethodInfo main = Assembly.Load("FlickrServer").EntryPoint;
            new Thread(() => main.Invoke(null, new object[] { new[] { "--urls", "http://127.0.0.1:" + free } })) { IsBackground = true }.Start();
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", free))
                        return free;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("The Flickr stand-in did not start");
        }
    }
}
