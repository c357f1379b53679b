using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace ChipDouglas
{
    /// <summary>
    /// Chip's sound bank.
    ///
    /// Built-in recordings (baked into the mod DLL) play by default. Clips
    /// dropped into the sound folders (any .ogg/.wav/.mp3 mix) replace that
    /// category; several files in a folder mean Chip picks one at random.
    /// A category without its own clip uses its closest sibling sound (wave
    /// for the lever, hurt for death, taunt for the walkie, prank for the
    /// power/lockout/cable pranks) and then the procedural placeholders.
    /// </summary>
    static class ChipSounds
    {
        /// <summary>
        /// These values index Folders, Descriptions, Fallback and banks, and Aliases maps names to
        /// them. Count must equal the length of each array.
        /// </summary>
        public const int Roam = 0;
        public const int Greet = 1;
        public const int Chatter = 2;
        public const int Angry = 3;
        public const int Laugh = 4;
        public const int Alert = 5;
        public const int DrillRev = 6;
        public const int DrillLoop = 7;
        public const int DrillHit = 8;
        public const int Bang = 9;
        public const int DoorRip = 10;
        public const int Wave = 11;
        public const int Prank = 12;
        public const int Lever = 13;
        public const int Step = 14;
        public const int Die = 15;
        public const int Hurt = 16;
        public const int DoorWalk = 17;
        public const int DoorCharge = 18;
        public const int DoorSlam = 19;
        public const int Attack = 20;
        public const int Taunt = 21;
        public const int Tv = 22;
        public const int Walkie = 23;
        public const int Knock = 24;
        public const int KnockSfx = 25;
        public const int Gift = 26;
        public const int Friend = 27;
        public const int Power = 28;
        public const int Lockout = 29;
        public const int Cable = 30;
        /// <summary>
        /// Every per-category array here (Folders, Descriptions, Fallback, banks, userProvided, and
        /// the working arrays in LoadAll) is sized or indexed by Count. Adding a category means
        /// appending a constant, raising Count, and adding an entry at the same position in each
        /// table.
        /// </summary>
        public const int Count = 31;

        /// <summary>
        /// Folder names do three jobs: the subfolder created under the config root, the name prefix
        /// ClassifyName matches for loose files, and the exact segment EmbeddedSounds expects after
        /// the resource prefix. They are already lowercase with underscores, so they compare equal
        /// to Norm output.
        /// </summary>
        public static readonly string[] Folders = {
            "roam", "greet", "chatter", "angry", "laugh", "alert",
            "drill_rev", "drill_loop", "drill_hit", "bang", "door_rip",
            "wave", "prank", "lever", "step", "die", "hurt",
            "door_walkaway", "door_charge", "door_slam", "attack", "taunt",
            "tv", "walkie", "knock", "knock_sfx", "gift", "friend",
            "power", "lockout", "cable"};

        /// <summary>
        /// Written as the first paragraph of each category's note file by MakeConfigFolders, so
        /// entry i must describe category i.
        /// </summary>
        public static readonly string[] Descriptions = {
            "Phase 1: humming/whistling while he wanders around before he's seen anyone. Silent until you add a clip.",
            "Phase 2 starts: the first thing he says when he spots you (\"Hey buddy!\").",
            "Phase 2: random clingy lines while he's getting in your way.",
            "Phase 2 -> 3: he snaps because you ditched him (sprinted away, left the building, or got out of his sight). Cuts off whatever he was saying.",
            "Creepy laughs/giggles while angry-wandering and after a kill.",
            "Ship visit: shouted at the ship to announce himself.",
            "Drill being revved when he pulls it out.",
            "Drill whirring loop while it's out (should loop cleanly).",
            "Drill grinding into a player.",
            "Fist banging on the ship door.",
            "Door breakdown: plays from the moment he slams into the door (crash, then screaming in the doorway). His ~7.5 s doorway stance is timed to the included clip.",
            "Waving goodbye as he leaves the ship.",
            "Said while he messes with the terminal/lights/teleporter.",
            "Said right before he pulls the ship lever. Uses his wave goodbye until you add a clip.",
            "Footsteps.",
            "Death. Uses his hurt sound until you add a clip.",
            "Getting hit.",
            "Door sequence: footsteps as he calmly walks away from the door he's about to break.",
            "Door sequence: the wind-up as he turns back and charges. He waits at the far end so this clip ends right as he hits the door.",
            "Door sequence: the body slamming into the door (layered with door_rip).",
            "Battle scream as he whips out the drill and lunges at you (cuts off whatever he was saying).",
            "Phase 3: random insults/creepy lines while he's angry (chasing or creep-wandering), mixed in with the laughs.",
            "Ship prank: said as he plops down in front of the ship TV. Uses his prank line until you add a clip.",
            "Phase 3: lines he says over every switched-on walkie-talkie, wherever you are (several = random).",
            "Said through a door you shut on him, after knocking and before he breaks it down. Silent until you add a clip.",
            "The knocking itself (knuckles on a door).",
            "When he takes scrap you give him (and his Cable Box prank, instead of the prank line). Silent until you add a clip.",
            "Said to his best friend: when your friendship maxes out, and again whenever he runs into you later.",
            "Phase 3: as he kills the facility power at the breaker box (falls back to prank).",
            "Ship prank: as he shuts the ship door on whoever's outside (falls back to prank).",
            "Ship prank: messing with the ship monitors - free cable! (falls back to prank)."
        };

        // when a category ships without its own clip, use the closest
        // sibling sound before falling back to a placeholder tone
        static readonly int[] Fallback = {
            -1, -1, -1, -1, -1, -1,
            -1, -1, -1, -1, -1,
            -1, -1, Wave, -1, Hurt, -1,
            -1, -1, -1, -1, -1,
            -1, Taunt, -1, -1, -1, -1,
            Prank, Prank, Prank};

        /// <summary>
        /// Clips actually served for each category. Fill adds placeholders here, and LoadAll
        /// replaces the whole list for any category that loaded at least one recording. The static
        /// constructor creates every list, so no entry is null.
        /// </summary>
        static readonly List<AudioClip>[] banks = new List<AudioClip>[Count];

        /// <summary>
        /// Set by LoadAll once at least one recording, loose or built-in, is committed for the
        /// category. Bank, IsReal and Fill treat it as a real clip, and placeholders never set it.
        /// </summary>
        static readonly bool[] userProvided = new bool[Count];
        /// <summary>
        /// Guards EnsurePlaceholders so the synthesized clips are generated and added only on the
        /// first call.
        /// </summary>
        static bool placeholders;

        static ChipSounds()
        {
            for (int i = 0; i < Count; i++) banks[i] = new List<AudioClip>();
        }

        /// <summary>
        /// Picks the list to serve. When this category has no real recording but its Fallback
        /// sibling has a non-empty real list, the sibling's list wins over any placeholders here.
        /// With no lever clip and real wave clips, Lever returns the Wave list; with neither, it
        /// returns Lever's own list, which EnsurePlaceholders does not fill. Out-of-range
        /// categories give null.
        /// </summary>
        static List<AudioClip> Bank(int cat)
        {
            if (cat < 0 || cat >= Count) return null;
            if (!userProvided[cat] && Fallback[cat] >= 0 && userProvided[Fallback[cat]] &&
                banks[Fallback[cat]].Count > 0)
                return banks[Fallback[cat]];
            return banks[cat];
        }

        /// <summary>
        /// Counts through Bank, so a category borrowing its sibling reports the sibling's count;
        /// out of range gives 0.
        /// </summary>
        public static int Size(int cat) { var b = Bank(cat); return b == null ? 0 : b.Count; }
        public static bool HasOwn(int cat) { return cat >= 0 && cat < Count && userProvided[cat]; }
        /// <summary>
        /// Unlike HasOwn, this is also true when the category borrows a real recording from its
        /// Fallback sibling, and placeholders alone never make it true. It matches Bank's test
        /// except that Bank also requires the sibling list to be non-empty.
        /// </summary>
        public static bool IsReal(int cat)
        {
            if (cat < 0 || cat >= Count) return false;
            return userProvided[cat] || (Fallback[cat] >= 0 && userProvided[Fallback[cat]]);
        }

        /// <summary>
        /// Returns null when there is nothing to play. The index is folded into range by absolute
        /// value and modulo, so callers can pass any random or running counter: with three clips,
        /// index 7 and index -4 both give clip 1.
        /// </summary>
        public static AudioClip Get(int cat, int index)
        {
            var bank = Bank(cat);
            if (bank == null || bank.Count == 0) return null;
            if (index < 0) index = -index;
            return bank[index % bank.Count];
        }

        /// <summary>
        /// Maps the extension, ignoring case, to the decoder Unity's web request should use.
        /// UNKNOWN is how LoadAll skips non-audio files such as the note text files.
        /// </summary>
        static AudioType TypeOf(string f)
        {
            switch (Path.GetExtension(f).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        /// <summary>
        /// Canonical form for matching names against Folders and Aliases: " Drill-Rev " becomes
        /// "drill_rev".
        /// </summary>
        static string Norm(string s)
        {
            return s.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
        }

        // "drill_rev_2.ogg" -> category, by the name the recording starts
        // with; used for files that are not inside a category folder
        public static int ClassifyName(string fileName)
        {
            // An optional chip_ or chipdouglas_ prefix is removed after normalizing, so "Chip
            // Greet 2.ogg" is read as greet_2.
            string n = Norm(Path.GetFileNameWithoutExtension(fileName));
            if (n.StartsWith("chip_")) n = n.Substring(5);
            else if (n.StartsWith("chipdouglas_")) n = n.Substring(12);
            // The longest matching prefix across both tables wins, so a short name cannot claim a
            // longer one. drill_rev_2 matches only drill_rev. door_walkaway_1 picks folder
            // door_walkaway (13 chars) over alias door_walk (9). knocking_1 goes to KnockSfx
            // through alias knocking (8) rather than folder knock (5). No match leaves -1.
            int best = -1, bestLen = 0;
            for (int i = 0; i < Folders.Length; i++)
            {
                if (n.StartsWith(Folders[i]) && Folders[i].Length > bestLen)
                {
                    best = i; bestLen = Folders[i].Length;
                }
            }
            // Aliases compete under the same length rule, and on an exact tie the earlier match
            // stays because the test is strictly greater.
            foreach (var al in Aliases)
            {
                if (n.StartsWith(al.Key) && al.Key.Length > bestLen)
                {
                    best = al.Value; bestLen = al.Key.Length;
                }
            }
            return best;
        }

        /// <summary>
        /// Folder placement beats the file name. The file's directory is taken relative to the scan
        /// root and its segments are checked from deepest to shallowest, so root/greet/extra/a.ogg
        /// lands in Greet and root/greet/wave/a.ogg lands in Wave.
        /// </summary>
        static int Classify(string file, string root)
        {
            string dir = Path.GetDirectoryName(file) ?? "";
            // LoadAll passes both paths as absolute and the files come from below root, so cutting
            // root's length leaves the part inside it. A file directly in root gives an empty
            // string, no segment matches, and the file name decides.
            string rel = dir.Length > root.Length ? dir.Substring(root.Length) : "";
            var parts = rel.Replace('\\', '/').Split('/');
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                int idx = Array.IndexOf(Folders, Norm(parts[i]));
                if (idx >= 0) return idx;
            }
            return ClassifyName(file);
        }

        /// <summary>
        /// Lists assembly resources named ChipDouglas.snd.&lt;folder&gt;.&lt;rest&gt; together with
        /// their category. The text up to the first dot must equal a folder name exactly, so
        /// ChipDouglas.snd.greet.ogg counts and a resource whose first segment is not a category is
        /// ignored. Sorting by resource name fixes the order the clips are loaded.
        /// </summary>
        static List<KeyValuePair<int, string>> EmbeddedSounds()
        {
            var list = new List<KeyValuePair<int, string>>();
            var asm = typeof(ChipSounds).Assembly;
            foreach (var name in asm.GetManifestResourceNames())
            {
                const string pre = "ChipDouglas.snd.";
                if (name.StartsWith(pre, StringComparison.Ordinal))
                {
                    string rest = name.Substring(pre.Length);
                    int dot = rest.IndexOf('.');
                    // A dot at position 0, or no dot at all, leaves no category name, so the
                    // resource is skipped.
                    if (dot <= 0) continue;
                    int cat = Array.IndexOf(Folders, rest.Substring(0, dot));
                    if (cat >= 0) list.Add(new KeyValuePair<int, string>(cat, name));
                }
            }
            list.Sort((x, y) => string.CompareOrdinal(x.Value, y.Value));
            return list;
        }

        /// <summary>
        /// Writes an embedded recording to a real file, because LoadFile reads through a file URL.
        /// The BepInEx cache folder is tried first and Unity's temporary cache second. The first
        /// folder that works returns the path; a failure logs and moves on. Null means neither
        /// folder worked or the resource stream is missing.
        /// </summary>
        static string ExtractEmbedded(string resource)
        {
            string fileName = resource.Substring("ChipDouglas.snd.".Length);
            foreach (string dir in new[] {
                Path.Combine(BepInEx.Paths.CachePath, "ChipDouglas"),
                Path.Combine(Application.temporaryCachePath, "ChipDouglas")})
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, fileName);
                    var stream = typeof(ChipSounds).Assembly.GetManifestResourceStream(resource);
                    if (stream == null) return null;
                    using (stream)
                    {
                        // An existing copy is reused when its byte length matches the resource, so
                        // repeat launches skip the write; any length difference rewrites the whole
                        // file.
                        if (!File.Exists(path) || new FileInfo(path).Length != stream.Length)
                        {
                            using (var fs = File.Create(path)) stream.CopyTo(fs);
                        }
                    }
                    return path;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(
                        "Could not unpack built-in sound to " + dir + ": " + e.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Coroutine that loads one file into result[0]. Iterators cannot have out parameters, so
        /// the caller passes a one-element array and a null left in it means failure. Each failure
        /// path logs a warning and stops without throwing.
        /// </summary>
        static IEnumerator LoadFile(string path, AudioClip[] result)
        {
            string url;
            try { url = new Uri(path).AbsoluteUri; }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Bad sound path '" + path + "': " + e.Message);
                yield break;
            }
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url, TypeOf(path)))
            {
                // Yielding the request suspends the calling coroutine until the file has been
                // read.
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning(
                        "Could not load sound '" + Path.GetFileName(path) + "': " + req.error);
                    yield break;
                }
                AudioClip clip = null;
                try { clip = DownloadHandlerAudioClip.GetContent(req); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(
                        "Could not decode '" + Path.GetFileName(path) + "': " + e.Message);
                }
                // A failed decode, or a clip of 10 ms or less, is rejected rather than added as a
                // near-silent entry.
                if (clip == null || clip.length <= 0.01f)
                {
                    Plugin.Log.LogWarning(
                        "Sound '" + Path.GetFileName(path) + "' is empty or not a supported format.");
                    yield break;
                }
                clip.name = Path.GetFileNameWithoutExtension(path);
                // HideAndDontSave keeps the clip hidden and stops Unity from saving it or
                // unloading it as an unused asset.
                clip.hideFlags = HideFlags.HideAndDontSave;
                result[0] = clip;
            }
        }

        // empty folders with instructions, so people see what's possible
        public static void MakeConfigFolders(string root)
        {
            // A single try covers the whole loop, so an I/O error logs one warning and the loop
            // stops at that category.
            try
            {
                for (int i = 0; i < Count; i++)
                {
                    string dir = Path.Combine(root, Folders[i]);
                    Directory.CreateDirectory(dir);
                    string note = Path.Combine(dir, "put_" + Folders[i] + "_sounds_here.txt");
                    // An existing note is left untouched, so calling this on every launch only
                    // adds missing folders and notes.
                    if (!File.Exists(note))
                    {
                        File.WriteAllText(note, Descriptions[i] +
                            "\r\n\r\nDrop .ogg, .wav or .mp3 files in this folder. They replace the" +
                            " built-in sound for this category (several files = he picks one at" +
                            " random). Restart the game after adding or removing files.\r\n");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not create the custom sound folders: " + e.Message);
            }
        }

        public static void EnsurePlaceholders()
        {
            // The flag is set before building, so an exception partway through still counts as
            // done, and the categories filled before the throw keep their clips.
            if (placeholders) return;
            placeholders = true;
            // stand-in sounds for anything that shipped without its own
            // recording; Fill checks userProvided first, so a category
            // that already loaded a real clip keeps it
            try
            {
                // The fixed seed makes the noise in every placeholder identical between runs. One
                // generator is shared by the noise-based builders, so their call order below
                // decides which random values each one gets.
                var rng = new System.Random(1996);
                Fill(Greet, () => Voice("chip_greet", new[] { 300f, 380f, 520f }, new[] { 0.14f, 0.12f, 0.35f }));
                Fill(Chatter, () => Voice("chip_chatter1", new[] { 260f, 330f, 300f, 360f }, new[] { 0.12f, 0.1f, 0.14f, 0.22f }));
                Fill(Chatter, () => Voice("chip_chatter2", new[] { 340f, 280f, 420f }, new[] { 0.16f, 0.12f, 0.3f }));
                Fill(Angry, () => Voice("chip_angry", new[] { 220f, 180f, 140f }, new[] { 0.18f, 0.16f, 0.45f }, 0.6f));
                Fill(Laugh, () => LaughClip("chip_laugh"));
                Fill(Alert, () => Voice("chip_alert", new[] { 300f, 450f, 600f, 600f }, new[] { 0.15f, 0.15f, 0.25f, 0.4f }, 0.3f));
                Fill(DrillRev, () => Drill("chip_drill_rev", 1.1f, true, rng));
                Fill(DrillLoop, () => Drill("chip_drill_loop", 2f, false, rng));
                Fill(DrillHit, () => Grind("chip_drill_hit", rng));
                Fill(Bang, () => Thud("chip_bang", 70f, 0.35f, rng));
                Fill(DoorRip, () => Rip("chip_door_rip", rng));
                Fill(Wave, () => Voice("chip_wave", new[] { 520f, 400f }, new[] { 0.2f, 0.45f }));
                Fill(Prank, () => LaughClip("chip_prank"));
                Fill(Step, () => Thud("chip_step", 110f, 0.12f, rng));
                Fill(Hurt, () => Voice("chip_hurt", new[] { 500f, 380f }, new[] { 0.1f, 0.2f }, 0.4f));
                Fill(DoorWalk, () => Thud("chip_door_walk", 140f, 0.15f, rng));
                Fill(DoorCharge, () => Voice("chip_door_charge", new[] { 180f, 220f, 260f, 320f }, new[] { 0.5f, 0.5f, 0.5f, 0.8f }, 0.7f));
                Fill(DoorSlam, () => Thud("chip_door_slam", 55f, 0.6f, rng));
                Fill(Walkie, () => Voice("chip_walkie", new[] { 420f, 380f, 450f }, new[] { 0.18f, 0.2f, 0.35f }, 0.3f));
                Fill(KnockSfx, () => Knock3("chip_knock_sfx", rng));
                Fill(Friend, () => Voice("chip_friend", new[] { 350f, 450f, 520f, 600f }, new[] { 0.2f, 0.2f, 0.2f, 0.5f }));
                Fill(Power, () => LaughClip("chip_power"));
                Fill(Lockout, () => LaughClip("chip_lockout"));
                Fill(Cable, () => Voice("chip_cable", new[] { 300f, 420f, 380f }, new[] { 0.2f, 0.2f, 0.35f }));
                Fill(Taunt, () => Voice("chip_taunt", new[] { 240f, 200f, 260f, 180f }, new[] { 0.25f, 0.2f, 0.3f, 0.45f }, 0.4f));
                Fill(Attack, () => Voice("chip_attack", new[] { 160f, 200f, 420f, 380f }, new[] { 0.3f, 0.3f, 0.5f, 0.2f }, 0.8f));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not build placeholder sounds: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the clip only when the category has no real recording, so a placeholder never
        /// joins loaded clips. The delegate also skips the synthesis work for those categories.
        /// </summary>
        static void Fill(int cat, Func<AudioClip> make)
        {
            if (userProvided[cat]) return;
            var clip = make();
            if (clip != null) banks[cat].Add(clip);
        }

        // ---- procedural placeholder sounds ----

        const int Rate = 44100;

        /// <summary>
        /// Wraps raw samples as a mono, non-streamed clip at Rate samples per second; 44,100 values
        /// make one second.
        /// </summary>
        static AudioClip Make(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        // talking-ish voice: saw carrier with a slight pitch wobble.
        // rough adds noise.
        static AudioClip Voice(string name, float[] pitches, float[] lengths, float rough = 0.15f)
        {
            float total = 0.05f;
            foreach (var l in lengths) total += l;
            var d = new float[(int)(total * Rate)];
            int pos = 0;
            double phase = 0;
            for (int p = 0; p < pitches.Length; p++)
            {
                int n = (int)(lengths[p] * Rate);
                // Each segment glides toward the next pitch, and the last one sags to 85% of its
                // own: greet's final 520 Hz segment falls toward 442 Hz. Squaring t keeps the
                // glide slow at first and quick near the end.
                float target = p + 1 < pitches.Length ? pitches[p + 1] : pitches[p] * 0.85f;
                for (int i = 0; i < n && pos + i < d.Length; i++)
                {
                    float t = (float)i / n;
                    float f = Mathf.Lerp(pitches[p], target, t * t)
                        * (1f + 0.02f * Mathf.Sin(i * 0.0021f));
                    // Phase is accumulated rather than computed from time, so the changing
                    // frequency never makes the waveform jump.
                    phase += 2 * Math.PI * f / Rate;
                    float saw = (float)(phase / (2 * Math.PI) % 1.0) * 2f - 1f;
                    float v = 0.55f * saw + 0.3f * (float)Math.Sin(phase * 2) + 0.15f * (float)Math.Sin(phase * 3);
                    // The fade-in takes the first 1/20 of each segment and the fade-out the last
                    // 1/12, so segments meet near zero without clicks. rough then scales Perlin
                    // noise around 1 to roughen the amplitude.
                    float env = Mathf.Min(1f, t * 20f) * Mathf.Min(1f, (1f - t) * 12f);
                    d[pos + i] = v * env * 0.32f * (1f + rough * (Mathf.PerlinNoise(i * 0.01f, p) - 0.5f));
                }
                pos += n;
            }
            return Make(name, d);
        }

        // pure hum/whistle: a few long notes
        static AudioClip Hum(string name, float[] notes, float noteLen)
        {
            // Each note lasts noteLen seconds. p picks the current note from the sample index and
            // is clamped so that float rounding on the last samples cannot index past the notes
            // array.
            var d = new float[(int)(notes.Length * noteLen * Rate)];
            double phase = 0;
            for (int i = 0; i < d.Length; i++)
            {
                int p = Mathf.Min(notes.Length - 1, (int)(i / (noteLen * Rate)));
                float t = (i - p * noteLen * Rate) / (noteLen * Rate);
                phase += 2 * Math.PI * notes[p] * (1f + 0.01f * Mathf.Sin(i * 0.0007f)) / Rate;
                d[i] = (float)(Math.Sin(phase) + 0.2 * Math.Sin(phase * 2)) * Mathf.Min(1f, t * 10f) * Mathf.Min(1f, (1f - t) * 6f) * 0.22f;
            }
            return Make(name, d);
        }

        /// <summary>
        /// Six syllables of 0.13 s fill the first 0.78 s. Segment indexes 6 and 7 get a zero
        /// envelope, leaving about 0.2 s of silence. Each syllable slides down 60 Hz to its base,
        /// and the base drops 18 Hz per syllable: the first goes from 440 to 380 Hz, the sixth from
        /// 350 to 290 Hz.
        /// </summary>
        static AudioClip LaughClip(string name)
        {
            // ha ha ha ha ha, creepily ragged
            var d = new float[(int)(0.98f * Rate)];
            double phase = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = (float)i / Rate;
                int seg = (int)(t / 0.13f);
                float st = (t - seg * 0.13f) / 0.13f;
                float f = 380f - seg * 18f + 60f * (1f - st);
                phase += 2 * Math.PI * f / Rate;
                float env = seg < 6 ? Mathf.Sin(Mathf.Clamp01(st) * Mathf.PI) : 0f;
                d[i] = (float)(Math.Sin(phase) * 0.6 + Math.Sin(phase * 2.01) * 0.3) * env * 0.3f;
            }
            return Make(name, d);
        }

        // drill whir: square buzz with noise; the rev variant spins up and back down
        static AudioClip Drill(string name, float len, bool rev, System.Random rng)
        {
            var d = new float[(int)(len * Rate)];
            double phase = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = (float)i / d.Length;
                // In the rev variant, rate ramps from 0 to full by t = 1/2.2 (about 45% of the
                // clip), holds, then after 80% falls linearly to half at the end. Pitch follows
                // 140 + 520 * rate Hz, so it rises from 140 Hz to 660 Hz and ends at 400 Hz.
                float rate = rev ? Mathf.Clamp01(t * 2.2f) * (t > 0.8f ? 1f - (t - 0.8f) * 2.5f : 1f) : 1f;
                float f = 140f + 520f * rate + 18f * Mathf.Sin(i * 0.002f);
                phase += 2 * Math.PI * f / Rate;
                float buzz = ((float)(phase / (2 * Math.PI) % 1.0) < 0.5f ? 1f : -1f) * 0.35f
                           + (float)Math.Sin(phase * 2) * 0.25f;
                float noise = ((float)rng.NextDouble() * 2 - 1) * 0.15f;
                float env = rev ? Mathf.Min(1f, t * 30f) * Mathf.Min(1f, (1f - t) * 20f) : 1f;
                // Loudness also follows rate, from 40% at standstill up to full.
                d[i] = (buzz + noise) * env * 0.3f * (0.4f + 0.6f * rate);
            }
            // The loop variant blends its first 2205 samples (50 ms) with its last 2205 and then
            // drops that tail, so wrapping from end to start continues the same waveform. The 2 s
            // loop ends up 85,995 samples long.
            if (!rev)
            {
                // crossfade the seam so the loop is click-free
                const int x = 2205;
                for (int i = 0; i < x; i++)
                {
                    float w = (float)i / x;
                    d[i] = d[i] * w + d[d.Length - x + i] * (1f - w);
                }
                Array.Resize(ref d, d.Length - x);
            }
            return Make(name, d);
        }

        // drill grind: saw against scrap metal
        static AudioClip Grind(string name, System.Random rng)
        {
            // 0.35 s of a sine whose frequency is re-rolled between 300 and 500 Hz every sample,
            // plus strong noise, with a fade-in over the first 1/40 and a linear fade to zero.
            var d = new float[(int)(0.35f * Rate)];
            double phase = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = (float)i / d.Length;
                phase += 2 * Math.PI * (300f + 200f * (float)rng.NextDouble()) / Rate;
                float screech = (float)Math.Sin(phase) * 0.4f + ((float)rng.NextDouble() * 2 - 1) * 0.5f;
                d[i] = screech * Mathf.Min(1f, t * 40f) * (1f - t) * 0.45f;
            }
            return Make(name, d);
        }

        // low thud: door bang / mech step
        static AudioClip Thud(string name, float freq, float len, System.Random rng)
        {
            var d = new float[(int)(len * Rate)];
            for (int i = 0; i < d.Length; i++)
            {
                float t = (float)i / Rate;
                float f = freq + 80f * Mathf.Exp(-t * 30f);
                float v = Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Exp(-t * 14f);
                float noise = ((float)rng.NextDouble() * 2 - 1) * Mathf.Exp(-t * 90f) * 0.6f;
                float clank = Mathf.Sin(2 * Mathf.PI * freq * 4.3f * t) * Mathf.Exp(-t * 20f) * 0.25f;
                d[i] = (v + noise + clank) * 0.55f;
            }
            return Make(name, d);
        }

        // knuckle knocks: three quick thuds
        static AudioClip Knock3(string name, System.Random rng)
        {
            // Three hits start at 0.02, 0.27 and 0.52 s and each lasts 0.12 s, so the last ends at
            // 0.64 s inside the 0.9 s buffer. Samples are added rather than assigned, so
            // overlapping hits would mix.
            var d = new float[(int)(0.9f * Rate)];
            foreach (float at in new[] { 0.02f, 0.27f, 0.52f })
            {
                int s = (int)(at * Rate);
                for (int i = 0; i < (int)(0.12f * Rate) && s + i < d.Length; i++)
                {
                    float t = (float)i / Rate;
                    float f = 180f + 60f * Mathf.Exp(-t * 60f);
                    float v = Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Exp(-t * 45f);
                    float n = ((float)rng.NextDouble() * 2 - 1) * Mathf.Exp(-t * 220f) * 0.7f;
                    d[s + i] += (v * 0.8f + n) * 0.6f;
                }
            }
            return Make(name, d);
        }

        // door rip: metal tearing
        static AudioClip Rip(string name, System.Random rng)
        {
            // 1.2 s in total. A falling whine plays for the first 0.5 s and fades to a fifth of
            // its level. From 0.45 s a noise burst and a 55 Hz clang overlap it briefly and then
            // decay.
            var d = new float[(int)(1.2f * Rate)];
            for (int i = 0; i < d.Length; i++)
            {
                float t = (float)i / Rate;
                float sweep = t < 0.5f ? Mathf.Sin(2 * Mathf.PI * (900f - 600f * t) * t) * 0.25f * (1f - t * 1.6f) : 0f;
                float noise = t > 0.45f ? ((float)rng.NextDouble() * 2 - 1) * Mathf.Exp(-(t - 0.45f) * 6f) * 0.7f : 0f;
                float clang = (t > 0.45f) ? Mathf.Sin(2 * Mathf.PI * 55f * t) * Mathf.Exp(-(t - 0.45f) * 5f) * 0.6f : 0f;
                d[i] = (sweep + noise + clang) * 0.6f;
            }
            return Make(name, d);
        }

        // friendly terms; these fold into the matching category
        static readonly KeyValuePair<string, int>[] Aliases = {
            new KeyValuePair<string, int>("spots_you", Greet), new KeyValuePair<string, int>("spot", Greet),
            new KeyValuePair<string, int>("hello", Greet), new KeyValuePair<string, int>("door_breakdown", DoorRip),
            new KeyValuePair<string, int>("breakdown", DoorRip), new KeyValuePair<string, int>("door_break", DoorRip),
            new KeyValuePair<string, int>("door_walk", DoorWalk), new KeyValuePair<string, int>("walkaway", DoorWalk),
            new KeyValuePair<string, int>("footstep", Step), new KeyValuePair<string, int>("drill_whir", DrillLoop),
            new KeyValuePair<string, int>("goodbye", Wave), new KeyValuePair<string, int>("death", Die),
            new KeyValuePair<string, int>("scream", Attack), new KeyValuePair<string, int>("battle_cry", Attack),
            new KeyValuePair<string, int>("insult", Taunt), new KeyValuePair<string, int>("leave_him", Angry),
            new KeyValuePair<string, int>("left_him", Angry), new KeyValuePair<string, int>("snap", Angry),
            new KeyValuePair<string, int>("television", Tv), new KeyValuePair<string, int>("radio", Walkie),
            new KeyValuePair<string, int>("knocking", KnockSfx), new KeyValuePair<string, int>("present", Gift),
            new KeyValuePair<string, int>("best_friend", Friend), new KeyValuePair<string, int>("free_cable", Cable),
        };

        /// <summary>
        /// Coroutine, driven by Unity's coroutine runner; each root pairs a folder with whether its
        /// subfolders are searched. It scans, loads loose files, loads built-ins, then commits.
        /// Banks change only in that last step, so playback keeps the earlier clips until loading
        /// ends.
        /// </summary>
        public static IEnumerator LoadAll(IEnumerable<KeyValuePair<string, bool>> roots)
        {
            var found = new List<KeyValuePair<int, string>>();
            // Full paths are compared ignoring case, so a file reachable from two overlapping
            // roots loads once and is classified against the first root that lists it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in roots)
            {
                string folder = root.Key;
                // Missing or blank folders are skipped silently; a scan error logs and moves on to
                // the next root.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                string[] files;
                try
                {
                    files = Directory.GetFiles(folder, "*.*",
                        root.Value ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not scan " + folder + ": " + e.Message);
                    continue;
                }
                // Sorting fixes the order clips enter each bank, so a given index picks the same
                // file on every launch.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (var file in files)
                {
                    if (TypeOf(file) == AudioType.UNKNOWN) continue;
                    string key;
                    try { key = Path.GetFullPath(file); }
                    catch (Exception) { continue; }
                    if (!seen.Add(key)) continue;
                    // The root is made absolute like the file, so Classify's length-based cut
                    // lines up.
                    int cat = Classify(key, Path.GetFullPath(folder));
                    if (cat < 0)
                    {
                        Plugin.Log.LogWarning("Skipping sound '" + Path.GetFileName(file) +
                            "': put it in a sounds/<category>/ folder or start its name with a category" +
                            " (e.g. greet_1.ogg).");
                        continue;
                    }
                    found.Add(new KeyValuePair<int, string>(cat, key));
                }
            }

            // Results collect here, one list per category, so banks keep their current content
            // through all the yields below.
            var loaded = new List<AudioClip>[Count];
            for (int i = 0; i < Count; i++) loaded[i] = new List<AudioClip>();
            // One slot is shared and reset before each load, so a failed load leaves null instead
            // of the previous clip.
            var slot = new AudioClip[1];
            foreach (var f in found)
            {
                slot[0] = null;
                yield return LoadFile(f.Value, slot);
                if (slot[0] != null)
                {
                    loaded[f.Key].Add(slot[0]);
                    Plugin.Log.LogInfo("Sound '" + Path.GetFileName(f.Value) + "' -> " +
                        Folders[f.Key] + " (" + slot[0].length.ToString("0.00") + " s)");
                }
            }

            // built-in recordings (compiled into the DLL) fill every
            // category that the loose sound folders didn't, so the mod can
            // ship without an external sounds folder at all
            var embedded = new int[Count];
            // A category with any loose clip skips every built-in recording for it, so custom
            // files replace the bundled ones instead of joining them.
            var hasLoose = new bool[Count];
            for (int i = 0; i < Count; i++) hasLoose[i] = loaded[i].Count > 0;
            foreach (var res in EmbeddedSounds())
            {
                if (hasLoose[res.Key]) continue;
                string path = ExtractEmbedded(res.Value);
                if (path == null) continue;
                slot[0] = null;
                yield return LoadFile(path, slot);
                if (slot[0] != null)
                {
                    // The name becomes the resource name without its prefix and extension:
                    // ChipDouglas.snd.greet.hey.ogg would give greet.hey.
                    slot[0].name = Path.GetFileNameWithoutExtension(res.Value).Replace("ChipDouglas.snd.", "");
                    loaded[res.Key].Add(slot[0]);
                    // Counts built-ins per category so the summary can tell bundled clips from
                    // custom ones.
                    embedded[res.Key]++;
                }
            }

            var sb = new System.Text.StringBuilder("Sounds:");
            for (int i = 0; i < Count; i++)
            {
                // Only categories that loaded something are replaced and marked real, which also
                // removes any placeholders there. An empty category keeps whatever its bank
                // already held. userProvided is set for built-in recordings too.
                if (loaded[i].Count > 0)
                {
                    banks[i].Clear();
                    banks[i].AddRange(loaded[i]);
                    userProvided[i] = true;
                }
                sb.Append(' ').Append(Folders[i]).Append('=');
                // The summary shows uses-<sibling> when the category borrows, placeholder for
                // empty step, bang and knock_sfx, and silent for other empty ones. It shows
                // built-in when every clip came from the assembly, and otherwise the count of
                // loose files. Built-ins only load where no loose file did, so those last two
                // cases never mix.
                if (loaded[i].Count == 0 && Fallback[i] >= 0 && loaded[Fallback[i]].Count > 0)
                    sb.Append("uses-").Append(Folders[Fallback[i]]);
                else if (loaded[i].Count == 0)
                    sb.Append(i == Step || i == Bang || i == KnockSfx
                        ? "placeholder" : "silent");
                else if (embedded[i] == loaded[i].Count)
                    sb.Append("built-in");
                else
                    sb.Append(loaded[i].Count).Append(" custom");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }
    }
}
