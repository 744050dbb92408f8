/*
 * An exception type carrying a message and an optional underlying cause.
 */
using System;
namespace PrinterAutoInstaller.Installer
{
    public class DriverNotRegisteredException : Exception
    {
        /// <summary>
        /// Omitting inner passes null to the base constructor.
        /// </summary>
        public DriverNotRegisteredException(string message, Exception inner = null) : base(message, inner) { }
    }
}
