/*
 * Rebuilds EPSON Scan 2 files from a sample folder through EpsonScan2Setup and compares each
 * result with the stored sample, printing OK or fail per check and returning 0 or 1 as the exit
 * code. SortKeys makes the settings comparison independent of key order. The file also declares a
 * label-suffix regex and a progress spy that reports cancellation after a set count.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrinterAutoInstaller.Models;
using PrinterAutoInstaller.Forms;
using PrinterAutoInstaller.Installer;
using PrinterAutoInstaller.Network;
using PrinterAutoInstaller.Utils;

namespace PrinterAutoInstaller
{
    internal static partial class Program
    {
        /// <summary>견본 폴더에 있는 EPSON Scan 2 원본 파일과, 설치기가 만든 ConnectInfo.dat·PreferredInfo.dat·
        /// UserSettings.SF2 를 대조한다. 실패한 검사가 없으면 0, 있으면 1 을 돌려준다.</summary>
        static int RunEpsonSampleCheck(string folder)
        {
            // Korean labels are printed, so UTF-8 is requested; a failure here is ignored so the
            // checks still run.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }
            int bad = 0;
            // Each failed check increments bad, which is shared with the catch block and the final
            // return value.
            Action<string, bool> check = (label, pass) =>
            {
                if (!pass) bad++;
                Console.WriteLine((pass ? "  OK   " : "  실패 ") + label);
            };
            try
            {
                string pd = Path.Combine(folder, "programdata", "Epson Scan 2");
                string ad = Path.Combine(folder, "appdata", "Epson Scan 2");
                // The model read from Models/ES0152 drives both BuildDevice and SetPreferred
                // below.
                PrinterAutoInstaller.Installer.EpsonScan2Setup.ModelInfo observedModel = PrinterAutoInstaller.Installer.EpsonScan2Setup.ReadModel(Path.Combine(pd, "Models", "ES0152"));
                byte[] ciBytes = File.ReadAllBytes(Path.Combine(pd, "Connection", "ConnectInfo.dat"));
                // Takes the first element of three nested arrays under DeviceList; a different
                // shape makes a cast throw, which the catch counts as a failure.
                JObject dev0 = (JObject)((JArray)((JArray)((JArray)((JObject)PrinterAutoInstaller.Installer.EpsonScan2Setup.ParseJson(
                    PrinterAutoInstaller.Installer.EpsonScan2Setup.DecodeText(ciBytes)))["DeviceList"])[0])[0])[0];
                Func<string, string> sv = (k) => (string)dev0[k]["string"];
                // A null first argument builds the list from nothing; pGuid is the value the
                // PreferredInfo.dat check below depends on.
                string ccOut = PrinterAutoInstaller.Installer.EpsonScan2Setup.AddDevice(null,
                    PrinterAutoInstaller.Installer.EpsonScan2Setup.BuildDevice(observedModel, sv("ipAddress"), sv("macAddress"),
                        sv("label"), sv("GUID")), out string pGuid, out bool pNeeds);
                // Compared after EncodeText, so both the text and its encoding must match byte for
                // byte.
                check("ConnectInfo.dat — 기종 자료로 만든 것이 원격지 원본과 바이트까지 같다",
                    PrinterAutoInstaller.Installer.EpsonScan2Setup.EncodeText(ccOut).SequenceEqual(ciBytes));
                byte[] piObserved = File.ReadAllBytes(Path.Combine(ad, "Connection", "PreferredInfo.dat"));
                check("PreferredInfo.dat — 원본과 바이트까지 같다",
                    PrinterAutoInstaller.Installer.EpsonScan2Setup.EncodeText(
                        PrinterAutoInstaller.Installer.EpsonScan2Setup.SetPreferred(null, observedModel.ScannerId, pGuid)).SequenceEqual(piObserved));
                string userSettingsText = PrinterAutoInstaller.Installer.EpsonScan2Setup.DecodeText(
                    File.ReadAllBytes(Path.Combine(ad, "Settings", "ES0152", "UserSettings.SF2")));
                string observedText = PrinterAutoInstaller.Installer.EpsonScan2Setup.DecodeText(
                    File.ReadAllBytes(Path.Combine(folder, "형식별", "자동.SF2")));
                // The image-type change is applied to the decoded UserSettings.SF2 sample, with
                // both extra arguments null.
                string toggled = EpsonScan2Setup.MakeImageTypeAuto(userSettingsText, null, null);
                // 키 순서에 묶이지 않도록 키를 정렬한 뒤 비교한다.
                Func<string, string> canon = (t) => SortKeys(PrinterAutoInstaller.Installer.EpsonScan2Setup.ParseJson(t))
                    .ToString(Formatting.None);
                check("UserSettings.SF2 — 원래 파일에 「자동」 을 붙인 것이 EPSON 이 직접 저장한 「자동」 파일과 내용이 같다",
                    canon(toggled) == canon(observedText));
                string tmplObserved = PrinterAutoInstaller.Installer.EpsonScan2Setup.LoadTemplate();
                // Plain string equality, so key order and whitespace count here, unlike the
                // canonical comparison above.
                check("프로그램 안의 틀 = 원격지 원래 파일", tmplObserved == userSettingsText);
            }
            catch (Exception ex)
            {
                // The first exception skips the remaining checks and counts as one failure, so bad
                // is at least 1.
                check("견본 대조가 예외 없이 끝난다 — " + ex.GetType().Name + ": " + ex.Message, false);
            }
            Console.WriteLine(bad == 0 ? "selftest-epson: 전부 통과" : "selftest-epson: 실패 " + bad + "개");
            return bad == 0 ? 0 : 1;
        }
        /// <summary>객체의 키를 서수 순서로 정렬한 사본을 만든다(배열 안쪽까지).</summary>
        static JToken SortKeys(JToken t)
        {
            // Objects are rebuilt with keys in ordinal order and arrays keep their element order,
            // both recursively; other tokens are deep-cloned, so the result shares no tokens with
            // the input. Example: {"b":1,"a":[{"d":2,"c":3}]} becomes {"a":[{"c":3,"d":2}],"b":1}.
            JObject o = t as JObject;
            if (o != null)
                return new JObject(
                    o.Properties()
                        .OrderBy(p => p.Name, StringComparer.Ordinal)
                        .Select(p => new JProperty(p.Name, SortKeys(p.Value))));
            JArray a = t as JArray;
            if (a != null)
                return new JArray(a.Select(SortKeys));
            return t.DeepClone();
        }

        /// <summary>
        /// Matches an underscore and exactly six ASCII letters or digits at the end of the string,
        /// capturing the six.
        /// </summary>
        static readonly Regex LabelTokenRegex = new Regex(@"_([A-Za-z0-9]{6})$", RegexOptions.Compiled);
        /// <summary>
        /// Cancelled turns true once Report has received a done value of at least cancelAfter. With
        /// cancelAfter 3, the call Report(3, …) sets it. Since LastDone starts at 0, cancelAfter 0
        /// reports cancellation before any progress.
        /// </summary>
        class CancelSpy : ICleanupProgress
        {
            readonly int _cancelAfter; public int LastDone { get; private set; }
            public CancelSpy(int cancelAfter) { _cancelAfter = cancelAfter; } public bool Cancelled => LastDone >= _cancelAfter;
            public void Report(int done, int total, string phase, string name) { LastDone = done; }
        }
    }
}
