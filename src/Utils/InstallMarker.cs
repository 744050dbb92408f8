/*
 * Records the printer install currently underway as a small key=value text file in the local
 * application data folder. Write overwrites the whole file, so it holds only the latest step. End
 * deletes the file. TakeLeftover reads and deletes a file that a run left behind without reaching
 * End. Every method swallows I/O errors, and ValueOf hands key lookup to TestPrintMarker.
 */
using System;
using System.IO;
using System.Text;

namespace PrinterAutoInstaller.Utils
{
    public static class InstallMarker
    {
        public static string FilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PrinterAutoInstaller", "install_inprogress.txt");
            }
        }

        public static void Write(string manufacturer, string model, string ip,
            string step, int printerNo, int total)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var b = new StringBuilder();
                b.AppendLine("manufacturer=" + manufacturer);
                b.AppendLine("model=" + model);
                b.AppendLine("ip=" + ip);
                b.AppendLine("step=" + step);
                // Writes the position as number/total, for example printer=2/5.
                b.AppendLine("printer=" + printerNo + "/" + total);
                b.AppendLine("at=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // UTF8Encoding(true) writes a byte order mark, which ReadAllText drops again when
                // reading.
                File.WriteAllText(FilePath, b.ToString(), new UTF8Encoding(true));
            }
            catch { }
        }

        public static void End()
        {
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch { }
        }

        public static string TakeLeftover()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return null;
                string body = File.ReadAllText(FilePath, Encoding.UTF8);
                // Deleting right after reading means a given leftover is returned at most once.
                File.Delete(FilePath);
                return body;
            }
            catch
            {
                return null;
            }
        }

        public static string ValueOf(string text, string key)
        {
            return TestPrintMarker.ValueOf(text, key);
        }
    }
}
