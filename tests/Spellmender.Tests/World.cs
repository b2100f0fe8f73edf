/*
 * Test helpers. World is one game for the whole test run, started as a player starts it: the game
 * folder laid out by the example's Game.Install, the test-made mods added, then the preloader,
 * the chainloader and BootstrapManager. Tests share it (Harmony patches and static state stay),
 * so they run one at a time. Example runs the example program in a process of its own on a game
 * folder of its own, for the starts that need other files or settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spellmender.Tests
{
    public static class World
    {
        public static readonly string Root = NewFolder("world");
        private static readonly Recorder log = new Recorder(Console.Out);

        static World()
        {
            Console.SetOut(log);
            Example.Game.Install(Root);
            // The player turned the spell-cast diagnostics on, so the World has them too.
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "magearena.spellmender.cfg"),
                "[BlackMagicAPI]\nSpellCastDiagnostics = true\n");
            TestMods.Install(Path.Combine(Root, "BepInEx", "plugins"));
            Example.Game.Start(Root);
            EngineLoop.Run(1f);
        }

        /// <summary>Position in the log, for Since.</summary>
        public static int Mark()
        {
            return log.Length;
        }

        /// <summary>What was logged since the mark.</summary>
        public static string Since(int mark)
        {
            return log.Text(mark);
        }

        public static string Log
        {
            get { return log.Text(0); }
        }

        /// <summary>Presses the key and runs the frame in which it is down.</summary>
        public static void Press(KeyCode key)
        {
            BepInEx.UnityInput.Press(key);
            EngineLoop.Frame();
        }

        public static Assembly Plugin(string guid)
        {
            return Chainloader.PluginInfos[guid].Instance.GetType().Assembly;
        }

        /// <summary>A type of a plugin's assembly, such as a Spellmender class.</summary>
        public static Type Type(string guid, string name)
        {
            return Plugin(guid).GetType(name, true);
        }

        public static string NewFolder(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "spellmender-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private sealed class Recorder : TextWriter
        {
            private readonly TextWriter echo;
            private readonly StringBuilder text = new StringBuilder();

            public Recorder(TextWriter echo)
            {
                this.echo = echo;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public int Length
            {
                get { lock (text) return text.Length; }
            }

            public string Text(int from)
            {
                lock (text) return text.ToString(from, text.Length - from);
            }

            public override void Write(char value)
            {
                lock (text) text.Append(value);
                echo.Write(value);
            }

            public override void Write(string value)
            {
                lock (text) text.Append(value);
                echo.Write(value);
            }
        }
    }

    public static class ExampleRun
    {
        /// <summary>Runs the example on the game folder (installing it first when new) and
        /// returns what it printed.</summary>
        public static string Start(string game, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add("--game");
            start.ArgumentList.Add(game);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEndAsync().Result + process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "the example did not stop");
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }
    }
}
