/*
 * Writes timestamped messages to the console; Add also appends them to a log file in isolated
 * storage. It names the storage files shared with the rest of the code and reads and writes the
 * log and two agent status files through FileHelper, so each access takes that file's GlobalLock.
 */
using System;
using System.IO.IsolatedStorage;

namespace FlickrPhotos
{
	public static class Log
	{
        public const string LogFile = "Log.txt";
		public const string ImageListFile = "ImageManager.txt";
		public const string ImageIndexFile = "ImageIndex.txt";
        public const string IdleAgentStatusFile = "IdleAgentStatus.txt";
        public const string PeriodicAgentStatusFile = "PeriodicAgentStatus.txt";
		
		public static void Debug(Exception ex)
		{
			// The message and stack trace are joined with no separator.
			Debug(ex.Message + ex.StackTrace);
		}
		
		public static void Debug(string format, params object[] args)
		{
			Debug(string.Format(format, args));
		}
    	
		public static void Debug(string message)
		{
			// Prefixes month-day hour:minute:second, each field zero-padded to two digits, reading
			// DateTime.Now separately for each field.
			message = string.Format("{0:00}-{1:00} {2:00}:{3:00}:{4:00}>{5}", DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, message);
			System.Console.WriteLine("[FlickrPhotos] {0}", message);
		}

		public static void Add(string format, params object[] args)
		{
			Add(string.Format(format, args));
		}
		
		public static void Add(string message)
		{
			// Same prefix as Debug; the timestamped text is both appended to the log file and
			// printed.
			message = string.Format("{0:00}-{1:00} {2:00}:{3:00}:{4:00}>{5}", DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, message);
			AddToLogFile(message);				
			System.Console.WriteLine("[FlickrPhotos] {0}", message);
		}		

		public static void AddToLogFile(string content)
		{
			// The trailing newline keeps one message per line in the file.
			FileHelper.AppendFile(LogFile, content + "\n");
		}
		
		public static string ReadLogFile()
		{
			return FileHelper.ReadFile(LogFile);
		}
		
        public static string GetIdleAgentStatus()
        {
            return FileHelper.ReadFile(IdleAgentStatusFile);
        }
		
		public static string GetPeriodicAgentStatus()
        {
            return FileHelper.ReadFile(PeriodicAgentStatusFile);
        }
		
        public static void SetIdleAgentStatus(string content)
        {
            FileHelper.WriteFile(IdleAgentStatusFile, content);
        }

		public static void SetPeriodicAgentStatus(string content)
        {
            FileHelper.WriteFile(PeriodicAgentStatusFile, content);
        }
	
        
		/// <summary>
		/// Overwrites the log with empty content rather than deleting the file.
		/// </summary>
		public static void ClearLogFile()
		{
			FileHelper.WriteFile(LogFile, string.Empty);
		}			
	}
}
