namespace PrinterAutoInstaller
{
    internal static partial class Program
    {
    }
}
