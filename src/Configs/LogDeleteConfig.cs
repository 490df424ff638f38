namespace Utilities.Configs
{
	/// <summary>
	/// 日志删除配置
	/// </summary>
	public class LogDeleteConfig
	{
		/// <summary>
		/// 日志路径，使用绝对路径
		/// </summary>
		public string[] LogPathes { get; set; }
		/// <summary>
		/// 日志保留天数
		/// </summary>
		public int ReserveDays { get; set; }
		/// <summary>
		/// 搜索文件名，支持通配符，例如："*.log"的话就会搜索后缀名为log的文件
		/// </summary>
		public string SearchPattern { get; set; } = "*";
	}
}
