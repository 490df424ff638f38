/*
 * Tests LogHelper's output through its log files and its LogWritten event. Each test tags its
 * entries with a fresh GUID marker, since ReadLog returns every entry in a level's folder. The
 * tests check that each level lands in its own folder and that the event reports message and
 * level. They also check that async mode writes from another thread and that encrypted entries
 * decrypt back with the key that was set. Static settings are switched on inside try and reset in
 * finally for later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Utilities.Tests
{
	public class LogHelperTests
	{
		/// <summary>
		/// Concatenates the files under Logs/&lt;level&gt; in name order. FileShare.ReadWrite lets
		/// it read files the logger may still hold open.
		/// </summary>
		private static string ReadLog(string level)
		{
			var text = new StringBuilder();
			foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Logs", level)).OrderBy(f => f))
				using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
					text.Append(reader.ReadToEnd());
			return text.ToString();
		}

		[Fact]
		public void EachLevelReachesItsOwnFile()
		{
			var marker = Guid.NewGuid().ToString();
			LogHelper.Info("info " + marker);
			LogHelper.Debug("debug " + marker);
			LogHelper.Exception("failed " + marker, new InvalidOperationException("inner " + marker));
			LogHelper.LogCaller("caller " + marker);

			Assert.Contains("info " + marker, ReadLog("Info"));
			// An exception entry is expected to hold the message, a newline, then the exception's
			// text, which begins with its type name.
			Assert.Contains("failed " + marker + Environment.NewLine + "System.InvalidOperationException: inner " + marker, ReadLog("Exception"));
			var debug = ReadLog("Debug");
			Assert.Contains("debug " + marker, debug);
			// LogCaller is expected to log at Debug level, prefixed with the calling method's
			// name.
			Assert.Contains(nameof(EachLevelReachesItsOwnFile) + " caller " + marker, debug);
		}

		[Fact]
		public void LogWrittenCarriesMessageAndLevel()
		{
			var marker = Guid.NewGuid().ToString();
			var written = new List<(string, LogLevel)>();
			EventHandler<LogWrittenEventArgs> onLog = (sender, e) => { if (e.Message.Contains(marker)) written.Add((e.Message, e.Level)); };
			LogHelper.Instance.LogWritten += onLog;
			LogHelper.Info(marker);
			LogHelper.Debug(marker);
			LogHelper.Exception(marker);
			LogHelper.Instance.LogWritten -= onLog;

			// Exception without an exception object is still expected to append a newline to the
			// message.
			Assert.Equal(new[] { (marker, LogLevel.Info), (marker, LogLevel.Debug), (marker + Environment.NewLine, LogLevel.Exception) }, written);
		}

		[Fact]
		public async Task AsyncEntriesAreWrittenByTheBackgroundThread()
		{
			var marker = Guid.NewGuid().ToString();
			var caller = Environment.CurrentManagedThreadId;
			var writer = new TaskCompletionSource<int>();
			// Records the id of the thread that raised the event for this marker, so it can be
			// compared with the caller's.
			EventHandler<LogWrittenEventArgs> onLog = (sender, e) => { if (e.Message == marker) writer.TrySetResult(Environment.CurrentManagedThreadId); };
			// the instance already exists when async writing is turned on
			LogHelper.Instance.LogWritten += onLog;
			LogHelper.AsyncLog = true;
			try
			{
				LogHelper.Info(marker);
				// WhenAny returns the writer task only if the entry arrived within 5 seconds;
				// otherwise the delay wins and the assertion fails.
				Assert.Same(writer.Task, await Task.WhenAny(writer.Task, Task.Delay(5000)));
			}
			finally
			{
				LogHelper.AsyncLog = false;
				LogHelper.Instance.LogWritten -= onLog;
			}
			Assert.NotEqual(caller, await writer.Task);
			Assert.Contains(marker, ReadLog("Info"));
		}

		[Fact]
		public void EncryptedEntryDecryptsBackWithTheKey()
		{
			var marker = "secret " + Guid.NewGuid();
			// The earlier length lets the new entry be cut away from previous Info content.
			var before = ReadLog("Info").Length;
			LogHelper.EncryptLog = true;
			LogHelper.EncryptKey = "0therKey";
			try
			{
				LogHelper.Info(marker);
			}
			finally
			{
				LogHelper.EncryptLog = false;
				LogHelper.EncryptKey = "CHANGEME";
			}

			var line = ReadLog("Info").Substring(before).Trim();
			Assert.DoesNotContain(marker, line);
			// The ciphertext is the text after the entry's last space. It is decrypted with the
			// key as both Key and IV, as in StringUtility.DESEncrypt.
			var cipher = Convert.FromBase64String(line.Substring(line.LastIndexOf(' ') + 1));
			using (var des = DES.Create())
			{
				des.Key = des.IV = Encoding.ASCII.GetBytes("0therKey");
				Assert.Equal(marker, Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length)));
			}
		}
	}
}
