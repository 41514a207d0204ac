/*
 * Finds installer files beside the running assembly and starts setup processes for a mobile-device
 * package. Install reads the CE Application Manager path from the registry, pairs it with the .ini
 * file in the Mobile subfolder, and passes both to a UAC elevator. InstallDotNet runs a bundled
 * .msi. Failures to start either process become CustomInstallException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace CustomInstaller
{
    public class ProgramInstaller
    {
        /// <summary>
        /// Key under HKLM whose default (unnamed) value holds the application manager's executable
        /// path.
        /// </summary>
        private const string CE_APP_MGR_REGISTRY =
            @"software\Microsoft\Windows\CurrentVersion\App Paths\CEAppMgr.exe";

        private const string INI_FILE_NAME = "FmkSmsSetup.ini";

        /// <summary>
        /// Removed from the start of any path that FileInInstallFolder builds, when present.
        /// </summary>
        public const string FILE_PREFIX = @"file:\";

        public Process Proc;


        public Process Install()
        {
            // CEAPPMGR only exists on desktop PCs, so this version requires that desktop
            // supercedes Windows Mobile devices.

            string uacElevator = FileInInstallFolder("UacElevator.exe", false);
            // Quotes keep paths with spaces as single arguments. Reading CeAppMgrExe here, outside
            // the try, lets its registry exception propagate unchanged.
            string ceAppMgrExe = @"""" + CeAppMgrExe + @"""";
            string iniPath = @"""" + IniFilePath + @"""";

            try
            {
                // The elevator gets the manager path and the .ini path as its command line.
                return Process.Start(uacElevator, ceAppMgrExe + " " + iniPath);
            }
            catch (Exception)
            {
                // Any failure to start the elevator is replaced by this message, and the original
                // exception is discarded.
                throw new CustomInstallException("Could not elevate privileges for install.");
            }
        }


        /// <summary>
        /// Reads the registry on every access. Throws if the key is absent and returns null if the
        /// key has no default value.
        /// </summary>
        public string CeAppMgrExe
        {
            get
            {
                RegistryKey ceAppRegKey = null;
                string exePath = null;

                try
                {
                    ceAppRegKey = Registry.LocalMachine.OpenSubKey(CE_APP_MGR_REGISTRY, false);

                    if (ceAppRegKey == null)
                    {
                        throw new CustomInstallException("ActiveSync CE Application Manager is not installed.");
                    }

                    exePath = (string) ceAppRegKey.GetValue("");
                }
                finally
                {
                    // Runs on both the normal path and the throwing path, so the key handle is
                    // always closed.
                    if (ceAppRegKey != null)
                    {
                        ceAppRegKey.Close();
                    }
                }

                return exePath;
            }

        }


        public string IniFilePath
        {
            get
            {
                return FileInInstallFolder(INI_FILE_NAME, true);
            }
        }


        public string CabFilePath
        {
            get
            {
                return FileInInstallFolder("FmkSmsCab.CAB", true);
            }
        }


        private static string FileInInstallFolder(string name, bool mobileSubdir)
        {
            string installFolder = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);

            if (mobileSubdir)
            {
                installFolder = Path.Combine(installFolder, "Mobile");
            }

            string pathToFile = Path.Combine(installFolder, name);

            if (pathToFile.StartsWith(FILE_PREFIX))
            {
                int charactersToCut = FILE_PREFIX.Length;
                pathToFile = pathToFile.Substring(charactersToCut);
            }

            return pathToFile;
        }


        public Process InstallDotNet()
        {
            string msiPath = FileInInstallFolder("NETCFSetupv35.msi", true);
            // /qb asks Windows Installer for a basic progress UI with no interactive dialogs.
            const string switches = "/qb";

            try
            {
                return Process.Start(msiPath, switches);
            }
            catch (Exception)
            {
                throw new CustomInstallException("Could not elevate privileges for install.");
            }
        }
    }
}
