using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using Utilities.Configs;

namespace Utilities
{
	/// <summary>
	/// Process-wide logging facade over a named log4net repository, with optional queued writing
	/// and scheduled deletion of old log files.
	/// </summary>
	public class LogHelper
	{
		private static LogHelper instance = null;
		private Thread LogWriteThread;
		private static System.Timers.Timer DeleteLogTimer;
		private static List<LogDeletionInfo> LogsToDelete = new List<LogDeletionInfo>();

		public static string LogRepositoryName = "Utilities.Log";

		/// <summary>
		/// log4net配置文件路径，默认为程序目录下的log4net.config
		/// </summary>
		public static string log4netConfigFile = AppDomain.CurrentDomain.BaseDirectory + "/log4net.config";
		/// <summary>
		/// 是否定时删除旧的日志文件
		/// </summary>
		public static bool DeleteLogRegularly { get; set; } = true;
		/// <summary>
		/// 删除旧日志文件的间隔，默认每小时一次，单位毫秒
		/// </summary>
		public static int DeleteLogInterval { get; set; } = 60 * 60 * 1000;
		/// <summary>
		/// 是否异步记录日志
		/// </summary>
		public static bool AsyncLog = false;
		/// <summary>
		/// 是否对日志内容进行加密
		/// </summary>
		public static bool EncryptLog = false;
		/// <summary>
		/// 日志加密的密钥，8个ASCII字符
		/// </summary>
		public static string EncryptKey = "CHANGEME";

		public event EventHandler<LogWrittenEventArgs> LogWritten;

		private static readonly object initLock = new object();

		private static readonly Dictionary<LogLevel, string> LoggerName = new Dictionary<LogLevel, string>
		{
			{ LogLevel.Info, "InfoLog" },
			{ LogLevel.Exception, "ExceptionLog" },
			{ LogLevel.Debug, "DebugLog" }
		};


		private bool CanWriteLog { get; set; } = true;
		private readonly object _logLock = new object();
		private readonly BlockingCollection<LogData> LogDataBufferCol = new BlockingCollection<LogData>();

		/// <summary>
		/// Created lazily under initLock; every access takes the lock.
		/// </summary>
		public static LogHelper Instance
		{
			get
			{
				lock (initLock)
				{
					if (instance == null)
					{
						instance = new LogHelper();
					}
					return instance;
				}
			}
		}

		private LogHelper()
		{
			// The repository is created and configured only once per process, and
			// ConfigureAndWatch reloads it whenever the config file changes.
			if (!log4net.LogManager.GetAllRepositories().Any(rp => rp.Name == LogRepositoryName))
			{
				var rep = log4net.LogManager.CreateRepository(LogRepositoryName);
				log4net.Config.XmlConfigurator.ConfigureAndWatch(rep, new FileInfo(log4netConfigFile));
			}
			// AsyncLog is read here only at construction; if it is switched on later, WriteLog
			// starts the writer thread on first use.
			if (AsyncLog) InitLogWriteThread();
		}

		private void InitLogWriteThread()
		{
			LogWriteThread = new Thread(WriteBufferedLog);
			LogWriteThread.IsBackground = true;
			LogWriteThread.Start();
		}
		/// <summary>
		/// Take blocks until an entry is queued. Any exception is swallowed with a 10 ms pause, so
		/// one failing entry does not end the writer thread.
		/// </summary>
		private void WriteBufferedLog()
		{
			while (CanWriteLog)
			{
				try
				{
					var log = LogDataBufferCol.Take();
					WriteLogCore(log.LogLevel, log.Message, log.AddLineFeed);
					// In async mode, LogWritten handlers run on this background thread, not the
					// caller's.
					RaiseLogWritten(log.Message, log.LogLevel);
				}
				catch
				{
					Thread.Sleep(10);
				}
			}
		}

		/// <summary>
		///  记录异常，自动提取异常信息
		/// </summary>
		/// <param name="ex"></param>
		public static void Exception(Exception ex = null)
		{
			Exception(string.Empty, ex);
		}
		/// <summary>
		/// 记录异常
		/// </summary>
		/// <param name="message">补取附加信息</param>
		/// <param name="ex">指定异常则记录异常栈，如果为null，则忽略异常</param>
		public static void Exception(string message, Exception ex = null)
		{
			// A null ex still leaves a trailing newline after the message.
			Instance.WriteLog(LogLevel.Exception, message + Environment.NewLine + (ex?.ToString()));
		}
		/// <summary>
		/// 记录一条Info消息
		/// </summary>
		/// <param name="message"></param>
		public static void Info(string message)
		{
			Instance.WriteLog(LogLevel.Info, message);
		}

