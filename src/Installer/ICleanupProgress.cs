namespace PrinterAutoInstaller.Installer
{
    // 예전 설치 정리의 진행 알림과 취소 확인.
    public interface ICleanupProgress
    {
        void Report(int done, int total, string phase, string name);
        bool Cancelled { get; }
    }
}
