/*
 * Provides the shared fixture for every test. Each session copies the built game folder into a
 * fresh temporary directory, optionally writes an INI and deletes named scripts, then starts a
 * GameHost on that copy. Run feeds host command lines in order and collects their output, Spawn
 * reads a new entity handle from the last output line, and Dispose stops the host before deleting
 * the folder. Test parallelization is off for the whole assembly, so sessions run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GTA;
using GTA.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LibertyHand.Tests
{
    /// <summary>A copy of build/game run by the same host class the console host uses.</summary>
    internal sealed class HostSession : IDisposable
    {
        /// <summary>
        /// The built game folder two levels above the test output directory.
        /// </summary>
        public static readonly string BuiltGame = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "game"));
        /// <summary>
        /// A new GUID in "N" form gives every session its own folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "liberty-hand-" + Guid.NewGuid().ToString("N"));
        public readonly GameHost Host;
        public readonly List<string> Output = new List<string>();

        public HostSession(string ini = null, params string[] removedScripts)
        {
            foreach (string file in Directory.GetFiles(BuiltGame, "*", SearchOption.AllDirectories))
            {
                // Strips the source root and the leading '/' so the relative layout is rebuilt
                // under Folder.
                string target = Path.Combine(Folder, file.Substring(BuiltGame.Length).TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // The INI is written after copying, so it replaces any copied one; removed scripts are
            // deleted before the host starts and never load.
            if (ini != null) File.WriteAllText(IniPath, ini);
            foreach (string file in removedScripts) File.Delete(Path.Combine(Folder, "scripts", file));
            Host = new GameHost(Folder);
            Output.AddRange(Host.Start());
        }

        public string IniPath { get { return Path.Combine(Folder, "scripts", "LibertyHand.ini"); } }
        public string Log { get { return File.ReadAllText(Path.Combine(Folder, "scripts", "LibertyHand.log")); } }

        public List<string> Run(params string[] lines)
        {
            List<string> output = new List<string>();
            // Lines run strictly in order; the return holds only this call's output, while Output
            // keeps the whole session's.
            foreach (string line in lines) output.AddRange(Host.Execute(line));
            Output.AddRange(output);
            return output;
        }

        /// <summary>Two cars 8 m apart (x -4 and 4, 12 m ahead), interaction held with the cursor on the left one.</summary>
        public static HostSession TwoCars(string ini, out int a, out int b)
        {
            HostSession session = new HostSession(ini);
            a = session.Spawn("spawn vehicle car -4 12 0");
            b = session.Spawn("spawn vehicle car 4 12 0");
            session.Run("tick 5", "key LMenu down", "tick 3", "mouse -0.1 0", "tick 4");
            return session;
        }

        /// <summary>
        /// Relies on a spawn command printing the handle as its last line; int.Parse throws
        /// otherwise.
        /// </summary>
        public int Spawn(string line) { return int.Parse(Run(line).Last()); }
        public Vector3 Position(int handle) { return Host.Find(handle).Position; }

        public void Dispose()
        {
            Host.Dispose();
            // Only IOException is swallowed, so a leftover locked file does not fail the run;
            // other errors still propagate.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
