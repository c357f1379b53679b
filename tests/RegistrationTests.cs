/*
 * Drives the plug-in's start-up registration the way the game would, so its patches run as they do
 * in play. TestHost builds a host world, and game methods such as Awake, Start and LoadNewLevel
 * are invoked by reflection. The prefabs, items, spawn entries, bestiary file and keywords are
 * then checked. The static fields of ChipAssets, Patches and, when asked, Plugin live for the
 * whole process and carry over between tests, so NewProcess clears them when a test needs the
 * first build. The debug-key tests press keys through HostWorld.Press and compare the HUD tips,
 * which all carry the prefix that Tips adds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ChipDouglas.Example;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ChipDouglas.Tests
{
    // J2-J5: registration through the patched game methods at start-up; J7: the debug keys
    // through the runner's Update.
    public class RegistrationTests
    {
        /// <summary>
        /// Config text that turns the debug keys on; the bad-key test appends its SpawnKey line
        /// after it, so that line lands in the same Debug section.
        /// </summary>
        const string Keys = "[Debug]\nEnableDebugKeys = true\n";

        // The plug-in's process-wide state as a fresh game process has it: the prefabs are built
        // and registered once per process, so a test that needs the first build starts here.
        static void NewProcess(bool withLoadedModel = false)
        {
            // ChipAssets and Patches are always cleared; Plugin's statics are cleared only when
            // withLoadedModel is set, and the failed-build test resets without it again
            // afterwards.
            var types = new List<Type> { typeof(ChipAssets), typeof(Patches) };
            if (withLoadedModel) types.Add(typeof(Plugin));
            foreach (Type t in types)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }

        // A game method as the engine calls it, so its patch runs.
        static void Call(object target, string method) => AccessTools.Method(target.GetType(), method).Invoke(target, null);

        /// <summary>
        /// For example, Tips("x", "y") gives { "Chip Douglas: x", "Chip Douglas: y" }, the exact
        /// strings the HUD records.
        /// </summary>
        static string[] Tips(params string[] bodies) => bodies.Select(b => "Chip Douglas: " + b).ToArray();

        [Fact]
        public void ThePrefabsAreRegisteredOncePerProcess()
        {
            // Cleared statics mean this World performs the one build and registration of the
            // process.
            NewProcess();
            HostWorld w = TestHost.World();
            Assert.Equal(new[] { ChipAssets.Prefab, ChipAssets.DoorPrefab, ChipAssets.CableBoxPrefab }, w.Net.NetworkPrefabs);
            // Three distinct non-zero hashes mean no two prefabs share an id and none was left
            // unassigned.
            Assert.Equal(3, w.Net.NetworkPrefabs.Select(p => p.GetComponent<NetworkObject>().GlobalObjectIdHash).Where(h => h != 0).Distinct().Count());
            Assert.Contains("Network prefabs registered.", TestHost.Log);

            // A later scene with its own network manager and GameNetworkManager: its Start adds none.
            TestHost.ClearLog();
            // The statics are not reset here, so only the once-per-process guard keeps the second
            // manager's list empty.
            Engine.UnloadScene();
            HostWorld again = HostWorld.Build();
            again.StartRound();
            Assert.Empty(again.Net.NetworkPrefabs);
            // "prefabs" matches both the success and the failure messages, so neither may appear.
            Assert.DoesNotContain("prefabs", TestHost.Log);
        }

        [Fact]
        public void AFailedBuildRegistersNothing()
        {
            // A fresh process whose model resource is missing: the one build fails for real.
            NewProcess(withLoadedModel: true);
            // The finally block restores cleared statics, so later tests never inherit the failed
            // build.
            try
            {
                // The model resource is hidden only while this world is built.
                HostWorld w = TestHost.WithoutResource("chip.mesh", () => TestHost.World(Keys));
                Assert.Contains("Failed to build prefabs: System.Exception: model data missing", TestHost.Log);
                Assert.Empty(w.Net.NetworkPrefabs);
                Assert.DoesNotContain("Network prefabs registered.", TestHost.Log);
                // Only the two stock items remain; neither the door nor the cable box was added.
                Assert.Equal(2, w.Round.allItemsList.itemsList.Count);
                // No moon gained an entry: every spawnable enemy is still the Bracken.
                Assert.All(w.Round.levels, l => Assert.All(l.Enemies, e => Assert.Same(w.Bracken, e.enemyType)));
                // F7 reports the failed build instead of trying to spawn.
                HostWorld.Press(Key.F7);
                Assert.Equal(Tips("He failed to build - check the log."), w.Hud.Tips);
            }
            finally { NewProcess(); }
        }

        /// <summary>
        /// Builds scrap that qualifies as a two-handed carry template. Its grabAnim is "Hold" plus
        /// the name, and it gets a clip of its own (100 samples, one channel, 44100 Hz, not
        /// streamed), so Assert.Same can tell which item was copied.
        /// </summary>
        static Item TwoHandedScrap(string name)
        {
            Item i = ScriptableObject.CreateInstance<Item>();
            i.itemName = name;
            i.isScrap = i.twoHanded = i.twoHandedAnimation = true;
            i.grabAnim = "Hold" + name;
            i.grabSFX = AudioClip.Create(name, 100, 1, 44100, false);
            return i;
        }

        [Fact]
        public void DoorAndCableBoxJoinTheItemsOnceWithAStockCarry()
        {
            HostWorld w = TestHost.World();
            List<Item> items = w.Round.allItemsList.itemsList;
            Item axle = items[0], remote = items[1];
            // World already ran these once; running them again must add no duplicates, so the list
            // holds the two stock items plus door and cable box.
            Call(w.Round, "Awake");
            Call(w.Round, "Start");
            Assert.Equal(4, items.Count);
            Assert.Single(items, i => i == ChipAssets.DoorItem);
            Assert.Single(items, i => i == ChipAssets.CableBoxItem);
            // The door copies the axle's animation and sound, and the cable box copies the
            // one-handed remote's.
            Assert.Equal("HoldLung", ChipAssets.DoorItem.grabAnim);
            Assert.Same(axle.grabSFX, ChipAssets.DoorItem.grabSFX);
            Assert.Equal("HoldOneHanded", ChipAssets.CableBoxItem.grabAnim);
            Assert.Same(remote.grabSFX, ChipAssets.CableBoxItem.grabSFX);
            Assert.Contains("Door scrap uses 'Large axle' for its carry animation and sounds.", TestHost.Log);

            // Another two-handed scrap ahead of the axle: the named axle still wins, and without
            // it the first two-handed scrap does.
            Item block = TwoHandedScrap("Engine block");
            items.Insert(0, block);
            // Removing the door makes Start add it again and choose its template afresh.
            items.Remove(ChipAssets.DoorItem);
            Call(w.Round, "Start");
            Assert.Same(axle.grabSFX, ChipAssets.DoorItem.grabSFX);
            items.Remove(ChipAssets.DoorItem);
            // Renamed, the axle no longer matches by name, so the first two-handed scrap in the
            // list, the engine block at index 0, is chosen.
            axle.itemName = "Rusty axle";
            Call(w.Round, "Start");
            Assert.Equal("HoldEngine block", ChipAssets.DoorItem.grabAnim);
            Assert.Same(block.grabSFX, ChipAssets.DoorItem.grabSFX);
        }

        // Example moons: Experimentation (Bracken 20, boosted by default), Vow (55), March (no
        // Bracken), Rend (40); the Bracken's power level is 3.
        [Theory]
        [InlineData("", 30, 55, 0, 40, 3f)]
        [InlineData("BoostedMoons = March,Rend\nBoostMultiplier = 1\n", 20, 55, 39, 41, 3f)]
        [InlineData("MatchBracken = false\nRarity = 25\nPowerLevel = 4\n", 25, 25, 25, 25, 4f)]
        public void EachMoonGetsHisSpawnWeight(string spawning, int experimentation, int vow, int march, int rend, float power)
        {
            // Each row's lines go under the Spawning section. Every moon must hold exactly one
            // Chip entry with the expected rarity, even March, where the first row gives rarity 0.
            // There, Experimentation's 20 becomes 30 under the default boost.
            HostWorld w = TestHost.World("[Spawning]\n" + spawning);
            int[] want = { experimentation, vow, march, rend };
            for (int i = 0; i < want.Length; i++)
                Assert.Equal(want[i], Assert.Single(w.Round.levels[i].Enemies, e => e.enemyType == ChipAssets.Type).rarity);
            Assert.Equal(power, ChipAssets.Type.PowerLevel);
            Assert.Contains("Added as an inside enemy on 4 moons.", TestHost.Log);
        }

        [Fact]
        public void ALevelLoadRefreshesTheWeightsAndAddsNoEntry()
        {
            HostWorld w = TestHost.World();
            SelectableLevel vow = w.Round.levels[1], march = w.Round.levels[2];
            // Enemies[0] is the Bracken here. After the load, Chip's entry follows its new weight
            // of 70, and the count staying at 2 shows that no second entry was added.
            vow.Enemies[0].rarity = 70;
            march.Enemies.Clear();
            TestHost.ClearLog();
            w.Rounds.LoadNewLevel(99, vow);
            Assert.Equal(2, vow.Enemies.Count);
            Assert.Equal(70, vow.Enemies.Single(e => e.enemyType == ChipAssets.Type).rarity);
            // A moon whose entries were cleared is not filled again by the refresh.
            Assert.Empty(march.Enemies);
            Assert.DoesNotContain("Spawn weights", TestHost.Log);
        }

        [Fact]
        public void TheBestiaryFileAndKeywordAreAddedOnce()
        {
            HostWorld w = TestHost.World();
            ScanNodeProperties scan = ChipAssets.Prefab.GetComponentInChildren<ScanNodeProperties>(true);
            // With the scan id reset to -1, the test can see Start write the new file's id back
            // into the scan node.
            scan.creatureScanID = -1;
            // Start runs twice, and the file and keyword must still be added only once.
            Call(w.Terminal, "Start");
            Call(w.Terminal, "Start");
            Assert.Equal(2, w.Terminal.enemyFiles.Count);
            TerminalNode file = Assert.Single(w.Terminal.enemyFiles, f => f.creatureName == "Chip Douglas");
            // The new file takes id 1, after the one stock file.
            Assert.Equal(1, file.creatureFileID);
            TerminalKeyword[] words = w.Terminal.terminalNodes.allKeywords;
            // The two stock keywords plus "chip". The noun is wired to the existing "info" verb,
            // whose compatible noun leads to Chip's file.
            Assert.Equal(3, words.Length);
            TerminalKeyword chip = Assert.Single(words, k => k.word == "chip");
            TerminalKeyword info = words.Single(k => k.word == "info");
            Assert.Same(info, chip.defaultVerb);
            CompatibleNoun noun = Assert.Single(info.compatibleNouns);
            Assert.Same(chip, noun.noun);
            Assert.Same(file, noun.result);
            Assert.Equal(1, scan.creatureScanID);
        }

        [Fact]
        public void F7SpawnsHimAtTheNodeNearest16MetresAway()
        {
            HostWorld w = TestHost.World(Keys);
            // Standing on the second node: the first is 13.6 m away, the rest further from 16 m.
            w.Player.transform.position = w.InsideNodes[1].transform.position;
            HostWorld.Press(Key.F7);
            ChipAI chip = Assert.Single(UnityEngine.Object.FindObjectsOfType<ChipAI>());
            // IsSpawned shows he was spawned over the network, not just instantiated.
            Assert.True(chip.IsSpawned);
            Assert.True(Vector3.Distance(w.InsideNodes[0].transform.position, chip.transform.position) < 0.01f);
            Assert.Equal(Tips("Chip is somewhere in the facility."), w.Hud.Tips);
        }

        [Theory]
        [InlineData("client", "Only the host can do that.")]
        [InlineData("orbit", "Land on a moon first.")]
        [InlineData("no nodes", "No facility on this moon.")]
        [InlineData("typing", null)]
        public void F7SpawnsNothingWhenItCannot(string situation, string tip)
        {
            HostWorld w = TestHost.World(Keys);
            // StartClient(1) makes this peer a client, so it is not the host.
            if (situation == "client") w.Net.StartClient(1);
            if (situation == "orbit") { w.Round.inShipPhase = true; w.Round.shipHasLanded = false; }
            if (situation == "no nodes")
            {
                // The node objects are destroyed and the list emptied, so no spawn point can be
                // found.
                foreach (GameObject n in w.InsideNodes) UnityEngine.Object.Destroy(n);
                w.Rounds.insideAINodes = new GameObject[0];
            }
            // While chat is being typed, the key is ignored without any tip.
            if (situation == "typing") w.Player.isTypingChat = true;
            HostWorld.Press(Key.F7);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ChipAI>());
            Assert.Equal(tip == null ? new string[0] : Tips(tip), w.Hud.Tips);
        }

        [Fact]
        public void F6SendsEveryLiveOneToTheShip()
        {
            HostWorld w = TestHost.World(Keys);
            HostWorld.Press(Key.F6);
            Assert.Equal(Tips("No Chip is alive. Spawn one first."), w.Hud.Tips);

            HostWorld.Press(Key.F7);
            // Running 1.5 s lets him leave his spawn state, so the later switch to Visit is caused
            // by F6.
            Engine.Run(1.5f);
            ChipAI chip = Assert.Single(UnityEngine.Object.FindObjectsOfType<ChipAI>());
            Assert.NotEqual(ChipAI.Visit, chip.currentBehaviourStateIndex);
            HostWorld.Press(Key.F6);
            Assert.Equal(ChipAI.Visit, chip.currentBehaviourStateIndex);
            Assert.Equal("ShipVisit", chip.currentBehaviourState.name);
            // Last is used because the F7 spawn tip came first.
            Assert.Equal("Chip Douglas: Chip is coming to the ship.", w.Hud.Tips.Last());
        }

        // A name that does not parse switches that key off; one that parses to no key stops
        // both keys.
        [Theory]
        [InlineData("Eff7", true)]
        [InlineData("200", false)]
        public void ABadKeyNameSwitchesTheKeyOff(string name, bool visitKeyStillOn)
        {
            HostWorld w = TestHost.World(Keys + "SpawnKey = " + name + "\n");
            HostWorld.Press(Key.F7);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ChipAI>());
            // No tip either: the key is switched off, not refused.
            Assert.Empty(w.Hud.Tips);
            HostWorld.Press(Key.F6);
            Assert.Equal(visitKeyStillOn ? Tips("No Chip is alive. Spawn one first.") : new string[0], w.Hud.Tips);
        }
    }
}
