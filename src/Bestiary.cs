/*
 * Adds a creature entry to the ship Terminal. It finds or creates a TerminalNode file in
 * enemyFiles and records its index in FileId. It then finds or creates a "chip" keyword and links
 * it, under the existing "info" verb, to that file. Finally it sets the scan nodes on the prefab
 * and on each live ChipAI to that same index. A repeat call reuses the file and keyword and
 * replaces the old "chip" noun instead of adding another. Any exception is caught and logged as a
 * warning.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChipDouglas
{
    /// <summary>The Chip Douglas entry in the in-ship Terminal's bestiary.</summary>
    internal static class Bestiary
    {
        /// <summary>
        /// Existing files are matched by this exact name, so changing it would make a later call
        /// add a second file instead of reusing the first.
        /// </summary>
        public const string CreatureName = "Chip Douglas";

        /// <summary>Index of our creatureFile within the terminal's enemyFiles.</summary>
        public static int FileId = -1;

        /// <summary>
        /// Used only when a new file is created; a file found by name keeps whatever displayText it
        /// already has.
        /// </summary>
        private const string Text =
            "CHIP DOUGLAS\n\n" +
            "Sigurd's danger level: 70%\n\n" +
            "Scientific name: Funiculus amicus\n\n" +
            "A lanky, relentlessly friendly humanoid in a blue work jumpsuit who appears to believe he " +
            "is your cable installer. He is always on time. Nobody remembers booking him.\n\n" +
            "At first he wanders the halls humming to himself. He sees in every direction at once; if you " +
            "can see him, he has seen you. Once he has, he will introduce himself and refuse to leave your " +
            "side, stepping in front of you wherever you go. He is harmless like this, and you should keep " +
            "it that way. Do not run from him. Do not leave the building without him. Do not walk out " +
            "during one of his little performances.\n\n" +
            "He is capable of real friendship. Crew who put up with him long enough, or who give him a " +
            "piece of scrap, report receiving a present and being left alone for the rest of the day. " +
            "Their crewmates are rarely so lucky.\n\n" +
            "A rejected Chip disappears, then turns up later running at a crouch with a cordless drill. He " +
            "knocks before he breaks a door down. He has been seen in docked ships using terminals, " +
            "televisions and translators, and leaving with the crew's property.\n\n" +
            "Sigurd's note: he ordered something on our account, then sat down and watched TV with the " +
            "new guy for twenty minutes. The new guy says he's \"actually kind of nice.\" The new guy " +
            "doesn't get a vote anymore.\n\n";

        /// <summary>Add a Terminal command: "info chip". Idempotent.</summary>
        public static void Register(Terminal t)
        {
            try
            {
                // With any of these missing, nothing is changed and FileId keeps its previous
                // value, which is -1 before the first successful call.
                if (t == null || t.terminalNodes == null || t.terminalNodes.allKeywords == null
                    || t.enemyFiles == null)
                {
                    return;
                }

                // 1. Find our file, or create one.
                TerminalNode file = null;
                // The loop does not break, so if several files share the name, the last one found
                // sets both file and FileId.
                for (int i = 0; i < t.enemyFiles.Count; i++)
                {
                    if (t.enemyFiles[i] != null && t.enemyFiles[i].creatureName == CreatureName)
                    {
                        file = t.enemyFiles[i];
                        FileId = i;
                    }
                }
                if (file == null)
                {
                    // HideAndDontSave keeps this runtime object out of the hierarchy and out of
                    // saved scenes, and stops Unity from unloading it as an unused asset.
                    file = ScriptableObject.CreateInstance<TerminalNode>();
                    file.name = "ChipDouglasFile";
                    file.hideFlags = HideFlags.HideAndDontSave;
                    file.creatureName = CreatureName;
                    file.displayText = Text;
                    file.clearPreviousText = true;
                    file.maxCharactersToType = 35;
                    // The count is read before Add, so it is the index the new file will occupy;
                    // with 20 existing files it gets 20, matching creatureFileID.
                    FileId = t.enemyFiles.Count;
                    file.creatureFileID = FileId;
                    t.enemyFiles.Add(file);
                }

                // 2. "chip" keyword whose default verb is "info". We reuse the vanilla "info" verb.
                TerminalKeyword infoVerb = null, chip = null;
                // As with the files, the last keyword with each matching word wins.
                foreach (TerminalKeyword k in t.terminalNodes.allKeywords)
                {
                    if (k == null)
                    {
                        continue;
                    }
                    if (k.word == "info")
                    {
                        infoVerb = k;
                    }
                    else if (k.word == "chip")
                    {
                        chip = k;
                    }
                }
                if (chip == null)
                {
                    chip = ScriptableObject.CreateInstance<TerminalKeyword>();
                    chip.name = "ChipDouglasKeyword";
                    chip.hideFlags = HideFlags.HideAndDontSave;
                    chip.word = "chip";
                    chip.isVerb = false;
                    // allKeywords is an array, so it is copied into a list and rebuilt to append
                    // the new keyword.
                    List<TerminalKeyword> keys = new List<TerminalKeyword>(t.terminalNodes.allKeywords);
                    keys.Add(chip);
                    t.terminalNodes.allKeywords = keys.ToArray();
                }
                // If no "info" verb exists, this sets defaultVerb to null and no noun link is
                // made.
                chip.defaultVerb = infoVerb;
                if (infoVerb != null)
                {
                    List<CompatibleNoun> nouns = new List<CompatibleNoun>(infoVerb.compatibleNouns ?? new CompatibleNoun[0]);
                    // Null entries and any earlier "chip" noun are dropped, so repeated calls
                    // leave exactly one "chip" entry.
                    nouns.RemoveAll(delegate (CompatibleNoun n) { return n == null || n.noun == null || n.noun.word == "chip"; });
                    // This pairing is what makes "info chip" open the file.
                    nouns.Add(new CompatibleNoun(chip, file));
                    infoVerb.compatibleNouns = nouns.ToArray();
                }

                // 3. Make the scan node point at the same file.
                ScanNodeProperties scan = ChipAssets.Prefab != null
                    ? ChipAssets.Prefab.GetComponentInChildren<ScanNodeProperties>(true) : null;
                // Prefab instances created later pick up the ID from here, while the loop below
                // updates the ones that already exist.
                if (scan != null)
                {
                    scan.creatureScanID = FileId;
                }
                foreach (ChipAI ai in ChipAI.All)
                {
                    ScanNodeProperties s = ai != null
                        ? ai.GetComponentInChildren<ScanNodeProperties>(true) : null;
                    if (s != null)
                    {
                        s.creatureScanID = FileId;
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack trace, and any steps already done stay
                // in place.
                Plugin.Log.LogWarning("Bestiary entry failed: " + e.Message);
            }
        }
    }
}
