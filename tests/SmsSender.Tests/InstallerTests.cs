using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CustomInstaller;
using InstallerHelper2;
using WindowsSms;
using Xunit;

namespace SmsSender.Tests
{
    // ProgramInstaller and PostInstall with the stand-ins that stubs/build lays beside CustomInstaller.dll.
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test starts on a fresh bare phone.
        /// </summary>
        private string phone = ClientFormTests.MakePhone(false);

        public void Dispose()
        {
            Directory.Delete(phone, true);
        }

        [Fact]
        public void ProgramInstallerPutsDotNetAndTheHelperOnThePhone()
        {
            ProgramInstaller installer = new ProgramInstaller();
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Assert.Equal(Path.Combine(folder, "Mobile", "FmkSmsSetup.ini"), installer.IniFilePath);
            Assert.True(File.Exists(installer.CabFilePath));
            Assert.Equal(Path.Combine(folder, "CeAppMgr.exe"), installer.CeAppMgrExe);

            Device d = new Device();
            Assert.False(d.HasNetCf());
            // InstallDotNet does not wait, so the test does.
            installer.InstallDotNet().WaitForExit();
            Assert.True(d.HasNetCf());
            Assert.False(d.HasInstalled());
            installer.Install().WaitForExit();
            // Install returns the elevator's process, not the application manager's, so the result
            // is polled.
            ProtocolServerTests.WaitFor(d.HasInstalled);
        }

        [Fact]
        public void YesAfterUninstallStartsTheApplicationManager()
        {
            ClientFormTests.Answer("Yes");
            // As installutil /u calls it.
            typeof(Installer).GetMethod("OnAfterUninstall", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new PostInstall(), new object[] { null });
            string manager = "-f \"" + new ProgramInstaller().CeAppMgrExe + "\"";
            // pgrep -f matches the manager's path in any command line; pkill then ends it.
            ProtocolServerTests.WaitFor(() => Run("pgrep", manager) == 0);
            Run("pkill", manager);
        }

        [Fact]
        public void WaitForTheHelperEndsOnceInstalledEvenWithItsWindowGone()
        {
            Control gone = new Control();
            gone.Dispose();
            int checks = 0;
            new WaitCloser(gone, () => Interlocked.Increment(ref checks) > 0, delegate { });
            Thread.Sleep(500);
            // The condition held at the first check, so the thread stopped after one check without
            // invoking on the disposed control.
            Assert.Equal(1, checks);
        }

        private static int Run(string program, string arguments)
        {
            Process p = Process.Start(program, arguments);
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
