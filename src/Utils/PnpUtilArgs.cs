using System;

namespace PrinterAutoInstaller.Utils
{
    /// <summary>
    /// pnputil 드라이버 스테이징 명령 분기 (레거시 OS는 /add-driver가 거부됨)
    /// </summary>
    public static class PnpUtilArgs
    {
        /// <summary>
        /// Windows 10 1607 (Anniversary) — /add-driver 최초 지원 빌드
        /// </summary>
        public const int FirstModernBuild = 14393;

        /// <summary>
        /// OS 버전이 현대식 pnputil (&gt;= 1607)을 지원하는가.
        /// null/파싱 불가 시 안전하게 true.
        /// </summary>
        public static bool IsModern(Version os)
        {
            if (os == null) return true;
            // Only the build number is checked against 14393 on Windows 10, since 1607 and earlier
            // releases share major version 10. On .NET Framework without a compatibility manifest,
            // Environment.OSVersion can report 6.2 on Windows 10, which selects the legacy form.
            return os.Major > 10 || (os.Major == 10 && os.Build >= FirstModernBuild);
        }

        /// <summary>
        /// 스테이징 인자. modern이면 "/add-driver &quot;{inf}&quot; /install",
        /// 레거시면 "-i -a &quot;{inf}&quot;" (OS &lt; 1607에서는 /add-driver가 거부됨).
        /// </summary>
        public static string AddDriver(string infPath)
        {
            return AddDriver(infPath, Environment.OSVersion.Version);
        }

        public static string AddDriver(string infPath, Version os)
        {
            if (!IsModern(os))
                return "-i -a \"" + infPath + "\"";
            return "/add-driver \"" + infPath + "\" /install";
        }
    }
}
