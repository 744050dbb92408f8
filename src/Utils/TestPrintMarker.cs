using System;
using System.IO;
using System.Text;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// 테스트 인쇄가 진행 중임을 남겨 두는 표시 파일 — 인쇄 도중에 프로그램이 끝나면 파일이 남아,
    /// 다음에 켜질 때 지난번 테스트 인쇄가 마치지 못했음을 알 수 있습니다.
    /// </summary>
    public static class TestPrintMarker
    {
        /// <summary>표시 파일의 자리(%LOCALAPPDATA%\PrinterAutoInstaller).</summary>
        public static string FilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PrinterAutoInstaller", "testprint_inprogress.txt");
            }
        }

        /// <summary>
        /// 테스트 인쇄를 시작할 때 프린터·드라이버·제조사·모델·단계·시작 시각을 '키=값' 줄로 남깁니다.
        /// 실패해도 조용합니다.
        /// </summary>
        public static void Begin(string printerName, string driverName, string manufacturer, string model, string stage)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var sb = new StringBuilder();
                sb.AppendLine("printer=" + printerName);
                sb.AppendLine("driver=" + driverName);
                sb.AppendLine("manufacturer=" + manufacturer);
                sb.AppendLine("model=" + model);
                sb.AppendLine("stage=" + stage);
                sb.AppendLine("startedAt=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // BOM 있는 UTF-8로 씁니다.
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>테스트 인쇄가 끝나면 표시 파일을 지웁니다.</summary>
        public static void End()
        {
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
        }

        /// <summary>
        /// 지난번에 남은 표시 파일의 내용을 읽고 지웁니다 — 없거나 읽지 못하면 null.
        /// </summary>
        public static string TakeLeftover()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // 읽은 뒤 바로 지워 같은 기록을 두 번 돌려주지 않습니다.
                string text = File.ReadAllText(FilePath, Encoding.UTF8);
                File.Delete(FilePath);
                return text;
            }
            catch { return null; }
        }

        /// <summary>'키=값' 줄들에서 키의 값을 찾습니다 — 없으면 빈 문자열.</summary>
        public static string ValueOf(string text, string key)
        {
            if (string.IsNullOrEmpty(text)) return "";
            foreach (string line in text.Split('\n'))
            {
                string trimmed = line.TrimEnd('\r');
                if (trimmed.StartsWith(key + "=", StringComparison.Ordinal))
                    return trimmed.Substring(key.Length + 1);
            }
            return "";
        }
    }
}