		/// <summary>
		/// 记录一条调试消息
		/// </summary>
		/// <param name="message"></param>
		public static void Debug(string message)
		{
			Instance.WriteLog(LogLevel.Debug, message);
		}
		/// <summary>
		/// 输出调用者信息，写入日志
		/// </summary>
		/// <param name="message"></param>
		/// <param name="logLevel"></param>
		/// <param name="memberName"></param>
		public static void LogCaller(string message = null, LogLevel logLevel = LogLevel.Debug, [CallerMemberName] string memberName = "")
		{
			Instance.WriteLog(logLevel, string.Format("{0} {1}", memberName, message));
		}
		/// <summary>
		/// 写一条日志
		/// </summary>
		/// <param name="logLevel">日志级别</param>
		/// <param name="message">日志信息</param>
		/// <param name="addLineFeed">是否需要在最后加上换行</param>
		public void WriteLog(LogLevel logLevel, string message, bool addLineFeed = true)
		{
			if (!AsyncLog)
			{
				// The lock covers only the write, so slow LogWritten handlers never hold up other
				// writers.
				lock (_logLock)
				{
					WriteLogCore(logLevel, message, addLineFeed);
				}
				RaiseLogWritten(message, logLevel);
			}
			else
			{
				lock (_logLock)
				{
					if (LogWriteThread == null) InitLogWriteThread();
				}
				// The call returns before the entry is written; the unbounded queue keeps entries
				// in order for the single writer thread.
				LogDataBufferCol.Add(new LogData(logLevel, message, addLineFeed));
			}
		}

		private class LogData
		{
			public LogLevel LogLevel { get; set; }
			public string Message { get; set; }
			public bool AddLineFeed { get; set; }
			public LogData(LogLevel logLevel, string message, bool addLineFeed)
			{
				LogLevel = logLevel;
				Message = message;
				AddLineFeed = addLineFeed;
			}
		}

		private void WriteLogCore(LogLevel logLevel, string message, bool addLineFeed = true)
		{
			// Encryption runs before the line feed is appended, so the newline stays outside the
			// ciphertext.
			if (EncryptLog) message = StringUtility.DESEncrypt(message, EncryptKey);
			if (addLineFeed) message += Environment.NewLine;
			// A level missing from LoggerName is not written; all three LogLevel values are
			// covered.
			switch (logLevel)
			{
				case LogLevel.Info:
					log4net.LogManager.GetLogger(LogRepositoryName, LoggerName[logLevel]).Info(message);
					break;
				case LogLevel.Exception:
					log4net.LogManager.GetLogger(LogRepositoryName, LoggerName[logLevel]).Error(message);
					break;
				case LogLevel.Debug:
					log4net.LogManager.GetLogger(LogRepositoryName, LoggerName[logLevel]).Debug(message);
					break;
			}
		}
		private void RaiseLogWritten(string message, LogLevel level)
		{
			LogWritten?.Invoke(this, new LogWrittenEventArgs(message, level));
		}

		/// <summary>
		/// 按配置删除旧日志文件，并不会删除目录
		/// </summary>
		/// <param name="config">日志删除配置，包含日志路径、保留天数和搜索文件名</param>
		public static void DeleteLogFile(LogDeleteConfig config)
		{
			// A null config or a null path list does nothing.
			if (config?.LogPathes != null)
			{
				foreach (var path in config.LogPathes)
					DeleteLogFile(path, config.ReserveDays, config.SearchPattern, true);
			}
		}
		public static void DeleteLogFile(string[] pathes, int reserveDays, string searchPattern = "*", bool recursive = true)
		{
			foreach (var path in pathes)
				DeleteLogFile(path, reserveDays, searchPattern, recursive);
		}
		public static void DeleteLogFile(string path, int reserveDays, string searchPattern = "*", bool recursive = true)
		{
			// A reserveDays of 0 or less puts the cutoff at or after now, so practically every
			// matching file qualifies.
			DeleteLogFile(new LogDeletionInfo(path, TimeSpan.FromDays(reserveDays), searchPattern, recursive));
		}
		public static void DeleteLogFile(string path, DateTime timeBefore, string searchPattern = "*", bool recursive = true)
		{
			// Only files written strictly before timeBefore are deleted.
			DeleteLogFile(path, fi => fi.LastWriteTime < timeBefore, searchPattern, recursive);
		}

