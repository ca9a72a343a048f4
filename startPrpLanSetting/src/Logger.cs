using System;
using System.IO;
using System.Text;

namespace startPrpLanSetting
{
    /// <summary>
    /// 錯誤訊息
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// 檔案路徑
        /// </summary>
        /// <value>檔案路徑</value>
        public string FilePath { get; set; }

        /// <summary>
        /// 檔案名稱
        /// </summary>
        /// <value>檔案名稱</value>
        public string FileName { get; set; }

        /// <summary>
        /// Log路徑(路徑+檔名稱)
        /// </summary>
        /// <value>Log路徑(路徑+檔名稱)</value>
        public string LogPath { get; set; }

        /// <summary>
        /// 建構式
        /// </summary>
        public Logger()
        {
        }
   

        /// <summary>
        /// 建構式(指定Log路徑)
        /// </summary>
        /// <param name="logPath">Log路徑</param>
        public Logger(string logPath)
        {
            LogPath = logPath;
        }

        /// <summary>
        /// Log Event
        /// </summary>
        /// <params> object array</params>
        public void LogEvent(string format, params object[] arg)
        {
            // Braces in the message must be doubled, or string.Format throws FormatException.
            LogEvent(string.Format(format, arg));
        }

        /// <summary>
        /// Log Event
        /// </summary>
        /// <param name="message">訊息</param>
        public void LogEvent(string message)
        {
            // Without a path, this builds one under the current directory by year, then month,
            // with one file per day, e.g. ...\2024\05\2024-05-07.txt. The path is then fixed, so
            // later calls keep writing to that first day's file even after midnight.
            if (string.IsNullOrEmpty(LogPath))
            {
                LogPath = string.Format(@"{0}\{1:yyyy}\{1:MM}\{1:yyyy-MM-dd}.txt", Directory.GetCurrentDirectory(), DateTime.Now);
            }

            // The year and month folders may not exist yet, and AppendAllText does not create
            // directories.
            FileInfo fileInfo = new FileInfo(LogPath);
            if (!fileInfo.Directory.Exists)
            {
                fileInfo.Directory.Create();
            }

            string log = string.Format("{0:yyyy/MM/dd HH:mm:ss} {1}", DateTime.Now, message) + Environment.NewLine;
            // The file is UTF-16 (Encoding.Unicode). Any other tool that appends to it must use
            // the same encoding.
            File.AppendAllText(LogPath, log, Encoding.Unicode);
        }
        /// <summary>
        /// SetLogPath sets the LogPath property; LogEvent never reads logSize.
        /// </summary>
        private int logSize;
        public void SetLogPath(string logPath) {
            Console.Write("Logger : SetLogPath");
            LogPath = logPath;
        }
        public void SetLogSize(int logSize)
        {
            Console.Write("Logger : SetLogSize");
            this.logSize = logSize;
        }
    }
}
