/*
 * Runs each logging entry point once, echoing every written entry to the console, then prunes log
 * files older than thirty days from the Logs folder beside the executable.
 */
using System;
using System.IO;
using Utilities;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			// Subscribed before any logging so that every entry below also reaches the console.
			LogHelper.Instance.LogWritten += (sender, e) => Console.WriteLine($"[{e.Level}] {e.Message}");

			LogHelper.Info("example started");
			LogHelper.Debug("arguments: " + args.Length);
			try
			{
				throw new InvalidOperationException("something went wrong");
			}
			catch (Exception ex)
			{
				LogHelper.Exception("caught in Main", ex);
			}
			LogHelper.LogCaller(args.Length > 0 ? string.Join(" ", args) : "no message given");

			LogHelper.DeleteLogFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), 30);
		}
	}
}
