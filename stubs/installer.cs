// Stand-in for the downloaded setup program (cydania-setup.exe served by the update stand-in):
// records that it was started, with its arguments, in STUBS_STATE/calls.log. Built by services.sh.
using System;
using System.IO;

class Installer
{
    static void Main(string[] args)
    {
        string state = Environment.GetEnvironmentVariable("STUBS_STATE") ?? "/tmp/cydania-stubs";
        File.AppendAllText(Path.Combine(state, "calls.log"), "installer " + string.Join(" ", args) + Environment.NewLine);
    }
}
