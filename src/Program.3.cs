using System;
using PrinterAutoInstaller.Installer;

namespace PrinterAutoInstaller
{
    internal static partial class Program
    {
        // 시험 인쇄 자식 프로세스로 떠 있는가
        static bool _childMode;

        [STAThread]
        static int Main(string[] args)
        {
            // 시험 인쇄 자식: 드라이버가 죽어도 본 프로그램은 남도록 따로 떠서 한 장만 찍고 끝난다
            if (args.Length >= 2 && args[0] == PrinterManager.TestPrintChildArg)
            {
                _childMode = true;
                return PrinterManager.RunTestPrintChild(args[1]);
            }
            return 0;
        }
    }
}
