// Stand-in for GTA IV running HazardX's .NET ScriptHook: a console that loads the scripts of a game
// folder (default: this exe's folder, or argv[0]) and runs one command a line from standard input
// (see GTA.Host.GameHost). Not the real game; written for Liberty Hand only.
using System;
using GTA.Host;

static class Program
{
    static int Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : AppDomain.CurrentDomain.BaseDirectory;
        using (GameHost host = new GameHost(folder))
        {
            foreach (string line in host.Start()) Console.WriteLine(line);
            string command;
            while (!host.QuitRequested && (command = Console.ReadLine()) != null)
                foreach (string line in host.Execute(command)) Console.WriteLine(line);
        }
        return 0;
    }
}
