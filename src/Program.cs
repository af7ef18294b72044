/*
 * Reads command-line switches in any letter case into an install, uninstall or apply mode plus up
 * to four values for apply, sets static options on SetupWindow and Engine, and then runs a WPF
 * application showing one SetupWindow.
 */
using System;
using System.Windows;

namespace ValriVio
{
    static class Program
    {
        // setup.exe [/uninstall] [/quiet] [/task NAME] [/apply FILE SHA256 [VERSION [DIR]]]
        [STAThread]
        static void Main(string[] args)
        {
            var mode = Mode.Install;
            string file = null, sha = null, version = null, dir = null;
            for (int i = 0; i < args.Length; i++)
            {
                // مقدار بعدی، اگر خودش سوییچ نباشه
                string Next() => i + 1 < args.Length && !args[i + 1].StartsWith("/") ? args[++i] : null;
                // Unknown switches fall through the switch and are ignored.
                switch (args[i].ToLowerInvariant())
                {
                    case "/uninstall": mode = Mode.Uninstall; break;
                    case "/quiet": SetupWindow.Auto = true; break;
                    case "/task": Engine.LaunchTask = Next(); break;
                    case "/apply":
                        mode = Mode.Apply;
                        file = Next();
                        sha = Next();
                        version = Next();
                        dir = Next();
                        break;
                }
            }
            new Application().Run(new SetupWindow(mode, file, sha, version, dir));
        }
    }
}
