/*
 * Writes timestamped lines to a log file. Initialize names the file and the folder it lives in,
 * creating the folder when it is missing; the file is opened for appending and shared, so another
 * instance of the program may write to it too. Before Initialize the calls write nothing.
 * Messages given with arguments are formatted with string.Format; a message alone is written as is.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace AppsCommon.Logging
{
	/// <summary>
	/// Static application log
	/// </summary>
	public static class Log
	{
		/// <summary>
		/// Opens (or creates) the log file name.log in folder
		/// </summary>
		/// <param name="name">the log file name, without extension</param>
		/// <param name="folder">the folder for the log file</param>
		public static void Initialize(string name, string folder)
		{
			if (!Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}

			FileStream stream = new FileStream(Path.Combine(folder, name + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

			lock (sync)
			{
				if (writer != null)
				{
					writer.Dispose();
				}

				writer = new StreamWriter(stream, Encoding.UTF8);
				writer.AutoFlush = true;
			}
		}

		public static void LogInformation(string message)
		{
			Write("INFO", message);
		}

		public static void LogInformation(string format, params object[] args)
		{
			Write("INFO", Format(format, args));
		}

		public static void LogWarning(string message)
		{
			Write("WARN", message);
		}

		public static void LogError(string message)
		{
			Write("ERROR", message);
		}

		public static void LogError(string format, params object[] args)
		{
			Write("ERROR", Format(format, args));
		}

		public static void LogError(string message, Exception e)
		{
			Write("ERROR", message + Environment.NewLine + e);
		}

		public static void LogError(Exception e)
		{
			Write("ERROR", Convert.ToString(e, CultureInfo.InvariantCulture));
		}

		public static void LogError(Exception e, string message)
		{
			Write("ERROR", message + Environment.NewLine + e);
		}

		private static string Format(string format, object[] args)
		{
			if (args == null || args.Length == 0)
			{
				return format;
			}

			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		private static void Write(string level, string message)
		{
			lock (sync)
			{
				if (writer == null)
				{
					return;
				}

				writer.WriteLine("{0} [{1}] {2}: {3}",
								 DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
								 Thread.CurrentThread.ManagedThreadId,
								 level,
								 message);
			}
		}

		private static readonly object sync = new object();
		private static StreamWriter writer;
	}
}