		/// <summary>
		/// 删除日志文件
		/// </summary>
		/// <param name="path">日志文件位置</param>
		/// <param name="canDelete">指定删除文件的条件，比较文件的修改时间或创建时间。比如：比保留日志日期早的文件</param>
		/// <param name="searchPattern">搜索文件名，支持通配符。例如："*.log"的话就会搜索后缀名为log的文件</param>
		/// <param name="recursive">是否递归搜索子目录下的文件</param>
		public static void DeleteLogFile(string path, Func<FileInfo, bool> canDelete, string searchPattern = "*", bool recursive = true)
		{
			DeleteLogFile(new LogDeletionInfo(path, canDelete, searchPattern, recursive));
		}
		public static void DeleteLogFile(LogDeletionInfo logInfo)
		{
			DeleteLogFileCore(logInfo);
			// The rule runs once immediately, then is kept for every later timer tick.
			if (DeleteLogRegularly)
			{
				lock (LogsToDelete)
				{
					// Contains uses value equality, so a repeated rule is not scheduled twice.
					if (!LogsToDelete.Contains(logInfo)) LogsToDelete.Add(logInfo);
					// The timer is created once with the interval in effect at that moment; later
					// changes to DeleteLogInterval do not reach it.
					if (DeleteLogTimer == null)
					{
						DeleteLogTimer = new System.Timers.Timer(DeleteLogInterval);
						DeleteLogTimer.Elapsed += DeleteLogTimer_Elapsed;
						DeleteLogTimer.Start();
					}
				}
			}
		}
		private static void DeleteLogTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Holding the list lock during the pass makes a concurrent DeleteLogFile wait instead
			// of changing the list mid-iteration.
			lock (LogsToDelete)
			{
				foreach (var log in LogsToDelete)
					DeleteLogFileCore(log);
			}
		}

