// Stand-in for NETCFSetupv35.msi, the .NET Compact Framework 3.5 setup, built as a program under that name.
// It installs .NET CF 3.5 on the phone (the folder that RAPI_DEVICE names): version 3.5 in the phone
// registry's Software\Microsoft\.NETCompactFramework, a key file as stubs/rapi reads it.
using System;
using System.IO;

class NETCFSetup
{
    static void Main()
    {
        string key = Path.Combine(Environment.GetEnvironmentVariable("RAPI_DEVICE"), "Registry/HKEY_LOCAL_MACHINE/Software/Microsoft");
        Directory.CreateDirectory(key);
        File.AppendAllText(Path.Combine(key, ".NETCompactFramework"), "3.5.7283.0\n");
    }
}
