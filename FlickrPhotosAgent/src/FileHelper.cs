using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace FlickrPhotos
{
	public static class FileHelper
	{
		/// <summary>
		/// Folder under the store root that GetFullImagesPath places files in; MoveToImagesFolder
		/// creates it when it is absent.
		/// </summary>
		const string ImagesFolder = "FullImages";
		
		/// <summary>
		/// Returns true only when DeleteFile completed; an exception from the lock, the store or
		/// the delete gives false.
		/// </summary>
		public static bool Delete(string filename)
		{
			Log.Debug("Delete({0})", filename);
			try {
				using (GlobalLock lockObj = new GlobalLock(filename))
				using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
				{
					store.DeleteFile(filename);
				}
				return true;
			}
			catch (Exception ex) {
				Log.Debug(ex);
				return false;
			}
		}
		
		/// <summary>
		/// FileMode.Create truncates an existing file, so the content replaces whatever was there;
		/// a failure is logged and not reported to the caller.
		/// </summary>
		public static void WriteFile(string filename, string content)
		{
			Log.Debug("WriteFile({0})", filename);
			try {
				using (GlobalLock lockObj = new GlobalLock(filename))
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				using (Stream stream = new IsolatedStorageFileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, store))
				using (StreamWriter writer = new StreamWriter(stream))
				{
					writer.Write(content);					
					writer.Close();
					stream.Close();
				}
			}
			catch (Exception ex) {
				Log.Debug(ex);
			}
		}
		
		/// <summary>
		/// Returns null both when the file is absent and when reading fails, so callers cannot tell
		/// those cases apart; an existing empty file yields an empty string.
		/// </summary>
		public static string ReadFile(string filename)
		{
			Log.Debug("ReadFile({0})", filename);
			string content = null;
			try {
				using (GlobalLock lockObj = new GlobalLock(filename))
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				{
					if (store.FileExists(filename))
					{
						using (Stream stream = new IsolatedStorageFileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, store))
						using (StreamReader reader = new StreamReader(stream))
						{
							content = reader.ReadToEnd();
							reader.Close();
							stream.Close();
						}
					}
				}
			}
			catch (Exception ex) {
				Log.Debug(ex);
			}
			return content;
		}
		
		/// <summary>
		/// FileMode.Append creates the file if needed and writes at its end; Log.AddToLogFile
		/// relies on this to build up entries.
		/// </summary>
		public static void AppendFile(string filename, string content)
		{
			Log.Debug("AppendFile({0})", filename);
			try {
				using (GlobalLock lockObj = new GlobalLock(filename))
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				using (Stream stream = new IsolatedStorageFileStream(filename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, store))
				using (StreamWriter writer = new StreamWriter(stream))
				{
					writer.Write(content);					
					writer.Close();
					stream.Close();		
				}
			}
			catch (Exception ex) {
				Log.Debug(ex);
			}
		}

		/// <summary>
		/// Copies the source in 2048-byte chunks until Read returns 0; the source stream is only
		/// read and is not closed here.
		/// </summary>
		public static void WriteStream(string filename, Stream stream)
		{
			Log.Debug("WriteStream({0})", filename);
			byte[] buffer = new byte[2048];			
			try {
				using (GlobalLock lockObj = new GlobalLock(filename))
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())
				using (Stream outStream = new IsolatedStorageFileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, store))
				{
					int count = stream.Read(buffer, 0, buffer.Length);
					while (count > 0) {
						outStream.Write(buffer, 0, count);
						count = stream.Read(buffer, 0, buffer.Length);
					}
					outStream.Close();
				}
			}
			catch (Exception ex) {
				Log.Debug(ex);
			}
		}

		/// <summary>
		/// Copies the whole file into a new MemoryStream and returns it; returns null when the file
		/// is missing or any step throws.
		/// </summary>
		public static MemoryStream ReadMemoryStream(string filename)
		{
			Log.Debug("ReadMemoryStream({0})", filename);
			byte[] buffer = new byte[2048];			
			try {
				using (GlobalLock lockObj = new GlobalLock(filename))
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())			
				{
					if (store.FileExists(filename))
					{
						using (Stream inStream = new IsolatedStorageFileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, store))
						{
							MemoryStream outStream = new MemoryStream();
							int count = inStream.Read(buffer, 0, buffer.Length);
							while (count > 0) {
								outStream.Write(buffer, 0, count);
								count = inStream.Read(buffer, 0, buffer.Length);
							}
							inStream.Close();
							// Rewinding lets the caller read from the start; left at the end, its
							// first read would return nothing.
							outStream.Position = 0;
							return outStream;
						}
					}
				}		
			}
			catch (Exception ex) {
				Log.Debug(ex);	
			}
			return null;
		}
				
		/// <summary>
		/// Takes no GlobalLock, unlike the other members; a false result also covers any exception.
		/// </summary>
		public static bool Exists(string filename)
		{
			Log.Debug("Exists({0})", filename);
			try {
				using (var store = IsolatedStorageFile.GetUserStoreForApplication())		
				{
					return store.FileExists(filename);
				}		
			}
			catch (Exception ex) {
				Log.Debug(ex);	
				return false;
			}
		}
		
		public static string GetValidFileName(string url)
		{
			return @"\Shared\ShellContent\" + url.Replace("http://", string.Empty).Replace('/', '.').Replace('*', '.').Replace('?', '.');			
		}
		
		/// <summary>
		/// Same flattening as GetValidFileName, placed under the transfers folder;
		/// MoveToImagesFolder reads the downloaded file from this path.
		/// </summary>
		public static string GetBTSDownloadPath(string url)
		{
			return @"\Shared\Transfers\" + url.Replace("http://", string.Empty).Replace('/', '.').Replace('*', '.').Replace('?', '.');
		}
		
		/// <summary>
		/// Same flattening rooted at ImagesFolder, e.g.
		/// "\FullImages\farm1.static.flickr.com.2.3_4.jpg".
		/// </summary>
		public static string GetFullImagesPath(string url)
		{
			return @"\" + ImagesFolder + @"\" + url.Replace("http://", string.Empty).Replace('/', '.').Replace('*', '.').Replace('?', '.');
		}
		
		/// <summary>
		/// Expects a file at GetBTSDownloadPath(url); exceptions are not caught here, unlike the
		/// rest of the class.
		/// </summary>
		public static void MoveToImagesFolder(string url)
		{
			using (var store = IsolatedStorageFile.GetUserStoreForApplication())
			{
				if (!store.DirectoryExists(ImagesFolder))
				{
					store.CreateDirectory(ImagesFolder);
				}
				string btsDownloadPath = GetBTSDownloadPath(url);
				string fullImagesPath = GetFullImagesPath(url);
				// CopyFile with two arguments throws when the destination exists, so an earlier
				// copy is deleted first.
				if (store.FileExists(fullImagesPath))
				{
					store.DeleteFile(fullImagesPath);
				}
				// Copy followed by delete acts as a move; if the copy throws, the source stays
				// where it is.
				store.CopyFile(btsDownloadPath, fullImagesPath);
				store.DeleteFile(btsDownloadPath);
			}
		}
	}
}