		private static void DeleteLogFileCore(LogDeletionInfo info)
		{
			try
			{
				// A missing directory is skipped silently. Any other error is logged and ends this
				// pass for that rule.
				if (!Directory.Exists(info.Path)) return;
				var files = Directory.GetFiles(info.Path, info.SearchPattern, info.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
				foreach (var file in files)
				{
					var fi = new FileInfo(file);
					if (CanDelete(fi, info))
					{
						fi.Delete();
						Info("[DeleteLogFile] \"" + file + "\" deleted");
					}
				}
			}
			catch (Exception ex)
			{
				Exception($"[DeleteLogFile] path={info.Path}, searchPattern={info.SearchPattern}, recursive={info.Recursive}", ex);
			}
		}
		private static bool CanDelete(FileInfo file, LogDeletionInfo info)
		{
			// ReserveTime takes precedence over CanDelete. For example, 7 days deletes files last
			// written more than 168 hours ago. With both null, the call throws and the exception
			// is logged by the caller's catch.
			if (info.ReserveTime != null) return file.LastWriteTime < (DateTime.Now - info.ReserveTime.Value);
			return info.CanDelete(file);
		}

		/// <summary>
		/// 删除文件的信息和规则
		/// <para>Path、SearchPattern、Recursive不可空</para>
		/// 方法集：
		/// <code>
		/// DeleteLogFile(LogDeleteConfig config)
		/// DeleteLogFile(string[] pathes, int reserveDays, string searchPattern = "*", bool recursive = true)
		/// DeleteLogFile(string path, int reserveDays, string searchPattern = "*", bool recursive = true)
		/// DeleteLogFile(string path, DateTime timeBefore, string searchPattern = "*", bool recursive = true)
		/// DeleteLogFile(string path, Func<FileInfo, bool> canDelete, string searchPattern = "*", bool recursive = true)
		/// DeleteLogFile(LogDeletionInfo logInfo)
		/// </code>
		/// </summary>
		public class LogDeletionInfo : IEquatable<LogDeletionInfo>
		{
			/// <summary>
			/// 路径，必须为非空字符串，使用绝对路径
			/// </summary>
			public string Path { get; set; }
			/// <summary>
			/// 搜索文件名，支持通配符，例如："*.log"的话就会搜索后缀名为log的文件
			/// </summary>
			public string SearchPattern { get; set; }
			/// <summary>
			/// 文件保留期，当文件最后写入时间在距离现在（DateTime.Now - ReserveTime）之前时删除
			/// </summary>
			public TimeSpan? ReserveTime { get; set; }
			/// <summary>
			/// 是否递归搜索子目录下的文件
			/// </summary>
			public bool Recursive { get; set; }
			/// <summary>
			/// 删除文件的条件，比较文件的修改时间或创建时间。比如：比保留日志日期早的文件，使用这种形式，保留期和指定删除的条件只能指定一个。
			/// </summary>
			public Func<FileInfo, bool> CanDelete { get; set; }

			/// <summary>
			/// Leaves ReserveTime and CanDelete unset; each public constructor sets exactly one of
			/// them.
			/// </summary>
			private LogDeletionInfo(string path, string searchPattern = "*", bool recursive = true)
			{
				Path = path;
				SearchPattern = searchPattern;
				Recursive = recursive;
			}

			/// <summary>
			/// 构造一个删除文件的信息和规则
			/// <para>Path、SearchPattern、Recursive不可空</para>
			/// 方法集：
			/// <code>
			/// DeleteLogFile(LogDeleteConfig config)
			/// DeleteLogFile(string[] pathes, int reserveDays, string searchPattern = "*", bool recursive = true)
			/// DeleteLogFile(string path, int reserveDays, string searchPattern = "*", bool recursive = true)
			/// DeleteLogFile(string path, DateTime timeBefore, string searchPattern = "*", bool recursive = true)
			/// DeleteLogFile(string path, Func<FileInfo, bool> canDelete, string searchPattern = "*", bool recursive = true)
			/// DeleteLogFile(LogDeletionInfo logInfo)
			/// </code>
			/// </summary>
			/// <param name="path">路径，必须为非空字符串，使用绝对路径</param>
			/// <param name="canDelete">删除文件的条件，比较文件的修改时间或创建时间。比如：比保留日志日期早的文件，使用这种形式，保留期和指定删除的条件只能指定一个。</param>
			/// <param name="searchPattern">搜索文件名，支持通配符，例如："*.log"的话就会搜索后缀名为log的文件</param>
			/// <param name="recursive">是否递归搜索子目录下的文件</param>
			public LogDeletionInfo(string path, Func<FileInfo, bool> canDelete, string searchPattern = "*", bool recursive = true)
				: this(path, searchPattern, recursive)
			{
				CanDelete = canDelete;
			}
			/// <summary>
			/// 构造一个删除文件的信息和规则
			/// <para>Path、SearchPattern、Recursive不可空</para>
			/// 方法集：
			/// <code>
			/// DeleteLogFile(LogDeleteConfig config)
			/// DeleteLogFile(string[] pathes, int reserveDays, string searchPattern = "*", bool recursive = true)
			/// DeleteLogFile(string path, int reserveDays, string searchPattern = "*", bool recursive = true)
			/// DeleteLogFile(string path, DateTime timeBefore, string searchPattern = "*", bool recursive = true)
			/// DeleteLogFile(string path, Func<FileInfo, bool> canDelete, string searchPattern = "*", bool recursive = true)
			/// DeleteLogFile(LogDeletionInfo logInfo)
			/// </code>
			/// </summary>
			/// <param name="path">路径，必须为非空字符串，使用绝对路径</param>
			/// <param name="reserveTime">文件保留时间，只删除文件的LastWriteTime与当前时间差大于reserveTime的文件</param>
			/// <param name="searchPattern">搜索文件名，支持通配符，例如："*.log"的话就会搜索后缀名为log的文件</param>
			/// <param name="recursive">是否递归搜索子目录下的文件</param>
			public LogDeletionInfo(string path, TimeSpan reserveTime, string searchPattern = "*", bool recursive = true)
				: this(path, searchPattern, recursive)
			{
				ReserveTime = reserveTime;
			}

			public override bool Equals(object obj)
			{
				return Equals(obj as LogDeletionInfo);
			}

			/// <summary>
			/// Delegates compare by target and method, so a lambda that captures its own values
			/// counts as a distinct rule.
			/// </summary>
			public bool Equals(LogDeletionInfo other)
			{
				return other != null &&
					   Path == other.Path &&
					   ReserveTime == other.ReserveTime &&
					   EqualityComparer<Func<FileInfo, bool>>.Default.Equals(CanDelete, other.CanDelete) &&
					   SearchPattern == other.SearchPattern &&
					   Recursive == other.Recursive;
			}

			/// <summary>
			/// Combines the same five fields as Equals, so equal rules share a hash.
			/// </summary>
			public override int GetHashCode()
			{
				int hashCode = -697498217;
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Path);
				hashCode = hashCode * -1521134295 + ReserveTime.GetHashCode();
				hashCode = hashCode * -1521134295 + EqualityComparer<Func<FileInfo, bool>>.Default.GetHashCode(CanDelete);
				hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SearchPattern);
				hashCode = hashCode * -1521134295 + Recursive.GetHashCode();
				return hashCode;
			}

			/// <summary>
			/// Goes through EqualityComparer so that null operands compare without throwing.
			/// </summary>
			public static bool operator ==(LogDeletionInfo left, LogDeletionInfo right)
			{
				return EqualityComparer<LogDeletionInfo>.Default.Equals(left, right);
			}
			public static bool operator !=(LogDeletionInfo left, LogDeletionInfo right)
			{
				return !(left == right);
			}
		}
	}
}
