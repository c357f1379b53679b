// The start: lays out a game root, loads the plug-in, builds a landed moon, turns on the debug
// keys as a user would, presses F7 and runs frames for the seconds given, printing the log.
// Further keys on the command line (e.g. F6) are pressed after that, each followed by as many
// seconds of frames.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ChipDouglas.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 6f;
            string root = Path.Combine(Path.GetTempPath(), "ChipDouglasGame");
            if (Directory.Exists(root)) Directory.Delete(root, true);

            // What a user did before this run: switched the debug keys on and dropped sounds in.
            HostWorld.WriteUserConfig(root, "[Interface]\nShowHints = true\n[Debug]\nEnableDebugKeys = true\nLogStates = true\n");
            string sounds = Path.Combine(root, "BepInEx", "config", Plugin.Name, "sounds");
            WriteTone(Path.Combine(sounds, "greet", "hello there.wav"), 0.8f);
            WriteTone(Path.Combine(sounds, "Chip Laugh-2.wav"), 0.4f);
            // The sample files stay in the project folder (example/sounds): the plug-in also searches
            // every folder under its own DLL's folder (a pack install), so a copy in the output would
            // load each file twice (and, through the tests' reference, in every test).
            string samples = Path.Combine(Path.GetDirectoryName(SourceFile()), "sounds");
            if (Directory.Exists(samples))
                foreach (string f in Directory.GetFiles(samples)) File.Copy(f, Path.Combine(sounds, Path.GetFileName(f)));

            HostWorld.LoadPlugin(root);
            HostWorld world = HostWorld.Build();
            world.StartRound();
            Engine.Run(0.5f);
            // A player reads his file on the terminal.
            foreach (CompatibleNoun n in Array.Find(world.Terminal.terminalNodes.allKeywords, k => k.word == "info").compatibleNouns)
                Console.WriteLine("Terminal> info " + n.noun.word + ": " + n.result.displayText.Split('\n')[0]);
            for (int i = 0; i < Math.Max(1, args.Length); i++)
            {
                HostWorld.Press(i == 0 ? Key.F7 : Enum.Parse<Key>(args[i], true));
                Engine.Run(seconds);
            }
            foreach (string tip in world.Hud.Tips) Console.WriteLine("HUD> " + tip);
            Console.WriteLine("Config file: " + Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));
        }

        static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

        // A short 16-bit mono tone, as a user's recording.
        static void WriteTone(string path, float length)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int n = (int)(22050 * length);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 2); w.Write("WAVEfmt "u8.ToArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
                w.Write("data"u8.ToArray()); w.Write(n * 2);
                for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(i * 2 * Math.PI * 330 / 22050) * 8000));
            }
        }
    }
}
