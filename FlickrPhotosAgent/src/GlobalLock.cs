/*
 * Serialises access to a named resource across processes with a named Mutex, acquired in the
 * constructor and released in Dispose, so it is meant for a using block.
 */
using System;
using System.Threading;
using System.Security.Cryptography;

namespace FlickrPhotos
{
	public class GlobalLock : IDisposable
	{
		const string LockNamePrefix = "Global__";
		Mutex mutex;
		public GlobalLock(string name)
		{
			// Backslashes become dots because a backslash in a mutex name acts as a namespace
			// separator; file paths would otherwise form invalid names.
			mutex = new Mutex(false, LockNamePrefix + name.Replace("\\", "."));
			try {
				mutex.WaitOne();
			}
			catch (Exception ex) {
				Log.Debug(ex);
			}
		}
		
		public void Dispose()
		{
			mutex.ReleaseMutex();
			mutex.Close();	
		}
	}
}
