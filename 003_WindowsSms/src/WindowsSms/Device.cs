/*
 * Uses the RAPI desktop calls to manage a connected Windows CE device. InitializeCe runs
 * CeRapiInit once and caches success, and every public check begins with it; Stop uninitializes
 * and clears the cached state. HasNetCf reads the registry to decide whether a .NET Compact
 * Framework with major version 3 or higher is present. HasInstalled then tests whether the
 * executable exists in the installation folder, Install runs ProgramInstaller, and StartApp
 * launches the executable with the endpoint parameters as its command line.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using CustomInstaller;

namespace WindowsSms
{
	public class Device
	{
		static int S_OK = 0;
		static int ERROR_SUCCESS = 0;
		static int CSIDL_PROGRAM_FILES = 0x26;
		static uint GENERIC_READ       = 0x80000000;
		static uint FILE_SHARE_READ    = 1;
		static uint OPEN_EXISTING      = 3;
		static uint FILE_ATTRIBUTE_NORMAL = 0x80;
		/// <summary>
		/// CeCreateFile reports failure with this value, which is -1 read as an unsigned handle.
		/// </summary>
		static uint INVALID_HANDLE_VALUE = 0xffffffff;

		static uint HKEY_LOCAL_MACHINE =      0x80000002;

		static string EXECUTABLE_REL_PATH = "WinMoSms.exe";
		static string INSTALLATION_REL_PATH = "SMS Sender";
		/*
		 * Various Calls into DLLs adressing desktop<->ce functionality
		 */
		[DllImport("rapi.dll")]
		public static extern int CeRapiInit();
		[DllImport("rapi.dll")]
		public static extern int CeRapiUninit();
		[DllImport("rapi.dll")]
		public static extern int CeGetSpecialFolderPath(int nFolder, int nBufferLength, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType=UnmanagedType.I2)] char[] buffer);
		[DllImport("rapi.dll")]
		public static extern uint CeCreateFile(
			[In, MarshalAs(UnmanagedType.LPWStr)] string lpFileName,
			uint dwDesiredAccess, uint dwShareMode,
			uint useZero,
			uint dwCreationDisposition,
			uint dwFlagsAndAttributes,
			uint useZero2);
		[DllImport("rapi.dll")]
		public static extern bool CeCreateProcess(
			[In, MarshalAs(UnmanagedType.LPWStr)] string lpApplicationName,
			[In, MarshalAs(UnmanagedType.LPWStr)] string lpCommandLine,
			uint useZero1, uint useZero2, bool useFalse, uint dwCreationFlags,
			uint useZero3, uint useZero4, uint useZero5, uint lpProcessInformation);
		[DllImport("rapi.dll")]
		public static extern bool CeCloseHandle(uint hFile);
		#region registry methods
		[DllImport("rapi.dll")]
		public static extern uint CeRegOpenKeyEx(
			uint hKey,
			[In, MarshalAs(UnmanagedType.LPWStr)] string lpszSubKey,
			uint zero, uint zero2, [Out] uint[] key);

		[DllImport("rapi.dll")]
		public static extern uint CeRegEnumValue(
			uint hKey,
			uint dwIndex,
			[Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder valueName,
			[In][Out] uint[] cbValueName,
			uint useZero,
			uint pType,
			uint pData,
			uint pDataSize
			);

		[DllImport("rapi.dll")]
		public static extern void CeRegCloseKey(uint hkey);
		#endregion
		/// <summary>
		/// This is set only by a successful CeRapiInit, so later calls skip the init, and a failed
		/// init is retried on the next call.
		/// </summary>
		private bool ceInitialized;
		private bool dotNetInstalled;

		public Device()
		{
			dotNetInstalled = ceInitialized = false;
		}
		public void Stop()
		{
			CeRapiUninit();
			dotNetInstalled = ceInitialized = false;
		}
		/*
		 * A really bad approach with checking the registry .netce version
		 * This only check the major version significant for at least SP1,
		 * which is bad, because if there is something newer in the future
		 * we cannot anticipate that here.
		 * No other test (like quering a dll function) seemed to work, tough :/
		 */
		public bool HasNetCf()
		{
			if (this.InitializeCe())
			{
				if (dotNetInstalled)
					return true;

				uint[] hKey = new uint[1];
				// The opened key handle comes back in hKey[0], which is why a one-element array is
				// passed.
				uint res = CeRegOpenKeyEx(HKEY_LOCAL_MACHINE, @"Software\Microsoft\.NETCompactFramework", 0, 0, hKey);
				if (res == ERROR_SUCCESS)
				{
					try
					{
						uint i = 0;
						uint[] sz = new uint[1];
						// This is the in/out capacity of the name buffer in characters; the call
						// overwrites it with the name's length, so it is reset after every value.
						sz[0] = 255;
						StringBuilder sb = new StringBuilder(255);
						while (CeRegEnumValue(hKey[0], i++, sb, sz, 0, 0, 0, 0) == ERROR_SUCCESS)
						{
							string numVersion = sb.ToString();
							// Leading non-digits are stripped and only the part before the first
							// dot is parsed, so a name like "v3.5.1" becomes "3" and passes, while
							// "2.0.1" becomes 2 and enumeration continues.
							while ((numVersion.Length > 0) && (!Char.IsDigit(numVersion[0])))
								numVersion = numVersion.Substring(1);
							try
							{
								int pos = numVersion.IndexOf(".");
								if (pos != -1)
									numVersion = numVersion.Substring(0, pos);
								int nv = int.Parse(numVersion);
								if (nv >= 3)
									return true;
							}
							catch (FormatException)
							{
							}
							sz[0] = 255;
						}
						// The loop has ended without finding a version of 3 or higher. The finally
						// block closes the key on this path and on the early return.
						return false;
					}
					finally
					{
						CeRegCloseKey(hKey[0]);
					}
				}
				else
					return false;
			}
			else
				return false;
		}
		public bool HasInstalled()
		{
			if (this.InitializeCe())
			{
				if (this.HasNetCf())
				{
					// The file is opened read-only only to prove that it exists; the handle is
					// closed at once.
					uint handle = CeCreateFile(GetFilePath(), GENERIC_READ, FILE_SHARE_READ, 0, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, 0);
					if (handle != INVALID_HANDLE_VALUE)
					{
						Device.CeCloseHandle(handle);
						return true;
					}
					else
						return false;
				}
				else
					return false;
			}
			else
				return false;
		}
		/// <summary>
		/// This method does not initialize RAPI itself; HasInstalled and StartApp call InitializeCe
		/// before they reach it.
		/// </summary>
		public string GetInstallationDirectory()
		{
			char[] buffer = new char[255];
			// The returned count of characters written sets the length of the string built from
			// the buffer.
			int length = CeGetSpecialFolderPath(CSIDL_PROGRAM_FILES, 255, buffer);
			string path = new string(buffer, 0, length);
			return Path.Combine(path, INSTALLATION_REL_PATH);
		}
		private string GetFilePath()
		{
			return Path.Combine(GetInstallationDirectory(), EXECUTABLE_REL_PATH);
		}
		/// <summary>
		/// Install returns false only on CustomInstallException; any other exception propagates to
		/// the caller.
		/// </summary>
		public bool Install()
		{
			ProgramInstaller installer = new ProgramInstaller();
			try
			{
				installer.Install();
				return true;
			}
			catch (CustomInstallException)
			{
			}
			return false;
		}
		public bool StartApp(EndpointParameters ep)
		{
			if (this.InitializeCe())
			{
				StringBuilder cmd = new StringBuilder();
				cmd.Append(ep.Host);
				cmd.Append(" ");
				cmd.Append(ep.Port);
				cmd.Append(" ");
				cmd.Append(ep.Cookie);
				return CeCreateProcess(GetFilePath(), cmd.ToString(), 0, 0, false, 0, 0, 0, 0, 0);
			}
			else
				return false;
		}
		public bool InitializeCe()
		{
			if (ceInitialized == true)
				return true;
			
			int res = Device.CeRapiInit();

			ceInitialized = (res == Device.S_OK);
			return ceInitialized;
		}
	}
}
