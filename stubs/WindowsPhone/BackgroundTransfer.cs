// Stands in for the phone's background transfer service (Microsoft.Phone.BackgroundTransfer): a
// request is an HTTP GET, through the machine's proxy setting, into the app's isolated storage,
// with its progress and its end raised on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Threading.Tasks;
using WindowsPhone;

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferPreferences
    {
        None,
        AllowCellular,
        AllowBattery,
        AllowCellularAndBattery
    }

    /// <summary>
    /// The phone also has waiting and paused statuses; a transfer here never enters them, as it
    /// starts as soon as it is added.
    /// </summary>
    public enum TransferStatus
    {
        None,
        Transferring,
        Completed
    }

    public class BackgroundTransferEventArgs : EventArgs
    {
        internal BackgroundTransferEventArgs(BackgroundTransferRequest request)
        {
            Request = request;
        }

        public BackgroundTransferRequest Request { get; private set; }
    }

    public sealed class BackgroundTransferRequest
    {
        public BackgroundTransferRequest(Uri requestUri)
        {
            RequestUri = requestUri;
        }

        public Uri RequestUri { get; private set; }
        public Uri DownloadLocation { get; set; }
        /// <summary>
        /// Never read here, so any connection serves; on the phone, None holds the transfer until
        /// Wi-Fi and external power are present.
        /// </summary>
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; private set; }
        public long StatusCode { get; private set; }
        public Exception TransferError { get; private set; }
        public long BytesReceived { get; private set; }
        public long TotalBytesToReceive { get; private set; }

        // Set when the app removes the request; a removed request raises nothing more.
        internal bool Removed;

        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;
        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;

        internal async Task Transfer()
        {
            var dispatcher = Emulator.Current.Dispatcher;
            try
            {
                using (var client = new HttpClient())
                using (HttpResponseMessage response = await client.GetAsync(RequestUri, HttpCompletionOption.ResponseHeadersRead))
                {
                    StatusCode = (long)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException("The server answered " + StatusCode + " " + response.ReasonPhrase);
                    TotalBytesToReceive = response.Content.Headers.ContentLength ?? -1;
                    TransferStatus = TransferStatus.Transferring;
                    using (Stream body = await response.Content.ReadAsStreamAsync())
                    using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (var file = store.OpenFile(DownloadLocation.OriginalString, FileMode.Create, FileAccess.Write))
                    {
                        var buffer = new byte[16384];
                        int count;
                        while ((count = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            file.Write(buffer, 0, count);
                            BytesReceived += count;
                            dispatcher.BeginInvoke(() =>
                            {
                                if (!Removed)
                                    Raise(TransferProgressChanged);
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TransferError = ex;
            }
            dispatcher.BeginInvoke(() =>
            {
                if (Removed)
                    return;
                // Completed requests leave the list on their own here; the phone keeps them in
                // Requests until the app calls Remove.
                BackgroundTransferService.Remove(this);
                TransferStatus = TransferStatus.Completed;
                Raise(TransferStatusChanged);
            });
        }

        void Raise(EventHandler<BackgroundTransferEventArgs> handler)
        {
            if (handler != null)
                handler(this, new BackgroundTransferEventArgs(this));
        }
    }

    public static class BackgroundTransferService
    {
        static readonly List<BackgroundTransferRequest> requests = new List<BackgroundTransferRequest>();

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get
            {
                lock (requests)
                {
                    return requests.ToArray();
                }
            }
        }

        public static void Add(BackgroundTransferRequest request)
        {
            lock (requests)
            {
                if (requests.Contains(request))
                    throw new InvalidOperationException("The request has been added already.");
                requests.Add(request);
            }
            Task.Run(request.Transfer);
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            lock (requests)
            {
                requests.Remove(request);
            }
            // This only silences events; the download still writes its file, while the phone
            // cancels a removed transfer.
            request.Removed = true;
        }
    }
}
