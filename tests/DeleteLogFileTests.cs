/*
 * Checks log-file deletion against real temporary folders. Each test builds files with backdated
 * write times, calls a DeleteLogFile overload and asserts which files remain. The cases cover the
 * config, day-count, cut-off date and predicate overloads, search patterns with and without
 * recursion, and missing inputs. They also cover the timer that keeps deleting after a call. Every
 * folder has a GUID name, so tests never share one, and each folder is removed at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Utilities.Configs;
using Xunit;

namespace Utilities.Tests
{
	public class DeleteLogFileTests
	{
		private static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DeleteLogFileTests", Guid.NewGuid().ToString())).FullName;
		}

		/// <summary>
		/// Creates the parent folder so that names with a subfolder work, then backdates the last
		/// write time by daysOld days, which is the age the deletion compares.
		/// </summary>
		private static string CreateFile(string folder, string name, int daysOld)
		{
			var path = Path.Combine(folder, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, name);
			File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
			return path;
		}

		[Fact]
		public void EachOverloadDeletesOldFilesAndKeepsNewerOnes()
		{
			// Each folder gets a 10-day-old and a 1-day-old file, and every call below uses a
			// 5-day cut-off, so only old.log should be deleted.
			var folders = Enumerable.Range(0, 5).Select(_ => NewFolder()).ToArray();
			foreach (var folder in folders)
			{
				CreateFile(folder, "old.log", 10);
				CreateFile(folder, "new.log", 1);
			}

			LogHelper.DeleteLogFile(new LogDeleteConfig { LogPathes = new[] { folders[0] }, ReserveDays = 5 });
			LogHelper.DeleteLogFile(new[] { folders[1], folders[2] }, 5);
			LogHelper.DeleteLogFile(folders[3], DateTime.Now.AddDays(-5));
			LogHelper.DeleteLogFile(folders[4], fi => fi.LastWriteTime < DateTime.Now.AddDays(-5));

			foreach (var folder in folders)
			{
				Assert.False(File.Exists(Path.Combine(folder, "old.log")), folder);
				Assert.True(File.Exists(Path.Combine(folder, "new.log")), folder);
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void PatternRecursionAndMissingInputsAreHonoured()
		{
			var folder = NewFolder();
			var oldText = CreateFile(folder, "old.txt", 10);
			var oldLog = CreateFile(folder, "old.log", 10);
			var nestedLog = CreateFile(folder, Path.Combine("sub", "old.log"), 10);

			// Passing false keeps the search to the top folder, so sub/old.log survives. The
			// config call then reaches it, while old.txt stays because it doesn't match *.log.
			LogHelper.DeleteLogFile(folder, 5, "*.log", false);
			Assert.False(File.Exists(oldLog));
			Assert.True(File.Exists(nestedLog));

			LogHelper.DeleteLogFile(new LogDeleteConfig { LogPathes = new[] { folder }, ReserveDays = 5, SearchPattern = "*.log" });
			Assert.False(File.Exists(nestedLog));
			Assert.True(File.Exists(oldText));

			var errors = new List<string>();
			EventHandler<LogWrittenEventArgs> onLog = (sender, e) => { if (e.Level == LogLevel.Exception) errors.Add(e.Message); };
			LogHelper.Instance.LogWritten += onLog;
			// A missing folder and a null config must both pass without raising any
			// Exception-level entry.
			LogHelper.DeleteLogFile(Path.Combine(folder, "missing"), 5);
			LogHelper.DeleteLogFile((LogDeleteConfig)null);
			LogHelper.Instance.LogWritten -= onLog;
			Assert.Empty(errors);
			Directory.Delete(folder, true);
		}

		[Fact]
		public void TimerDeletesFilesThatBecomeOld()
		{
			var folder = NewFolder();
			var file = CreateFile(folder, "later.log", 0);
			LogHelper.DeleteLogFile(folder, 5);
			Assert.True(File.Exists(file));

			// Backdating after the call leaves the deletion to the timer, which TestSetup shortens
			// to 200 ms. The loop polls for up to 5 seconds (50 × 100 ms).
			File.SetLastWriteTime(file, DateTime.Now.AddDays(-10));
			for (var i = 0; i < 50 && File.Exists(file); i++)
				Thread.Sleep(100);
			Assert.False(File.Exists(file));
			Directory.Delete(folder, true);
		}
	}
}
