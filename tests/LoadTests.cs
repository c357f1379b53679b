/*
 * Loads the plug-in through TestHost.Load, optionally with config text, and checks the written
 * config file, the log and the Harmony patches. Small mesh and clip files are built in memory with
 * BinaryWriter and given to the readers, both to check that broken input is refused and to trace
 * clip sampling. ParseVec is checked under a culture whose decimal separator is a comma.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ChipDouglas.Tests
{
    // J1: the load, and the model formats and settings it rests on.
    public class LoadTests
    {
        /// <summary>
        /// Reads the file that the load writes under BepInEx's config path, named after the
        /// plug-in's Guid.
        /// </summary>
        static string ConfigText() => File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));

        [Fact]
        public void LoadWritesTheConfigLoadsTheModelAndPatches()
        {
            TestHost.Load();
            string cfg = ConfigText();
            // Every section must be present in the written file.
            foreach (string section in new[] { "Spawning", "Phase 1 - Roaming", "Phase 2 - Clingy", "Phase 3 - Angry", "Doors", "Ship Visits", "Gifts", "Audio", "Interface", "Debug" })
                Assert.Contains("[" + section + "]", cfg);
            // BepInEx writes one "# Setting type" line per entry, so this counts 80 settings.
            Assert.Equal(80, cfg.Split('\n').Count(l => l.StartsWith("# Setting type")));
            Assert.Contains("## Hits he takes before dying (a shovel hit is 1).", cfg);
            Assert.Contains("Model loaded: 4 vertices, 25 animations.", TestHost.Log);
            Assert.Contains("ChipDouglas 0.3.1 loaded.", TestHost.Log);
            // Exactly one Runner object exists after the load.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Plugin.Runner>());
            // The StartOfRound.Awake postfix must be owned by the plug-in's Guid, and
            // RoundManager.LoadNewLevel must carry exactly one prefix.
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "Awake"));
            Assert.Contains(info.Postfixes, p => p.owner == Plugin.Guid);
            Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "LoadNewLevel")).Prefixes.Single());
        }

        [Fact]
        public void UserValuesAreReadAndOldDefaultsMigrated()
        {
            // Interval 20, chance 0.22 and cooldown 120 come back as 10, 0.45 and 60, and the file
            // is rewritten with the new chance. Rarity 7 is read as given.
            TestHost.Load("[Spawning]\nRarity = 7\n[Ship Visits]\nCheckInterval = 20\nChance = 0.22\nCooldown = 120\n");
            Assert.Equal(7, Plugin.Rarity.Value);
            Assert.Equal(10f, Plugin.ShipVisitInterval.Value);
            Assert.Equal(0.45f, Plugin.ShipVisitChance.Value);
            Assert.Equal(60f, Plugin.ShipVisitCooldown.Value);
            Assert.Contains("Chance = 0.45", ConfigText());

            // Values other than those three, here 21, 0.3 and 90, are kept as written.
            TestHost.Load("[Ship Visits]\nCheckInterval = 21\nChance = 0.3\nCooldown = 90\n");
            Assert.Equal(21f, Plugin.ShipVisitInterval.Value);
            Assert.Equal(0.3f, Plugin.ShipVisitChance.Value);
            Assert.Equal(90f, Plugin.ShipVisitCooldown.Value);
        }

        [Fact]
        public void AMissingResourceIsLoggedAndTheLoadGoesOn()
        {
            // head.jpg is hidden only during this load. The failure is logged with its exception
            // text, that one asset stays null, the others still load, and patching still happens.
            TestHost.WithoutResource("head.jpg", () => TestHost.Load());
            Assert.Contains("Could not load the embedded model: System.IO.FileNotFoundException: Embedded resource missing: head.jpg", TestHost.Log);
            Assert.Null(Plugin.HeadJpg);
            Assert.NotNull(Plugin.AtlasPng);
            Assert.Contains("ChipDouglas 0.3.1 loaded.", TestHost.Log);
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Terminal), "Start")).Postfixes);
        }

        // A CHM1 mesh: bones, vertices, one submesh; the broken field is set by the caller.
        static byte[] Mesh(string magic = "CHM1", int bones = 2, int boneIndex = 1, int vertexIndex = 2)
        {
            // Writes a 4-byte ASCII magic and a bone count, then at most two bone records whatever
            // count was written. Each record is a length byte and a one-letter name, an int of -1
            // for the first bone and 0 for the second, and three floats. Next come three vertices,
            // each with 8 floats all equal to its index and an 8-byte block that starts with the
            // bone index. Last is one submesh with three ushort indices.
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(System.Text.Encoding.ASCII.GetBytes(magic));
            w.Write(bones);
            // With bones = 65 only two records follow the count, so the reader must refuse on the
            // count itself before reading further.
            for (int i = 0; i < Math.Min(bones, 2); i++) { w.Write((byte)1); w.Write((byte)('A' + i)); w.Write(i - 1); w.Write(0f); w.Write((float)i); w.Write(0f); }
            w.Write(3);
            for (int v = 0; v < 3; v++)
            {
                for (int k = 0; k < 8; k++) w.Write((float)v);
                // Defaults give bone index 1 of 2 bones and vertex index 2 of 3 vertices, both in
                // range; passing 2 or 3 puts them just out of range.
                w.Write(new byte[] { (byte)boneIndex, 0, 0, 0, 255, 0, 0, 0 });
            }
            w.Write(1); w.Write(3); w.Write((byte)0);
            w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)vertexIndex);
            return m.ToArray();
        }

        // A CHA1 file with one clip of the given frames; bone 0 turns 90° about y by the last frame.
        static byte[] Anim(string magic = "CHA1", int frames = 3, bool loop = true)
        {
            // Writes the magic, two ints, the clip name "walk" with its length byte, and the
            // clip's header fields. Then for each frame it writes a hips position of (0, f, 0) and
            // a rotation of four shorts scaled by 32767.
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(System.Text.Encoding.ASCII.GetBytes(magic));
            w.Write(1); w.Write(1);
            w.Write((byte)4); w.Write("walk".ToCharArray());
            w.Write(10f); w.Write(frames); w.Write((byte)(loop ? 1 : 0)); w.Write(1u); w.Write(1f);
            for (int f = 0; f < frames; f++)
            {
                w.Write(0f); w.Write((float)f); w.Write(0f);
                // The half angle is π/4 only on the last frame, which gives a 90° turn about y; a
                // one-frame clip gets no turn at all.
                float half = f == frames - 1 && frames > 1 ? Mathf.PI / 4f : 0f;
                w.Write((short)0); w.Write((short)Math.Round(Math.Sin(half) * 32767)); w.Write((short)0); w.Write((short)Math.Round(Math.Cos(half) * 32767));
            }
            return m.ToArray();
        }

        [Theory]
        [InlineData("header")]
        [InlineData("bone count")]
        [InlineData("bone index")]
        [InlineData("vertex index")]
        public void BrokenMeshesAreRefused(string broken)
        {
            byte[] data = broken == "header" ? Mesh(magic: "CHM2") : broken == "bone count" ? Mesh(bones: 65)
                : broken == "bone index" ? Mesh(boneIndex: 2) : Mesh(vertexIndex: 3);
            // Each broken file must throw InvalidDataException with the case's own wording in the
            // message. A bad vertex index is reported as "bad index".
            var e = Assert.Throws<InvalidDataException>(() => ChipMeshData.Load(new MemoryStream(data)));
            Assert.Contains(broken == "header" ? "header" : broken == "vertex index" ? "bad index" : broken, e.Message);
            // A well-formed mesh still loads its 3 positions afterwards.
            Assert.Equal(3, ChipMeshData.Load(new MemoryStream(Mesh())).Positions.Length);
        }

        [Fact]
        public void BrokenClipsAreRefused()
        {
            Assert.Throws<InvalidDataException>(() => ChipClip.LoadAll(new MemoryStream(Anim(magic: "CHAX"))));
            // A clip of one frame is refused on its frame count.
            Assert.Contains("frame count", Assert.Throws<InvalidDataException>(() => ChipClip.LoadAll(new MemoryStream(Anim(frames: 1)))).Message);
        }

        [Fact]
        public void SamplingWrapsLoopsHoldsClampedClipsAndBlends()
        {
            ChipClip loop = ChipClip.LoadAll(new MemoryStream(Anim()))["walk"];
            ChipClip once = ChipClip.LoadAll(new MemoryStream(Anim(loop: false)))["walk"];
            var rot = new Quaternion[1];
            // Length is 0.2 s; hips y runs 0, 1, 2 over the frames.
            loop.Sample(0.25f, rot, out Vector3 hips);
            Assert.Equal(0.5f, hips.y, 3);
            // -0.05 wraps to 0.15, halfway between frames 1 and 2, so hips y is 1.5 and the turn
            // is halfway from 0° to 90°, which is 45°.
            loop.Sample(-0.05f, rot, out hips);
            Assert.Equal(1.5f, hips.y, 3);
            Assert.Equal(45f, rot[0].eulerAngles.y, 1);
            // A non-looping clip clamps 5 s to its last frame, so hips y is 2 and the turn is 90°.
            once.Sample(5f, rot, out hips);
            Assert.Equal(2f, hips.y, 3);
            Assert.Equal(90f, rot[0].eulerAngles.y, 1);
        }

        [Fact]
        public void ParseVecReadsAnyCultureAndFallsBackOnJunk()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            // In de-DE the decimal separator is a comma, so the parse must not follow the thread
            // culture. The previous culture is restored in finally so later tests are unaffected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Vector3 fallback = new Vector3(9f, 9f, 9f);
                Assert.Equal(new Vector3(0f, 0.25f, -0.35f), Plugin.ParseVec(" 0.0, 0.25 ,-0.35", fallback));
                // "1,5" gives two parts, not the number 1.5, so the fallback is returned.
                Assert.Equal(fallback, Plugin.ParseVec("1,5", fallback));
                Assert.Equal(fallback, Plugin.ParseVec("a, b, c", fallback));
                Assert.Equal(fallback, Plugin.ParseVec(null, fallback));
            }
            finally { Thread.CurrentThread.CurrentCulture = before; }
        }
    }
}
