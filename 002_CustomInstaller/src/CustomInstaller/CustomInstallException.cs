/*
 * Exception carrying a readable message for failed installer setup steps.
 */
using System;
namespace CustomInstaller
{
    public class CustomInstallException : Exception
    {
        public CustomInstallException(string message) : base(message) {}
    }
}
