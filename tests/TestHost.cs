using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Text;
using ChipDouglas.Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The engine's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChipDouglas.Tests
{
    // The host's part for the tests: the mod loader's load with a user's config, and a fresh
    // landed moon from the example's host world.
    public static class TestHost
    {
        static readonly StringBuilder log = new StringBuilder();

        static TestHost()
        {
            Console.SetOut(new Tee(Console.Out, log));
        }

        public static string Log { get { lock (log) return log.ToString(); } }
        public static void ClearLog() { lock (log) log.Clear(); }

        public static string NewRoot() => Path.Combine(Path.GetTempPath(), "ChipDouglasTests", Guid.NewGuid().ToString("N"));

        // Loads the plug-in as the mod loader does; an earlier load and its patches are gone first.
        public static Plugin Load(string config = null, string root = null)
        {
            new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
            foreach (Plugin.Runner r in UnityEngine.Object.FindObjectsOfType<Plugin.Runner>()) UnityEngine.Object.Destroy(r.gameObject);
            foreach (Plugin p in UnityEngine.Object.FindObjectsOfType<Plugin>()) UnityEngine.Object.Destroy(p.gameObject);
            // The assets an earlier load read are gone too, as in a fresh game process.
            Plugin.BodyMesh = Plugin.DoorMesh = null; Plugin.Clips = null; Plugin.AtlasPng = Plugin.HeadJpg = null;
            const BindingFlags f = BindingFlags.Static | BindingFlags.NonPublic;
            foreach (var bank in (List<AudioClip>[])typeof(ChipSounds).GetField("banks", f).GetValue(null)) bank.Clear();
            Array.Clear((bool[])typeof(ChipSounds).GetField("userProvided", f).GetValue(null));
            typeof(ChipSounds).GetField("placeholders", f).SetValue(null, false);
            root = root ?? NewRoot();
            if (config != null) HostWorld.WriteUserConfig(root, config);
            ClearLog();
            return HostWorld.LoadPlugin(root);
        }

        static string hidden;
        static bool Hide(string name, ref Stream __result)
        {
            if (name != "ChipDouglas." + hidden) return true;
            __result = null;
            return false;
        }

        // Runs a load with one of the plug-in's embedded files missing.
        public static T WithoutResource<T>(string file, Func<T> load)
        {
            var h = new Harmony("tests.missing-resource");
            h.Patch(AccessTools.Method(typeof(Plugin).Assembly.GetType(), "GetManifestResourceStream", new[] { typeof(string) }),
                prefix: new HarmonyMethod(typeof(TestHost), nameof(Hide)));
            hidden = file;
            try { return load(); }
            finally { hidden = null; h.UnpatchAll("tests.missing-resource"); }
        }

        // The plug-in loaded with the given config, and a landed moon after the game's start-up.
        public static HostWorld World(string config = null)
        {
            Load(config);
            Engine.UnloadScene();
            HostWorld w = HostWorld.Build();
            w.StartRound();
            return w;
        }

        sealed class Tee : TextWriter
        {
            readonly TextWriter inner;
            readonly StringBuilder copy;
            public Tee(TextWriter inner, StringBuilder copy) { this.inner = inner; this.copy = copy; }
            public override Encoding Encoding => inner.Encoding;
            public override void Write(char value) { lock (copy) copy.Append(value); }
            public override void Write(string value) { lock (copy) copy.Append(value); }
            public override void WriteLine(string value) { lock (copy) copy.Append(value).Append('\n'); }
        }
    }
}
