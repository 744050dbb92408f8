using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// 로컬 로그 파일을 관리하는 유틸리티 클래스
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// The file name carries the date the singleton was first created, so a process running
        /// past midnight keeps writing to the previous day's file.
        /// </summary>
        private static readonly Lazy<Logger> _instance = new Lazy<Logger>(() =>
        {
            string folderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                "PrinterAutoInstaller", "Logs");
            Directory.CreateDirectory(folderPath);
            
            string filePath = Path.Combine(folderPath, $"install_{DateTime.Now:yyyyMMdd}.log");
            return new Logger(filePath);
        });
        
        public static Logger Instance => _instance.Value;

        private readonly string _logFilePath;
        private readonly object _lock = new object();

        /// <summary>
        /// 제품 오류 보고용 최근 로그(링 버퍼) — 파일을 다시 읽지 않으려고 메모리에 보관.
        /// </summary>
        private readonly Queue<string> _ringBuffer = new Queue<string>(RING_BUFFER_CAPACITY);
        private const int RING_BUFFER_CAPACITY = 200;
        
        public Logger(string logFilePath)
        {
            _logFilePath = logFilePath;
        }

        public void Log(string message)
        {
            string timestamped = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";

            lock (_lock)
            {
                // Opens and closes the file for every line, keeping no handle between calls; the
                // UTF-8 BOM is written only when the file is new.
                using (StreamWriter sw = new StreamWriter(_logFilePath, true, new UTF8Encoding(true)))
                {
                    sw.WriteLine(timestamped);
                }

                // 최근 로그 링버퍼 — 오류 보고 컨텍스트용.
                if (_ringBuffer.Count >= RING_BUFFER_CAPACITY)
                    _ringBuffer.Dequeue();
                _ringBuffer.Enqueue(timestamped);
            }
        }

        public void Info(string message) => Log($"[INFO] {message}");
        public void Error(string message, Exception ex = null) => Log(ex == null ? $"[ERROR] {message}" : $"[ERROR] {message} - {ex.Message}\n{ex.StackTrace}");
        public void Warning(string message) => Log($"[WARN] {message}");

        /// <summary>
        /// 디버그 로그는 기록하지 않는다.
        /// </summary>
        public void Debug(string message) { }

        /// <summary>
        /// 최근 로그 링버퍼에서 끝에서부터 최대 maxLines 줄을 ("\n" 으로 이어서) 반환한다.
        /// 제품 오류 보고에서 마지막 200줄 컨텍스트 전송에 사용.
        /// </summary>
        public string GetRecentLogTail(int maxLines = 200)
        {
            lock (_lock)
            {
                if (_ringBuffer.Count == 0)
                    return "";

                var arr = _ringBuffer.ToArray();
                // maxLines above the buffer size just returns everything; since Count is above 0
                // here, a zero or negative value returns "" after TrimEnd.
                int start = Math.Max(0, arr.Length - maxLines);
                var sb = new StringBuilder();
                for (int i = start; i < arr.Length; i++)
                    sb.AppendLine(arr[i]);

                // TrimEnd also strips trailing whitespace from the last log line, not only the
                // final newline.
                return sb.ToString().TrimEnd();
            }
        }
    }
}
