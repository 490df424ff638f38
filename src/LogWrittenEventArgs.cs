/*
 * Defines the log levels and the event payload LogHelper raises after each entry, carrying the
 * message as passed in, before any encryption.
 */
using System;

namespace Utilities
{
	/// <summary>
	/// 日志类型
	/// </summary>
	public enum LogLevel
	{
		Info,
		/// <summary>
		/// LogHelper writes entries at this level through log4net's Error method.
		/// </summary>
		Exception,
		Debug
	}

	public class LogWrittenEventArgs : EventArgs
	{
		public string Message { get; private set; }
		public LogLevel Level { get; set; }

		public LogWrittenEventArgs(string message, LogLevel level)
		{
			Message = message;
			Level = level;
		}
	}
}
