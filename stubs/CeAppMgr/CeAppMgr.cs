// Stand-in for CEAppMgr.exe, ActiveSync's CE Application Manager, registered in App Paths by stubs/build.
// Run with an ini, it installs the CABs of the ini's component, found beside the ini, onto the phone
// (the folder that RAPI_DEVICE names): a CAB stand-in is a zip of the files to lay there.
// Run without one, it lists the programs installed on the phone.
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

class CeAppMgr
{
    static void Main(string[] args)
    {
        string phone = Environment.GetEnvironmentVariable("RAPI_DEVICE");
        if (args.Length == 0 || args[0] == "")
        {
            string programs = "";
            string folder = Path.Combine(phone, "Program Files");
            foreach (string program in Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0])
            {
                programs += "\n" + Path.GetFileName(program);
            }
            MessageBox.Show("Programs installed on the device:" + programs, "CE Application Manager");
            return;
        }
        string component = ReadIni(args[0], "CEAppManager", "Component");
        foreach (string cab in ReadIni(args[0], component, "CabFiles").Split(','))
        {
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(Path.GetDirectoryName(args[0]), cab.Trim())))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (entry.Name != "")
                    {
                        string target = Path.Combine(phone, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
            }
            Console.WriteLine("Installed " + cab.Trim() + " on the device.");
        }
    }

    // The value of key in the ini's [section].
    static string ReadIni(string ini, string section, string key)
    {
        string current = "";
        foreach (string line in File.ReadAllLines(ini))
        {
            string text = line.Trim();
            int equals = text.IndexOf('=');
            if (text.StartsWith("["))
            {
                current = text.Trim('[', ']');
            }
            else if (current == section && equals != -1 && text.Substring(0, equals).Trim() == key)
            {
                return text.Substring(equals + 1).Trim();
            }
        }
        return "";
    }
}
