// Stand-in for UacElevator.exe, which ProgramInstaller runs to start a program with raised privileges (UAC).
// Run as "UacElevator.exe program arguments...": it starts the program with the rest as its arguments.
using System.Diagnostics;

class UacElevator
{
    static void Main(string[] args)
    {
        string arguments = "";
        for (int i = 1; i < args.Length; i++)
        {
            arguments += " \"" + args[i] + "\"";
        }
        Process.Start(args[0], arguments.Trim());
    }
}
