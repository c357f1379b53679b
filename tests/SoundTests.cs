/*
 * These tests check how the plug-in finds, loads and falls back on its sounds, run against a fresh
 * config root each time. Start builds the user's sounds folder, runs a callback that writes WAV,
 * OGG or MP3 files into it, boots the host and pumps frames until the summary line is logged. The
 * tests then check the returned log and the results of ChipSounds.Get, Size and IsReal. The user
 * field is shared between Start and U, so U only points at the right folder once Start has set it,
 * which includes inside the drop callback. The built-in test uses Harmony to patch Assembly so the
 * plug-in sees extra resources, and it removes the patches in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ChipDouglas.Tests
{
    // J6: the sound folders, the loading of players' files, built-ins, fallbacks and placeholders.
    public class SoundTests
    {
        /// <summary>
        /// Holds the sounds folder of the most recent Start. Each test overwrites it with a new
        /// root, so paths from an earlier test are never reused.
        /// </summary>
        static string user;

        // A user drops files into <config>/ChipDouglas/sounds, then the game starts: the runner's
        // Start and the frames until the summary is logged. Gives the log.
        static string Start(Action drop)
        {
            string root = TestHost.NewRoot();
            user = Path.Combine(root, "BepInEx", "config", "ChipDouglas", "sounds");
            Directory.CreateDirectory(user);
            drop();
            TestHost.Load(root: root);
            Engine.UnloadScene();
            // Pumps at most 100 frames and stops as soon as the summary has been logged; if it
            // never appears, the assertion below fails with the whole log.
            for (int i = 0; i < 100 && !TestHost.Log.Contains("Sounds:"); i++) Engine.Frame();
            Assert.Contains("Sounds:", TestHost.Log);
            return TestHost.Log;
        }

        static string U(string rel) => Path.Combine(user, rel);

        /// <summary>
        /// CallerFilePath fills in this source file's own path at compile time, so sample files
        /// resolve from the data folder beside the tests, whatever the working directory.
        /// </summary>
        static string Data(string name, [CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here), "data", name);

        // A 16-bit mono tone at 22050 Hz.
        static void Wav(string path, float seconds)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Sample count, rounded: 0.5 s gives 11025 samples and 0.005 s gives
            // Math.Round(110.25) = 110 samples.
            int n = (int)Math.Round(22050 * seconds);
            using var w = new BinaryWriter(File.Create(path));
            // The RIFF size counts everything after this field: 36 header bytes plus 2 bytes per
            // 16-bit sample.
            w.Write("RIFF"u8.ToArray()); w.Write(36 + n * 2); w.Write("WAVEfmt "u8.ToArray());
            // The fmt chunk is 16 bytes long: PCM format 1, one channel, 22050 Hz, a byte rate of
            // 22050 × 2 = 44100, a block align of 2 and 16 bits per sample.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050); w.Write(44100); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(n * 2);
            // Each sample is a sine wave at amplitude 8000, well inside the short range, so
            // nothing clips.
            for (int i = 0; i < n; i++) w.Write((short)(Math.Sin(i * 0.09) * 8000));
        }

        [Fact]
        public void StartMakesTheFoldersAndLoadsTheDroppedFilesInOrder()
        {
            string log = Start(() =>
            {
                Wav(U("greet/hello.wav"), 0.5f);
                // The user's own note stands where the placeholder text would go; the assertion
                // below shows the loader leaves an existing file untouched.
                File.WriteAllText(U("greet/put_greet_sounds_here.txt"), "my own note");
                File.Copy(Data("Chip Hurt-1.ogg"), U("Chip Hurt-1.ogg"));
                File.Copy(Data("wave_goodbye.mp3"), U("wave_goodbye.mp3"));
            });
            foreach (string f in ChipSounds.Folders)
                Assert.True(File.Exists(U(f + "/put_" + f + "_sounds_here.txt")), f);
            Assert.Equal("my own note", File.ReadAllText(U("greet/put_greet_sounds_here.txt")));
            // Folders that had no note get one that begins with that category's description.
            Assert.StartsWith(ChipSounds.Descriptions[ChipSounds.Roam], File.ReadAllText(U("roam/put_roam_sounds_here.txt")));

            // Sorted by path; each decoded to its true length (the .ogg holds 6615 samples, the
            // .mp3 22 MPEG-2 frames of 576 samples with no gapless tag, both at 22050 Hz).
            int hurt = log.IndexOf("Sound 'Chip Hurt-1.ogg' -> hurt (0.30 s)");
            int greet = log.IndexOf("Sound 'hello.wav' -> greet (0.50 s)");
            int wave = log.IndexOf("Sound 'wave_goodbye.mp3' -> wave (0.57 s)");
            Assert.True(hurt >= 0 && greet > hurt && wave > greet, log);
            Assert.Equal(0.3f, ChipSounds.Get(ChipSounds.Hurt, 0).length, 5);
            Assert.Equal(0.5f, ChipSounds.Get(ChipSounds.Greet, 0).length, 5);
            Assert.Equal(22 * 576 / 22050f, ChipSounds.Get(ChipSounds.Wave, 0).length, 5);
            Assert.Equal("wave_goodbye", ChipSounds.Get(ChipSounds.Wave, 0).name);

            // The lever and death borrow the loaded wave and hurt clips.
            Assert.Same(ChipSounds.Get(ChipSounds.Wave, 0), ChipSounds.Get(ChipSounds.Lever, 0));
            Assert.Same(ChipSounds.Get(ChipSounds.Hurt, 0), ChipSounds.Get(ChipSounds.Die, 0));
            Assert.True(ChipSounds.IsReal(ChipSounds.Lever) && ChipSounds.IsReal(ChipSounds.Die));
            // In the summary, a category with no clip reads silent, a borrowing category reads
            // uses-<source>, and step, with no file of its own, reads placeholder.
            Assert.Contains("Sounds: roam=silent greet=1 custom ", log);
            Assert.Contains(" wave=1 custom prank=silent lever=uses-wave step=placeholder die=uses-hurt hurt=1 custom ", log);
        }

        [Fact]
        public void FilesAreClassifiedByFolderNameAliasAndDeepestFolder()
        {
            string log = Start(() =>
            {
                // Cases covered: a nested folder, where the deepest folder (angry) wins; a folder
                // name with a space and mixed case; name prefixes with and without a "Chip" form;
                // aliases such as knocking and free_; and a file in an unknown folder whose name
                // matches nothing.
                foreach (string f in new[] { "greet/angry/deep.wav", "drill Loop/whir.wav", "Chip Greet-2.wav", "ChipDouglas-Laugh.wav",
                                             "door_walkaway_1.wav", "knocking_loud.wav", "misc/knock_sfx_2.wav", "free_cable.wav", "misc/random_noise.wav" })
                    Wav(U(f), 0.1f);
            });
            foreach (string line in new[] { "'deep.wav' -> angry", "'whir.wav' -> drill_loop", "'Chip Greet-2.wav' -> greet",
                                             "'ChipDouglas-Laugh.wav' -> laugh", "'door_walkaway_1.wav' -> door_walkaway",
                                             "'knocking_loud.wav' -> knock_sfx", "'knock_sfx_2.wav' -> knock_sfx", "'free_cable.wav' -> cable" })
                Assert.Contains("Sound " + line + " (0.10 s)", log);
            Assert.Contains("Skipping sound 'random_noise.wav': put it in a sounds/<category>/ folder or start its name with a category", log);
            Assert.DoesNotContain("Sound 'random_noise.wav'", log);
            // The .txt notes are never treated as sounds.
            Assert.DoesNotContain("put_greet_sounds_here", log);
            Assert.Contains(" greet=1 custom ", log);
            // Both knocking_loud and knock_sfx_2 land in knock_sfx, so the plain knock category
            // stays silent.
            Assert.Contains(" knock=silent knock_sfx=2 custom ", log);
        }

        [Fact]
        public void AnEmptyOrUndecodableFileIsRefusedAndTheNextStillLoads()
        {
            string log = Start(() =>
            {
                Wav(U("greet/a.wav"), 0.4f);
                File.WriteAllBytes(U("greet/b.wav"), new byte[0]);
                File.WriteAllText(U("greet/c.ogg"), "not a vorbis stream at all");
                File.WriteAllText(U("greet/d.mp3"), "not an mpeg stream either");
                // A 110-sample tone is refused with the same message as the empty and garbage
                // files.
                Wav(U("greet/e.wav"), 0.005f);
                Wav(U("greet/f.wav"), 0.6f);
            });
            foreach (string bad in new[] { "b.wav", "c.ogg", "d.mp3", "e.wav" })
            {
                Assert.Contains("Sound '" + bad + "' is empty or not a supported format.", log);
                Assert.DoesNotContain("Sound '" + bad + "' ->", log);
            }
            Assert.Contains("Could not decode 'b.wav': the audio data is empty", log);
            Assert.Contains("Could not decode 'c.ogg': not a valid Ogg Vorbis file", log);
            Assert.Contains("Sound 'f.wav' -> greet (0.60 s)", log);
            Assert.Equal(2, ChipSounds.Size(ChipSounds.Greet));
            // Only the two good files remain, still in path order: a, then f.
            Assert.Equal(new[] { "a", "f" }, new[] { ChipSounds.Get(ChipSounds.Greet, 0).name, ChipSounds.Get(ChipSounds.Greet, 1).name });
            Assert.Contains(" greet=2 custom ", log);
        }

        [Fact]
        public void OwnClipsStaySiblingsLendOnlyLoadedClipsAndPlaceholdersFillTheRest()
        {
            string log = Start(() => Wav(U("greet/own.wav"), 0.3f));
            Assert.Equal(1, ChipSounds.Size(ChipSounds.Greet));
            Assert.Equal("own", ChipSounds.Get(ChipSounds.Greet, 0).name);
            Assert.True(ChipSounds.IsReal(ChipSounds.Greet));
            // Wave and hurt only have placeholders, which are never lent.
            Assert.Equal("chip_wave", ChipSounds.Get(ChipSounds.Wave, 0).name);
            Assert.Equal("chip_hurt", ChipSounds.Get(ChipSounds.Hurt, 0).name);
            Assert.Contains(" lever=silent step=placeholder die=silent ", log);
            foreach (int cat in new[] { ChipSounds.Roam, ChipSounds.Lever, ChipSounds.Die, ChipSounds.Tv, ChipSounds.Knock, ChipSounds.Gift })
            {
                Assert.Equal(0, ChipSounds.Size(cat));
                Assert.Null(ChipSounds.Get(cat, 0));
                Assert.False(ChipSounds.IsReal(cat));
            }
            // Every remaining category has at least one placeholder longer than 0.1 s, and none of
            // them counts as real.
            for (int cat = 0; cat < ChipSounds.Count; cat++)
            {
                if (new[] { ChipSounds.Roam, ChipSounds.Greet, ChipSounds.Lever, ChipSounds.Die, ChipSounds.Tv, ChipSounds.Knock, ChipSounds.Gift }.Contains(cat)) continue;
                Assert.True(ChipSounds.Size(cat) > 0, ChipSounds.Folders[cat]);
                Assert.False(ChipSounds.IsReal(cat), ChipSounds.Folders[cat]);
                Assert.StartsWith("chip_", ChipSounds.Get(cat, 0).name);
                Assert.True(ChipSounds.Get(cat, 0).length > 0.1f);
            }
            Assert.Equal(2, ChipSounds.Size(ChipSounds.Chatter));
        }

        [Fact]
        public void GetMapsNegativeAndLargeIndices()
        {
            Start(() => { foreach (string n in new[] { "a", "b", "c" }) Wav(U("greet/" + n + ".wav"), 0.1f); });
            string Name(int i) => ChipSounds.Get(ChipSounds.Greet, i).name;
            // With three clips, the expected names match taking the absolute index modulo 3: 7
            // gives 1 (b), -5 gives 5 and then 2 (c), -1 gives 1 (b), and int.MaxValue - 1 is
            // divisible by 3, so it gives 0 (a).
            Assert.Equal(new[] { "a", "b", "c", "b", "c", "b", "a" }, new[] { Name(0), Name(1), Name(2), Name(7), Name(-5), Name(-1), Name(int.MaxValue - 1) });
            // A category outside 0..Count-1 gives null from Get and 0 from Size, without throwing.
            Assert.Null(ChipSounds.Get(-1, 0));
            Assert.Null(ChipSounds.Get(ChipSounds.Count, 0));
            Assert.Equal(0, ChipSounds.Size(ChipSounds.Count));
        }

        // Built-in recordings as resources of the plug-in's assembly: ChipDouglas.snd.<category>.<name>.
        static readonly string[] builtIns = { "ChipDouglas.snd.alert.shout.wav", "ChipDouglas.snd.greet.hey.wav", "ChipDouglas.snd.Alert.case.wav" };
        /// <summary>
        /// The WAV bytes served for every injected resource name.
        /// </summary>
        static byte[] builtInWav;

        /// <summary>
        /// A Harmony postfix: Harmony binds __instance to the Assembly and __result to the returned
        /// array. Only the plug-in's own assembly gets the extra names.
        /// </summary>
        static void AddBuiltIns(Assembly __instance, ref string[] __result)
        {
            if (__instance == typeof(Plugin).Assembly) __result = __result.Concat(builtIns).ToArray();
        }

        /// <summary>
        /// A Harmony prefix: returning false skips the real method and returns __result, while
        /// returning true lets other assemblies and names load normally.
        /// </summary>
        static bool BuiltInStream(Assembly __instance, string name, ref Stream __result)
        {
            if (__instance != typeof(Plugin).Assembly || !builtIns.Contains(name)) return true;
            __result = new MemoryStream(builtInWav);
            return false;
        }

        [Fact]
        public void BuiltInsFillOnlyCategoriesWithoutLooseFiles()
        {
            string tmp = Path.Combine(TestHost.NewRoot(), "b.wav");
            Wav(tmp, 0.2f);
            builtInWav = File.ReadAllBytes(tmp);
            // GetType() returns the runtime subclass of Assembly, so the patches hit the override
            // that actually runs rather than the base method.
            var t = typeof(Plugin).Assembly.GetType();
            var h = new Harmony("tests.built-in-sounds");
            h.Patch(AccessTools.Method(t, "GetManifestResourceNames"), postfix: new HarmonyMethod(typeof(SoundTests), nameof(AddBuiltIns)));
            h.Patch(AccessTools.Method(t, "GetManifestResourceStream", new[] { typeof(string) }), prefix: new HarmonyMethod(typeof(SoundTests), nameof(BuiltInStream)));
            string log;
            try { log = Start(() => Wav(U("greet/mine.wav"), 0.1f)); }
            finally { h.UnpatchAll("tests.built-in-sounds"); }
            Assert.Equal(1, ChipSounds.Size(ChipSounds.Alert));
            Assert.Equal("alert.shout", ChipSounds.Get(ChipSounds.Alert, 0).name);
            Assert.Equal(0.2f, ChipSounds.Get(ChipSounds.Alert, 0).length, 5);
            Assert.True(ChipSounds.IsReal(ChipSounds.Alert));
            // A loaded built-in is also written to the cache as <category>.<name>, using the
            // lower-case category.
            Assert.True(File.Exists(Path.Combine(BepInEx.Paths.CachePath, "ChipDouglas", "alert.shout.wav")));
            Assert.Equal(1, ChipSounds.Size(ChipSounds.Greet));
            Assert.Equal("mine", ChipSounds.Get(ChipSounds.Greet, 0).name);
            Assert.Contains(" greet=1 custom ", log);
            Assert.Contains(" alert=built-in ", log);
        }
    }
}
