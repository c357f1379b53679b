/*
 * Runs a custom enemy on top of the game's EnemyAI base class. The server drives a state machine:
 * roaming, clinging to a player, chasing with a drill, wandering, lingering over a body, breaking
 * doors, visiting the ship to play pranks, and a one-time snap. Every client animates him, plays
 * his audio and replays the server's commands. Update first runs UpdateLocal on every client and
 * then, on the server only, the current state's per-frame method; DoAIInterval runs the slower
 * sight checks for the calmer states. Each server-side change is applied locally through
 * ApplyCommand and broadcast with ChipNet.ToAll, and a heartbeat resends the whole state every two
 * seconds. The Enter methods reset the fields the states share before calling SetState, so a new
 * state should be entered through them rather than by writing chipState.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace ChipDouglas
{
    public class ChipAI : EnemyAI
    {
        /// <summary>
        /// Indexed by the state constants below, so the two must stay in the same order. MakeStates
        /// builds one EnemyBehaviourState per name, and SetState logs StateNames[s].
        /// </summary>
        static readonly string[] StateNames =
            { "Roaming", "Clingy", "Chasing", "Wandering", "ShipVisit", "Lingering", "BreakingDoor", "Dead", "Snapping" };
        /// <summary>
        /// Each value is an index into StateNames and enemyBehaviourStates, and is sent as a plain
        /// int in the State command.
        /// </summary>
        public const int Roam = 0, Cling = 1, Chase = 2, Wander = 3, Visit = 4, Linger = 5, DoorBreak = 6, Dead = 7, Snap = 8;

        // Ship visit steps.
        const int VArrive = 0, VAlert = 1, VRush = 2, VBang = 3, VGoPrank = 4, VDoPrank = 5, VWave = 6, VLeave = 7;
        // Pranks.
        const int PBuy = 0, PLights = 1, PTeleport = 2, PDoors = 3, PLever = 4, PCable = 5, PTv = 6, PTranslator = 7, PLockout = 9, PGift = 10;
        // Errands while wandering.
        const int ErrNone = 0, ErrStash = 1, ErrPower = 2;

        /// <summary>
        /// Registry of live instances. Start adds to it and OnDestroy removes from it; Find
        /// searches it to route incoming network commands to the right body.
        /// </summary>
        internal static readonly List<ChipAI> All = new List<ChipAI>();

        /// <summary>
        /// Network commands carry a clip's numeric Index rather than its name. ClipAt fills this
        /// array the first time it is asked while Plugin.Clips is set, and never rebuilds it after
        /// that.
        /// </summary>
        static ChipClip[] clipByIndex;

        /// <summary>
        /// The current state constant. On the server it is written by SetState; on clients it is
        /// overwritten by State commands and by KillEnemy.
        /// </summary>
        int chipState;
        /// <summary>
        /// The target's playerClientId, or -1 for none. It is synced so every client can turn his
        /// head toward that player's camera in UpdateLocal.
        /// </summary>
        int targetId = -1;
        /// <summary>
        /// Drill state, changed on the server through SetDrill. On every client it drives the
        /// animator and the drill loop sound.
        /// </summary>
        bool drillOut;
        /// <summary>
        /// The int form of ChipAnimator.Loco, so it fits the network command. UpdateLocal clamps it
        /// to 0..5 before casting it back.
        /// </summary>
        int loco;

        ChipAnimator anim;
        AudioSource voice, sfx, drillSrc, bangSrc, stepSrc;
        Collider blocker;
        /// <summary>
        /// Set at the top of EnsureRefs so setup runs once. Update does nothing beyond the base
        /// call until it is true.
        /// </summary>
        bool refsReady;

        /// <summary>
        /// Say stays silent until this time. Lines that must be heard set it to 0 first, or go
        /// through SayNow.
        /// </summary>
        float voiceBusyUntil;
        float stepTimer;
        /// <summary>
        /// lastShipVisit starts far in the past so the first cooldown check passes. lastAttackYell
        /// and lastTaunt start at -100, so their 3 s and 14 s gaps are already met at spawn.
        /// </summary>
        float lastDrillTick, lastShipVisit = -9999f, lastAttackYell = -100f, lastTaunt = -100f;

        /// <summary>
        /// Edge detector for stuns. The stunned action plays only once per stun, and the reaction
        /// to it fires once when the stun ends.
        /// </summary>
        bool wasStunned;
        /// <summary>
        /// Time before which another hurt sound is suppressed, so rapid hits do not stack grunts.
        /// </summary>
        float hurtQuietUntil;
        /// <summary>
        /// The player who stunned him, remembered at stun start and targeted by EnterChaseOrWander
        /// once the stun wears off.
        /// </summary>
        PlayerControllerB lastStunner;

        PlayerControllerB target;
        /// <summary>
        /// His own search routine, kept apart from the base currentSearch. StopSearching stops
        /// both.
        /// </summary>
        AISearchRoutine search;

        /// <summary>
        /// Time of the last SetState; Age and Arrived measure from here.
        /// </summary>
        float stateStart;
        /// <summary>
        /// Seconds the current target has been out of sight. It is compared with ClingLoseSightTime
        /// while clinging and with LoseSightTime while chasing.
        /// </summary>
        float sinceSeen;
        /// <summary>
        /// Builds up while a clinging target sprints away from him and decays at half rate
        /// otherwise. Crossing RunAwayTime counts as being left.
        /// </summary>
        float runAwayTimer;
        /// <summary>
        /// Countdown to the next idle line. Each Enter method sets the first delay and each state's
        /// update sets the next.
        /// </summary>
        float voiceTimer;
        /// <summary>
        /// Seconds until the server resends the full state; reset to 2 after each send.
        /// </summary>
        float heartbeat;
        /// <summary>
        /// Countdown between the closed-door probes made during a chase, which run every 0.15 s.
        /// </summary>
        float doorCheck;
        /// <summary>
        /// The chosen prank constant, or -1 when none is picked or none is possible.
        /// </summary>
        int prank = -1;
        /// <summary>
        /// Countdown to the next ship-visit roll while wandering; it starts at a full
        /// ShipVisitInterval.
        /// </summary>
        float shipRollTimer;
        /// <summary>
        /// End time of the Linger state, picked between LingerMin and LingerMax.
        /// </summary>
        float lingerUntil;
        Vector3 lingerPos;
        /// <summary>
        /// The door being knocked on or broken. It is cleared when the break ends or when the door
        /// turns out to be open.
        /// </summary>
        DoorLock breakingDoor;
        /// <summary>
        /// Guards Slam so Doors.ServerBreakAndThrow runs once per DoorBreak entry.
        /// </summary>
        bool doorRipped;
        // Aiming the drill.
        bool drawing;
        /// <summary>
        /// Start of the drill_draw overlay. The drill comes out 0.33 s in and the aim overlay
        /// starts 0.85 s in.
        /// </summary>
        float drawStart;
        /// <summary>
        /// Seconds the drill has stayed out while the target is beyond three times DrillRange;
        /// after 6 s the drill is put away.
        /// </summary>
        float drillFarTimer;
        /// <summary>
        /// Last sampled target position and the smoothed horizontal velocity that TrackTarget
        /// derives from it. SetTarget resets both.
        /// </summary>
        Vector3 lastTargetPos, targetVel;
        bool everAngry;          // has he snapped yet
        bool leftHim;            // did you leave him when he snapped
        bool leftBuilding;       // you left the facility while he was on you
        float snapLineUntil;     // an ordinary line may not cut into the snap line
        float snapVanishAt;      // when he is gone from here and placed somewhere else
        float greetUntil;
        const float GreetLength = 3.45f;         // the greet clip is 3.45 seconds
        // Ship visit:
        int visitStep;
        /// <summary>
        /// Start of the current visit step; VisitAge measures from here.
        /// </summary>
        float visitStepStart;
        /// <summary>
        /// Where he stands for the current prank and the point he turns to face while doing it.
        /// </summary>
        Vector3 prankSpot, prankLook;
        Vector3 rushPoint;           // ship point of entry, picked once per rush
        /// <summary>
        /// Shared timer for repeated prank actions: door bangs, light flips, radar flips and TV
        /// laughs.
        /// </summary>
        float nextPrankTick;
        /// <summary>
        /// Per-prank step or repeat counter; what each value means depends on the prank.
        /// </summary>
        int prankTicks;
        /// <summary>
        /// The player chosen for the teleport prank; the press only happens if this player is still
        /// valid.
        /// </summary>
        PlayerControllerB teleportVictim;
        /// <summary>
        /// One-shot guard so each prank's main effect fires once, even though DoPrank runs every
        /// frame.
        /// </summary>
        bool prankDone;
        /// <summary>
        /// How long the alert step lasts: at least 1.9 s, or the alert line's length plus 0.35 s.
        /// </summary>
        float alertLength = 1.9f;
        // Door breaking:
        int breakStep;
        /// <summary>
        /// Start of the current door-break step; BreakAge measures from here.
        /// </summary>
        float breakStepStart;
        /// <summary>
        /// Stance duration before the charge, worked out in step 1 so the charge lands near the end
        /// of the stance sound.
        /// </summary>
        float breakWait = 1f;
        /// <summary>
        /// breakDoorPos is the door leaf centre at his own height, breakBackPos is where he backs
        /// off to, and chargeDir is the flat direction of the charge, also used to throw the door
        /// and to edge through the doorway.
        /// </summary>
        Vector3 breakDoorPos, breakBackPos, chargeDir;
        /// <summary>
        /// How long step 4 holds him in the doorway before he resumes the chase or wanders.
        /// </summary>
        const float StanceLength = 7.6f;
        /// <summary>
        /// A value outside the 0..4 break steps, so the knock can share the breakStep field.
        /// </summary>
        const int KnockStep = 10;
        /// <summary>
        /// knockSayAt is when the spoken knock line starts. knockEndAt stays at float.MaxValue
        /// until that line has been said.
        /// </summary>
        float knockSayAt, knockEndAt;
        /// <summary>
        /// Makes the spoken knock line play once per knock.
        /// </summary>
        bool knockSaid;
        // Held items:
        GrabbableObject localHeld;
        /// <summary>
        /// Cached child of the right hand that carried items are parented to; HoldPoint creates it
        /// on first use.
        /// </summary>
        Transform holdPoint;
        /// <summary>
        /// The item the server considers him to be carrying. localHeld is the per-client copy set
        /// by ApplyGrab.
        /// </summary>
        GrabbableObject heldItem;
        /// <summary>
        /// What the target held at the previous AI interval. WatchForGifts compares it with what
        /// they hold now to spot a dropped gift.
        /// </summary>
        GrabbableObject lastTargetHeld;
        // Friendship:
        bool befriending;
        /// <summary>
        /// When befriending ends and he goes back to roaming.
        /// </summary>
        float befriendUntil;
        /// <summary>
        /// When the befriend wave overlay gives way to the carry pose or to nothing.
        /// </summary>
        float befriendWaveUntil;
        /// <summary>
        /// The friend he is currently stopped to wave at; non-null pauses roaming and wandering
        /// logic.
        /// </summary>
        PlayerControllerB waveFriend;
        /// <summary>
        /// End of the current friend wave. TryGreetFriend also refuses to start a new wave before
        /// this time.
        /// </summary>
        float friendWaveUntil;
        /// <summary>
        /// Earliest time for the next attack yell, set to the end of the last yell plus 0.5 s.
        /// </summary>
        float attackYellReady;
        /// <summary>
        /// playerClientIds of befriended players. The server adds to it in Befriend and clients add
        /// to it from the Friend command.
        /// </summary>
        readonly HashSet<int> friends = new HashSet<int>();
        /// <summary>
        /// Accumulated friendship per playerClientId: seconds spent near him while he clings, plus
        /// gift bonuses.
        /// </summary>
        readonly Dictionary<int, float> friendship = new Dictionary<int, float>();
        /// <summary>
        /// Ids that have already been shown the halfway tip; HashSet.Add returning true makes the
        /// tip one-shot.
        /// </summary>
        readonly HashSet<int> halfwayTipped = new HashSet<int>();
        /// <summary>
        /// Last time each friend was greeted, used for the greeting cooldown.
        /// </summary>
        readonly Dictionary<int, float> lastFriendGreet = new Dictionary<int, float>();
        // Errands:
        int errand;
        /// <summary>
        /// Step within the current errand; its meaning depends on the errand.
        /// </summary>
        int errandStep;
        Vector3 errandSpot, errandLook;
        /// <summary>
        /// errandStart caps the walking step (60 s for a stash, 50 s for a power cut);
        /// errandStepStart times the later steps.
        /// </summary>
        float errandStart, errandStepStart;
        /// <summary>
        /// Time of the next breaker switch flip.
        /// </summary>
        float nextFlip;
        /// <summary>
        /// flipWant is 2 or 3. flips is set to 3 as a done marker when enough switches are down or
        /// none is left.
        /// </summary>
        int flips, flipWant;
        /// <summary>
        /// Countdown to the next power-cut roll; the first one comes 30 s in.
        /// </summary>
        float powerRoll = 30f;
        float lastPowerCut = -9999f;
        /// <summary>
        /// Countdown to the next walkie-talkie roll; the first one comes 25 s in.
        /// </summary>
        float walkieTimer = 25f;
        /// <summary>
        /// The TV chosen for the TV prank, found when its spot is resolved.
        /// </summary>
        TVScript tvTarget;
        /// <summary>
        /// Translator messages sent so far in this prank.
        /// </summary>
        int msgsSent;

        /// <summary>
        /// Builds one named behaviour state per entry in StateNames. EnsureRefs uses it when the
        /// enemy type supplies too few states.
        /// </summary>
        public static EnemyBehaviourState[] MakeStates()
        {
            // The array length comes from StateNames, so adding a state name adds a slot.
            var s = new EnemyBehaviourState[StateNames.Length];
            for (int i = 0; i < s.Length; i++) s[i] = new EnemyBehaviourState { name = StateNames[i] };
            return s;
        }
        /// <summary>
        /// Layer mask for the line-of-sight and blocking linecasts below.
        /// </summary>
        int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        float Age => Time.time - stateStart;
        float VisitAge => Time.time - visitStepStart;

        /// <summary>
        /// Example: a target moving at 4.6 with ChaseSpeedFraction 1 gives 4.6 × 2.25 = 10.35. With
        /// no target, or a target speed under 1, 4.6 is used, and the fraction is clamped to
        /// 0.2..1.5.
        /// </summary>
        float ChaseSpeed
        {
            // A player's own speed × 2.25 × the pace setting.
            get { float s = target != null ? target.movementSpeed : 4.6f; if (s < 1f) s = 4.6f; return s * 2.25f * Mathf.Clamp(Plugin.ChaseSpeedFraction.Value, 0.2f, 1.5f); }
        }

        // ---------- lookup ----------

        internal static ChipAI Find(ulong id)
        {
            // Linear scan that skips destroyed or unspawned entries. It returns null when no live
            // instance has that NetworkObjectId, and callers ignore the command then.
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].IsSpawned && All[i].NetworkObjectId == id) return All[i];
            return null;
        }

        /// <summary>
        /// Turns a network clip index back into a clip. It returns null for a negative or
        /// out-of-range index, or while Plugin.Clips is still null.
        /// </summary>
        static ChipClip ClipAt(int index)
        {
            if (clipByIndex == null && Plugin.Clips != null)
            {
                clipByIndex = new ChipClip[Plugin.Clips.Count];
                foreach (ChipClip c in Plugin.Clips.Values)
                    if (c.Index >= 0 && c.Index < clipByIndex.Length) clipByIndex[c.Index] = c;
            }
            return clipByIndex != null && index >= 0 && index < clipByIndex.Length ? clipByIndex[index] : null;
        }
        /// <summary>
        /// Returns -1 for an unknown name; NetAction and NetOverlay then send nothing.
        /// </summary>
        static int ClipIndex(string name) => Plugin.Clips != null && Plugin.Clips.TryGetValue(name, out ChipClip c) ? c.Index : -1;

        /// <summary>
        /// Finds a direct child by name and returns its AudioSource, or null if either is missing.
        /// </summary>
        AudioSource Src(string child)
        {
            Transform t = transform.Find(child);
            return t != null ? t.GetComponent<AudioSource>() : null;
        }

        // ---------- setup ----------

        void EnsureRefs()
        {
            // The flag is set before any work, so a re-entrant call from ApplyCommand during setup
            // returns at once.
            if (refsReady) return;
            refsReady = true;

            // Fills base-class fields only when they are still empty, so values already set on the
            // prefab are kept.
            if (enemyType == null) enemyType = ChipAssets.Type;
            // Replaced when missing or shorter than StateNames, so every state index used by
            // SetState exists.
            if (enemyBehaviourStates == null || enemyBehaviourStates.Length < StateNames.Length) enemyBehaviourStates = MakeStates();
            if (currentSearch == null) currentSearch = new AISearchRoutine();
            if (agent == null) agent = GetComponent<NavMeshAgent>();
            if (eye == null) eye = transform.Find("Eye");

            // The blocker collider is switched on only while clinging; see UpdateLocal.
            Transform b = transform.Find("Blocker");
            blocker = b != null ? b.GetComponent<Collider>() : null;
            voice = Src("Voice");
            sfx = Src("SFX");
            drillSrc = Src("Drill");
            bangSrc = Src("Bang");
            stepSrc = Src("Steps");
            // The base-class audio fields fall back to his own Voice and SFX children.
            if (creatureVoice == null) creatureVoice = voice;
            if (creatureSFX == null) creatureSFX = sfx;
            // Reuses an existing animator component or adds one.
            anim = GetComponent<ChipAnimator>() ?? gameObject.AddComponent<ChipAnimator>();

            // Links any collision detector that has no owner script, so player contacts reach
            // OnCollideWithPlayer.
            foreach (EnemyAICollisionDetect d in GetComponentsInChildren<EnemyAICollisionDetect>(true))
                if (d.mainScript == null) d.mainScript = this;

            // Health comes from config, with a floor of 1.
            enemyHP = Mathf.Max(1, Plugin.Health.Value);
            // Starts in behaviour state 0, matching Roam.
            currentBehaviourStateIndex = 0;
            currentBehaviourState = enemyBehaviourStates[0];

            // Every sound he makes goes through the game's diagetic mixer.
            try
            {
                // Routes every child AudioSource, including inactive ones, to the first group
                // named Master in the game's diagetic mixer. Any error is swallowed, leaving the
                // default routing.
                var groups = SoundManager.Instance.diageticMixer.FindMatchingGroups("Master");
                if (groups != null && groups.Length > 0)
                    foreach (AudioSource a in GetComponentsInChildren<AudioSource>(true)) a.outputAudioMixerGroup = groups[0];
            }
            catch (Exception) { }

            // Death sound from his own set, category Die, variant 0.
            dieSFX = ChipSounds.Get(ChipSounds.Die, 0);
        }

        public override void Start()
        {
            // References are set up before base.Start so the base class sees the agent, the states
            // and the eye.
            EnsureRefs();
            base.Start();
            // Guards against a double registration.
            if (!All.Contains(this)) All.Add(this);
            ChipNet.Register();
            ChipSounds.EnsurePlaceholders();
            // His own hurt sounds replace the base type's hit grunt.
            if (enemyType != null)
            {
                // The stun sound is only filled in when the type has none. hitBodySFX is cleared
                // so his own hurt sound from HitEnemy is the one heard.
                if (enemyType.stunSFX == null) enemyType.stunSFX = ChipSounds.Get(ChipSounds.Hurt, 0);
                enemyType.hitBodySFX = null;
            }
            if (dieSFX == null) dieSFX = ChipSounds.Get(ChipSounds.Die, 0);
            // Only the server runs the state machine, so only it needs a search routine and starts
            // roaming.
            if (IsServer)
            {
                search = new AISearchRoutine { randomized = true, searchPrecision = 6f };
                EnterRoam();
            }
        }

        public override void OnDestroy()
        {
            // Removed before base cleanup so Find no longer returns this instance.
            All.Remove(this);
            base.OnDestroy();
        }

        // ---------- per-frame, every client ----------

        public override void Update()
        {
            // The base update runs first. The local presentation then runs on every client, and
            // the rest only on the server.
            base.Update();
            // Nothing runs until EnsureRefs has finished.
            if (!refsReady) return;
            float dt = Time.deltaTime;
            UpdateLocal(dt);

            // Server-only from here. Nothing moves before the vent animation finishes, after
            // death, or once all players are dead or the agent is disabled.
            if (!IsServer || isEnemyDead || !ventAnimationFinished || StartOfRound.Instance == null) return;
            if (StartOfRound.Instance.allPlayersDead || agent == null || !agent.enabled) return;

            // Periodic full-state resend, so a client that missed a command catches up within two
            // seconds.
            heartbeat -= dt;
            if (heartbeat <= 0f) { heartbeat = 2f; SendState(); }

            // While stunned his speed is held at 0 every frame and no state logic runs. The first
            // stunned frame remembers the stunner and plays the stunned action for everyone.
            if (stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
                if (!wasStunned) { wasStunned = true; lastStunner = stunnedByPlayer; NetAction("stunned", false); }
                return;
            }
            // The frame after the stun ends: the action stops, and if he was calm (roaming or
            // clinging) the stunner is treated as someone who angered him.
            if (wasStunned)
            {
                wasStunned = false;
                NetStopAction();
                if (chipState == Roam || chipState == Cling) EnterChaseOrWander(lastStunner);
            }

            // Notices a held item that was taken off him before the state logic runs.
            CheckHeld();

            // Per-frame state logic. Dead does nothing because KillEnemy has already set the final
            // pose.
            switch (chipState)
            {
                case Roam: UpdateRoam(dt); break;
                case Cling: UpdateCling(dt); break;
                case Chase: UpdateChase(dt); break;
                case Wander: UpdateWander(dt); break;
                case Linger: UpdateLinger(dt); break;
                case DoorBreak: UpdateDoorBreak(dt); break;
                case Visit: UpdateVisit(dt); break;
                case Snap: UpdateSnap(dt); break;
                case Dead: break;
            }
        }

        /// <summary>
        /// Slow tick. Sight checks run only for Roam, Cling, Wander and Linger; Chase, DoorBreak,
        /// Visit and Snap do their checks every frame in Update.
        /// </summary>
        public override void DoAIInterval()
        {
            if (isEnemyDead || !IsServer || !refsReady || StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead || stunNormalizedTimer > 0f)
            { base.DoAIInterval(); return; }

            // Errors are logged, so base.DoAIInterval still runs and moves the agent.
            try
            {
                switch (chipState)
                {
                    case Roam: ThinkRoam(); break;
                    case Cling: ThinkCling(); break;
                    case Wander: ThinkWander(); break;
                    case Linger: ThinkLinger(); break;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("AI error: " + e); }
            base.DoAIInterval();
        }

        /// <summary>
        /// Runs on every client and reads only synced fields (chipState, targetId, drillOut, loco),
        /// so all clients present him the same way.
        /// </summary>
        void UpdateLocal(float dt)
        {
            if (StartOfRound.Instance == null) return;

            // The blocking collider is on only while clinging, alive and not stunned.
            if (blocker != null) blocker.enabled = chipState == Cling && !isEnemyDead && stunNormalizedTimer <= 0f;
            // He counts as inside the ship only when outside and within the ship bounds.
            isInsidePlayerShip = isOutside && Ship.InShip(transform.position);

            if (anim != null)
            {
                anim.DrillOut = drillOut && !isEnemyDead;
                anim.Locomotion = (ChipAnimator.Loco)Mathf.Clamp(loco, 0, 5);
                // Bounds-checked lookup of the synced target id, so a stale or -1 id gives no look
                // target.
                int look = targetId >= 0 && targetId < StartOfRound.Instance.allPlayerScripts.Length ? targetId : -1;
                PlayerControllerB p = look >= 0 ? StartOfRound.Instance.allPlayerScripts[look] : null;
                // His head follows the target's camera only while that player is controlled and
                // alive.
                anim.LookTarget = p != null && p.isPlayerControlled && !p.isPlayerDead ? p.gameplayCamera.transform : null;

                // Spin eases at 2 units per second, so it takes 0.5 s to go from stopped to full
                // speed.
                anim.DrillSpin = Mathf.MoveTowards(anim.DrillSpin, drillOut && !isEnemyDead ? 1f : 0f, dt * 2f);
            }

            // The whirring. Looping is done here because a one-shot per tick would chatter.
            if (drillSrc != null)
            {
                bool want = drillOut && !isEnemyDead;
                // The loop starts silent and fades in below.
                if (want && !drillSrc.isPlaying)
                {
                    drillSrc.clip = ChipSounds.Get(ChipSounds.DrillLoop, 0);
                    if (drillSrc.clip != null) { drillSrc.volume = 0f; drillSrc.Play(); }
                }
                // Volume moves 2.5 per second toward 0.75 × SfxVolume, or toward 0. At SfxVolume 1
                // the fade in takes about 0.3 s.
                drillSrc.volume = Mathf.MoveTowards(drillSrc.volume, want ? 0.75f * Plugin.SfxVolume.Value : 0f, dt * 2.5f);
                // The source is stopped only once it has faded out, so putting the drill away does
                // not cut the sound off.
                if (!want && drillSrc.isPlaying && drillSrc.volume <= 0.001f) drillSrc.Stop();
                // Slow Perlin noise wobbles the pitch between 0.92 and 1.04.
                if (drillSrc.isPlaying) drillSrc.pitch = 0.92f + 0.12f * Mathf.PerlinNoise(Time.time * 1.7f, 0.3f);
            }

            // Footsteps, paced by the animator's speed.
            if (anim != null && stepSrc != null && !isEnemyDead && chipState != DoorBreak)
            {
                // Steps are skipped while door breaking, because that routine plays its own
                // sounds.
                float s = anim.Speed;
                if (s > 0.6f)
                {
                    // The timer drains at dt × speed, so faster movement gives closer steps. At
                    // speed 3 a 0.95 timer gives a step about every 0.32 s; above speed 6 a 1.55
                    // timer is used, so at speed 7 a step comes about every 0.22 s and sounds
                    // louder.
                    stepTimer -= dt * s;
                    if (stepTimer <= 0f)
                    {
                        stepTimer = s > 6f ? 1.55f : 0.95f;
                        // Random.Range(0, 64) picks a variant; ChipSounds.Get receives it as is.
                        AudioClip c = ChipSounds.Get(ChipSounds.Step, Random.Range(0, 64));
                        if (c != null)
                        {
                            stepSrc.pitch = Random.Range(0.9f, 1.1f);
                            stepSrc.PlayOneShot(c, (s > 6f ? 0.9f : 0.55f) * Plugin.SfxVolume.Value);
                        }
                    }
                }
            }
        }

        // ---------- perception ----------

        bool Clear(Vector3 a, Vector3 b) => !Physics.Linecast(a, b, Mask, QueryTriggerInteraction.Ignore);
        /// <summary>
        /// Eye point of a player, used for sight lines.
        /// </summary>
        static Vector3 Cam(PlayerControllerB p) => p.gameplayCamera.transform.position;
        /// <summary>
        /// A player counts only while controlled and alive.
        /// </summary>
        bool Valid(PlayerControllerB p) => p != null && p.isPlayerControlled && !p.isPlayerDead;

        /// <summary>
        /// Sees a player in any direction within range, measured from his eye to the player's
        /// camera. Friends are never seen. Line of sight to the camera or to a point 1 m above the
        /// feet is enough.
        /// </summary>
        bool CanSee(PlayerControllerB p, float range)
        {
            if (!Valid(p) || !PlayerIsTargetable(p, false, false, true) || IsFriend(p)) return false;
            Vector3 e = eye.position;
            if (Vector3.Distance(e, Cam(p)) > range) return false;
            return Clear(e, Cam(p)) || Clear(e, p.transform.position + Vector3.up * 1.0f);
        }

        /// <summary>
        /// Picks the nearest visible player by body distance; null if none.
        /// </summary>
        PlayerControllerB SeeAround(float range)
        {
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (CanSee(p, range))
                {
                    float d = Vector3.Distance(transform.position, p.transform.position);
                    if (d < bestDist) { bestDist = d; best = p; }
                }
            return best;
        }

        /// <summary>
        /// Cone sight. Within proximity a player is seen from any direction; beyond it only within
        /// half the angle of his forward direction. Example: with angle 90 and proximity 4, a
        /// player 10 m away and 50° off to the side is skipped, while one 3 m behind him is seen if
        /// the line is clear. Only the camera line is tested.
        /// </summary>
        PlayerControllerB SeeCone(float range, float angle, float proximity)
        {
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (!Valid(p) || !PlayerIsTargetable(p, false, false, true) || IsFriend(p)) continue;
                Vector3 to = Cam(p) - eye.position;
                float d = to.magnitude;
                if (d > range) continue;
                if (d > proximity && Vector3.Angle(transform.forward, to) > angle * 0.5f) continue;
                if (!Clear(eye.position, Cam(p))) continue;
                if (d < bestDist) { bestDist = d; best = p; }
            }
            return best;
        }

        // ---------- bookkeeping ----------

        void SetState(int s)
        {
            // The state and its start time are set before the behaviour index switches and before
            // the broadcast, so SendState carries the new state.
            chipState = s;
            stateStart = Time.time;
            // Keeps the base class's behaviour state index in step with chipState.
            if (currentBehaviourStateIndex != s) SwitchToBehaviourStateOnLocalClient(s);
            if (Plugin.LogStates.Value) Plugin.Log.LogInfo("Chip -> " + StateNames[s] + (target != null ? " (target " + target.playerUsername + ")" : ""));
            SendState();
        }

        /// <summary>
        /// Resets the velocity estimate, so the first TrackTarget after a switch does not read the
        /// jump between two players as speed.
        /// </summary>
        void SetTarget(PlayerControllerB p)
        {
            // Passing null clears the target and sends -1 as the id.
            target = p;
            targetId = p != null ? (int)p.playerClientId : -1;
            if (p != null) { lastTargetPos = p.transform.position; targetVel = Vector3.zero; }
        }

        /// <summary>
        /// Broadcasts only on a change, since this is called every frame in some steps.
        /// </summary>
        void SetLoco(ChipAnimator.Loco l)
        {
            if (loco == (int)l) return;
            loco = (int)l;
            ChipNet.ToAll(NetworkObjectId, ChipNet.Loco, loco, 0, Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Same change-only broadcast for the drill.
        /// </summary>
        void SetDrill(bool on)
        {
            if (drillOut == on) return;
            drillOut = on;
            ChipNet.ToAll(NetworkObjectId, ChipNet.Drill, on ? 1 : 0, 0, Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Packs the whole state: a = state, b = target id, p.x = drill out, p.y = loco, p.z =
        /// outside. ApplyCommand unpacks the same layout.
        /// </summary>
        void SendState() => ChipNet.ToAll(NetworkObjectId, ChipNet.State, chipState, targetId,
            new Vector3(drillOut ? 1 : 0, loco, isOutside ? 1 : 0), Vector3.zero);

        // ---------- networking helpers used by the behaviours ----------

        void NetAction(string clip, bool hold)
        {
            // Applies the command on the server first, then broadcasts it; clients run the same
            // ApplyCommand path. hold is sent as b = 1.
            int i = ClipIndex(clip); if (i < 0) return;
            ApplyCommand(new ChipNet.Cmd { cmd = ChipNet.Action, a = i, b = hold ? 1 : 0 });
            ChipNet.ToAll(NetworkObjectId, ChipNet.Action, i, hold ? 1 : 0, Vector3.zero, Vector3.zero);
        }
        void NetStopAction()
        {
            // Stops the current full-body action here and on all clients.
            ApplyCommand(new ChipNet.Cmd { cmd = ChipNet.StopAction });
            ChipNet.ToAll(NetworkObjectId, ChipNet.StopAction, 0, 0, Vector3.zero, Vector3.zero);
        }
        void NetOverlay(string clip, bool loop)
        {
            // Overlays are partial animations layered over locomotion; loop is sent as b.
            int i = ClipIndex(clip); if (i < 0) return;
            ApplyCommand(new ChipNet.Cmd { cmd = ChipNet.Overlay, a = i, b = loop ? 1 : 0 });
            ChipNet.ToAll(NetworkObjectId, ChipNet.Overlay, i, loop ? 1 : 0, Vector3.zero, Vector3.zero);
        }
        void NetStopOverlay()
        {
            // Clears the overlay everywhere.
            ApplyCommand(new ChipNet.Cmd { cmd = ChipNet.StopOverlay });
            ChipNet.ToAll(NetworkObjectId, ChipNet.StopOverlay, 0, 0, Vector3.zero, Vector3.zero);
        }

        /// <summary>Plays a random clip of a category on this body (every client hears it) and returns its length.</summary>
        float NetSfx(int cat, int source = 0)
        {
            // The variant is rolled once here, so every client plays the same clip. The source
            // number travels in p.x; see PlaySfxLocal for what each number selects. At least one
            // variant is assumed, even for an empty category, and the return is 0 when no clip
            // exists.
            int n = Mathf.Max(1, ChipSounds.Size(cat));
            int v = Random.Range(0, n);
            ApplyCommand(new ChipNet.Cmd { cmd = ChipNet.Sfx, a = cat, b = v, p = new Vector3(source, 0, 0) });
            ChipNet.ToAll(NetworkObjectId, ChipNet.Sfx, cat, v, new Vector3(source, 0, 0), Vector3.zero);
            AudioClip c = ChipSounds.Get(cat, v);
            return c != null ? c.length : 0f;
        }

        /// <summary>A line that must get out even over whatever is playing.</summary>
        float SayNow(int cat)
        {
            // Source 4 stops whatever the voice source is playing. Example: a 2 s clip blocks Say
            // until 2.5 s from now. A missing clip counts as 1.4 s.
            float len = NetSfx(cat, 4);
            if (len <= 0f) len = 1.4f;
            voiceBusyUntil = Time.time + len + 0.5f;
            return len;
        }

        // ---------- voice ----------

        void SnapLine(bool firstAnger, bool announce)
        {
            // First anger after being left plays the angry line and holds off attack yells until
            // it ends. Otherwise a laugh plays on an announced or first anger. leftHim is cleared
            // either way.
            bool gotAway = firstAnger && leftHim;
            leftHim = false;
            if (gotAway)
            {
                SayNow(ChipSounds.Angry);
                // voiceBusyUntil was set to len + 0.5 by SayNow, so this is the moment the angry
                // line ends.
                snapLineUntil = voiceBusyUntil - 0.5f;
                return;
            }
            // The voice block is cleared so the laugh is not dropped behind an earlier line.
            if (announce || firstAnger) { voiceBusyUntil = 0f; Say(ChipSounds.Laugh); }
        }

        void SayAngryLine()
        {
            // Both choices go through Say, so nothing is played while the voice is busy.
            if (Time.time < voiceBusyUntil) return;
            // A taunt needs at least one taunt clip, 14 s since the last taunt, and a roll under
            // TauntChance; otherwise he laughs.
            bool taunt = ChipSounds.Size(ChipSounds.Taunt) > 0 && Time.time - lastTaunt > 14f && Random.value < Plugin.TauntChance.Value;
            if (taunt) lastTaunt = Time.time;
            Say(taunt ? ChipSounds.Taunt : ChipSounds.Laugh);
        }

        void Say(int cat, float minGap = 0.5f)
        {
            // Drops the line rather than queueing it when another is still playing.
            if (Time.time < voiceBusyUntil) return;
            float len = NetSfx(cat);
            // Example: a 1.8 s clip with the default gap blocks the voice for 2.3 s. A missing
            // clip counts as 1 s plus the gap.
            voiceBusyUntil = Time.time + (len > 0f ? len : 1f) + minGap;
        }

        // ---------- movement ----------

        void Face(Vector3 point, float degPerSec)
        {
            // Turns about the vertical axis only, by at most degPerSec × dt per frame. It does
            // nothing when the point is within 2 cm horizontally (0.0004 is 0.02 squared), since
            // no direction can be taken from that.
            Vector3 d = point - transform.position;
            d.y = 0f;
            if (d.sqrMagnitude < 0.0004f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d.normalized), degPerSec * Time.deltaTime);
        }

        void StopMoving()
        {
            // Clears both base movement flags so the base class does not steer him toward a player
            // or a destination.
            movingTowardsTargetPlayer = false;
            agent.speed = 0f;
            // The path and velocity are only touched while the agent is on the navmesh, since
            // NavMeshAgent calls need that.
            if (agent.enabled && agent.isOnNavMesh) { agent.velocity = Vector3.zero; agent.ResetPath(); }
            destination = transform.position;
            moveTowardsDestination = false;
        }

        void GoTo(Vector3 p, float speed)
        {
            // Sets speed and destination without chasing a player; later calls simply replace the
            // destination.
            agent.speed = speed;
            movingTowardsTargetPlayer = false;
            SetDestinationToPosition(p, false);
        }

        void TrackTarget(float dt)
        {
            // Estimates how the target moves, for cling placement and run-away detection.
            if (target == null) return;
            Vector3 now = target.transform.position;
            // Raw horizontal speed from the last frame, with dt floored at 1 ms. Example: 0.1 m in
            // 0.016 s gives 6.25 m/s.
            Vector3 v = (now - lastTargetPos) / Mathf.Max(dt, 0.001f);
            v.y = 0f;
            // Samples of 40 m/s or more, such as teleports, are ignored. The blend factor 1 -
            // e^(-6·dt) smooths with a time constant of about 1/6 s whatever the frame rate.
            if (v.magnitude < 40f) targetVel = Vector3.Lerp(targetVel, v, 1f - Mathf.Exp(-6f * dt));
            lastTargetPos = now;
        }

        void StopSearching()
        {
            // Stops both the base search and his own, if either is running.
            if (currentSearch != null && currentSearch.inProgress) StopSearch(currentSearch, true);
            if (search != null && search.inProgress) StopSearch(search, true);
        }

        void StartSearching()
        {
            // Recreated if missing, because clients do not build it in Start.
            if (search == null) search = new AISearchRoutine { randomized = true, searchPrecision = 6f };
            // Searches outward from where he stands now.
            if (!search.inProgress) StartSearch(transform.position, search);
        }

        // ---------- the state machine ----------

        void EnterRoam()
        {
            ResetClingExtras();
            SetTarget(null);
            agent.updateRotation = true;
            agent.speed = Plugin.RoamSpeed.Value;
            agent.acceleration = 14f;
            openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
            SetLoco(ChipAnimator.Loco.Normal);
            voiceTimer = Random.Range(6f, 14f);
            SetState(Roam);
            StartSearching();
        }

        void UpdateRoam(float dt)
        {
            // A friend wave pauses everything else while it lasts.
            if (FriendWave()) return;
            agent.speed = Plugin.RoamSpeed.Value;
            voiceTimer -= dt;
            // Roam lines every 10–22 s, dropped when the voice is busy.
            if (voiceTimer <= 0f) { voiceTimer = Random.Range(10f, 22f); Say(ChipSounds.Roam); }
        }

        void ThinkRoam()
        {
            // While waving he neither searches nor looks for players.
            if (waveFriend != null) return;
            StartSearching();
            // Omnidirectional sight; any visible non-friend makes him start clinging.
            PlayerControllerB p = SeeAround(Plugin.RoamSightRange.Value);
            if (p != null) { waveFriend = null; EnterCling(p); return; }
            // With no one to cling to, he may stop and wave at a friend.
            TryGreetFriend();
        }

        void EnterCling(PlayerControllerB p)
        {
            // Rotation is handed to Face (updateRotation off) so he can keep looking at the target
            // while moving sideways into their path.
            ResetClingExtras();
            StopSearching();
            SetTarget(p);
            runAwayTimer = 0f;
            sinceSeen = 0f;
            agent.updateRotation = false;
            agent.acceleration = 26f;
            agent.speed = Plugin.ClingSpeed.Value;
            SetLoco(ChipAnimator.Loco.Normal);
            SetState(Cling);
            // The greeting runs for GreetLength. The line and overlay start together, and
            // voiceBusyUntil is cleared so the greeting is heard.
            greetUntil = Time.time + GreetLength;
            voiceBusyUntil = 0f;
            Say(ChipSounds.Greet);
            NetOverlay("greet", false);
            voiceTimer = GreetLength + Random.Range(5f, 10f);    // the first heckle waits for the clip
        }

        /// <summary>
        /// True during the opening GreetLength seconds of a cling.
        /// </summary>
        bool Greeting => chipState == Cling && Time.time < greetUntil;

        void UpdateCling(float dt)
        {
            // A target that died or left control is dropped but the state stays Cling. ThinkCling
            // then looks for a new player while he searches.
            if (!Valid(target)) { SetTarget(null); agent.updateRotation = true; agent.speed = Plugin.RoamSpeed.Value; StartSearching(); return; }

            // The target walked out of the building. Both flags are set, so EnterChaseOrWander can
            // snap, or follow to the ship when FollowYouOut allows.
            if (!target.isInsideFactory) { leftHim = true; leftBuilding = true; EnterChaseOrWander(null); return; }

            TrackTarget(dt);
            float dist = Vector3.Distance(transform.position, target.transform.position);
            // Turns at up to 540° per second to keep facing the target.
            Face(target.transform.position, 540f);

            // The greeting is over: switch to the blocking (or carrying) pose.
            if (greetUntil > 0f && Time.time >= greetUntil)
            {
                // greetUntil is zeroed so the pose switch happens once.
                greetUntil = 0f;
                NetOverlay(heldItem != null ? "carry" : "block", true);
            }

            // ClingExtras adds friendship and returns true while befriending, which suspends the
            // checks below.
            if (ClingExtras(dt, dist)) return; // befriending

            Vector3 toHim = target.transform.position - transform.position; toHim.y = 0f;
            // Running away means a smoothed speed over 6.2 while moving away from him (velocity
            // dotted with the vector from him to the player is positive).
            bool runningAway = targetVel.magnitude > 6.2f && Vector3.Dot(targetVel, toHim) > 0f;
            // Counts only beyond RunAwayDistance. Example: with RunAwayTime 2, two seconds of
            // sprinting away at that distance makes him angry, and standing still for 1 s
            // afterwards takes off 0.5 s.
            if (dist > Plugin.RunAwayDistance.Value && runningAway) runAwayTimer += dt;
            else runAwayTimer = Mathf.Max(0f, runAwayTimer - dt * 0.5f);
            if (runAwayTimer > Plugin.RunAwayTime.Value) { leftHim = true; EnterChaseOrWander(target); return; }

            // The line-of-sight check uses a fixed 70 m range while clinging.
            if (CanSee(target, 70f)) { sinceSeen = 0f; }
            else
            {
                sinceSeen += dt;
                // Losing sight for ClingLoseSightTime also counts as being left.
                if (sinceSeen > Plugin.ClingLoseSightTime.Value) { leftHim = true; EnterChaseOrWander(null); return; }
            }

            voiceTimer -= dt;
            // Chatter every 6–13 s after the greeting delay set in EnterCling.
            if (voiceTimer <= 0f) { voiceTimer = Random.Range(6f, 13f); Say(ChipSounds.Chatter); }
        }

        void ThinkCling()
        {
            // Only reached after UpdateCling dropped the target; he re-clings to anyone in sight.
            if (target == null)
            {
                PlayerControllerB p = SeeAround(Plugin.RoamSightRange.Value);
                if (p != null) EnterCling(p);
                return;
            }

            // Stands still while befriending. WatchForGifts can start befriending, so the check is
            // repeated after it.
            if (ClingBusy) { StopMoving(); return; }            // befriending
            WatchForGifts();
            if (ClingBusy) { StopMoving(); return; }            // got one this interval

            // During the first 0.75 s of the greeting he walks at 2.6 toward a target more than 3
            // m away; after that he stands still until the greeting ends.
            if (Greeting)
            {
                // A short approach at the start of the greeting, then still.
                if (Time.time < greetUntil - GreetLength + 0.75f && Vector3.Distance(transform.position, target.transform.position) > 3f)
                    GoTo(target.transform.position, 2.6f);
                else StopMoving();
                return;
            }

            // He places himself ClingDistance ahead of the target, along their movement when they
            // move faster than 1.2 and along where they face otherwise, so he stays in their way.
            Vector3 mv = targetVel.magnitude > 1.2f ? targetVel.normalized : Flat(target.transform.forward);
            Vector3 ahead = target.transform.position + mv * Plugin.ClingDistance.Value;
            // Snapped to the navmesh within 2.5 m.
            Vector3 dest = RoundManager.Instance.GetNavMeshPosition(ahead, RoundManager.Instance.navHit, 2.5f, agentMask);
            // Speed scales with the distance to that spot, reaching ClingSpeed at 6 m. Example: 3
            // m away gives halfway between 3 and ClingSpeed.
            float sp = Mathf.Lerp(3f, Plugin.ClingSpeed.Value, Mathf.Clamp01(Vector3.Distance(transform.position, dest) / 6f));
            GoTo(dest, sp);
        }

        /// <summary>
        /// Flattened unit vector, or world forward when the input is nearly vertical or zero.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward; }

        void EnterSnap(PlayerControllerB p)
        {
            // The one-time snap. everAngry is set first, so later anger goes to chase or wander
            // instead. Movement, drill and overlay stop, and he stands still facing the target.
            ResetClingExtras();
            everAngry = true;
            greetUntil = 0f;
            StopSearching();
            StopMoving();
            drawing = false;
            SetDrill(false);
            NetStopOverlay();
            if (p != null && Valid(p)) SetTarget(p);
            agent.updateRotation = false;
            SetLoco(ChipAnimator.Loco.Still);
            SetState(Snap);
            float len;
            // Being left plays the angry line over anything; otherwise a forced laugh, taken as
            // 1.2 s long.
            if (leftHim) len = SayNow(ChipSounds.Angry);
            else { voiceBusyUntil = 0f; Say(ChipSounds.Laugh); len = 1.2f; }
            leftHim = false;
            NetAction("alert", false);
            // He disappears 0.25 s after the line, with its length clamped to 0.8–6 s. Example: a
            // 2 s line means he vanishes 2.25 s after the snap starts.
            snapVanishAt = Time.time + Mathf.Clamp(len, 0.8f, 6f) + 0.25f;
        }

        void UpdateSnap(float dt)
        {
            StopMoving();
            // Faces the target only while they are on the same side of the facility as he is.
            if (Valid(target) && target.isInsideFactory != isOutside) Face(target.transform.position, 360f);
            if (Time.time < snapVanishAt) return;
            NetStopAction();
            // leftBuilding is read and cleared, so a follow-out decision is made only once.
            bool outside = leftBuilding; leftBuilding = false;
            // Followed him out: he turns up at the ship instead.
            if (outside && Plugin.FollowYouOut.Value && CanVisitShip(true))
            {
                // Following the player out sends him to the ship, ignoring the visit cooldown.
                agent.updateRotation = true;
                EnterVisit();
                return;
            }
            Vector3 spot;
            // If no hidden spot is found he stays where he is; he enters Wander in both cases.
            if (PickHideSpot(out spot)) TeleportTo(spot, false, false);
            agent.updateRotation = true;
            EnterWander(false);             // the anger is spent either way
        }

        /// <summary>
        /// An inside navmesh node away from every player inside and out of their sight, or false if there is none.
        /// </summary>
        bool PickHideSpot(out Vector3 spot)
        {
            // Starts from his own position, which is what is returned with false.
            spot = transform.position;
            GameObject[] nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
            if (nodes == null || nodes.Length == 0) return false;

            // Distances are measured from every inside player and from his own position, so the
            // chosen node is also away from where he snapped.
            List<Vector3> people = new List<Vector3> { transform.position };
            List<Vector3> heads = new List<Vector3>();
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (Valid(p) && p.isInsideFactory) { people.Add(p.transform.position); heads.Add(Cam(p)); }

            // Preferred minimum distance, at least 10 m.
            float want = Mathf.Max(10f, Plugin.SnapTeleportDistance.Value);
            var far = new List<KeyValuePair<float, Vector3>>();
            var near = new List<KeyValuePair<float, Vector3>>();
            foreach (GameObject node in nodes)
            {
                if (node == null) continue;
                Vector3 p = node.transform.position;
                float best = float.MaxValue;
                foreach (Vector3 a in people) best = Mathf.Min(best, Vector3.Distance(a, p));
                bool seen = false;
                foreach (Vector3 h in heads)
                    if (Vector3.Distance(h, p) < 70f && Clear(h, p + Vector3.up * 1.6f)) { seen = true; break; }
                if (seen) continue;
                (best >= want ? far : near).Add(new KeyValuePair<float, Vector3>(best, p));
            }
            // Nothing far enough: fall back on the four spots furthest from anyone.
            var pool = far;
            // When no node is far enough, the four farthest unseen nodes are used, sorted by
            // distance descending.
            if (pool.Count == 0) { near.Sort((x, y) => y.Key.CompareTo(x.Key)); pool = near.GetRange(0, Mathf.Min(4, near.Count)); }

            NavMeshPath path = new NavMeshPath();
            // Up to 12 random picks, each removed from the pool once tried. A pick needs a
            // complete path from it to his current position, so he lands on navmesh connected to
            // where he was.
            for (int tries = 0; tries < 12 && pool.Count > 0; tries++)
            {
                int n = Random.Range(0, pool.Count);
                Vector3 s = RoundManager.Instance.GetNavMeshPosition(pool[n].Value, RoundManager.Instance.navHit, 3f);
                pool.RemoveAt(n);
                if (NavMesh.CalculatePath(s, transform.position, agent.areaMask, path) && path.status == NavMeshPathStatus.PathComplete)
                { spot = s; return true; }
            }
            return false;
        }

        /// <summary>
        /// Every anger goes through here. The first anger snaps when SnapTeleport is on; otherwise
        /// he goes to the ship, chases or wanders.
        /// </summary>
        void EnterChaseOrWander(PlayerControllerB p)
        {
            // First anger is a snap; anger after that is a chase or a search.
            if (!everAngry && Plugin.SnapTeleport.Value) { EnterSnap(p); return; }
            // Followed you out: he goes to the ship.
            if (leftBuilding && Plugin.FollowYouOut.Value && CanVisitShip(true))
            {
                // Following out counts as his anger, so everAngry is set even without a snap.
                leftBuilding = false; leftHim = false; everAngry = true;
                EnterVisit();
                return;
            }
            // The out-of-building flag is cleared on every path that gets here.
            leftBuilding = false;
            // Chases only a valid, targetable player on his side of the facility; anyone else
            // leads to wandering.
            if (p != null && Valid(p) && p.isInsideFactory != isOutside && PlayerIsTargetable(p, false, false, true)) EnterChase(p, true);
            else EnterWander(true);
        }

        void EnterChase(PlayerControllerB p, bool announce)
        {
            // Clears the cling extras, errands and the carried item before the chase.
            ResetClingExtras();
            AbortErrand();
            DropHeld();
            greetUntil = 0f;
            StopSearching();
            NetStopOverlay();
            NetStopAction();
            // first records whether this is the first anger, before everAngry is set, so SnapLine
            // can pick the line.
            bool first = !everAngry; everAngry = true;
            SetTarget(p);
            sinceSeen = 0f;
            doorCheck = 0f;
            drillFarTimer = 0f;
            agent.updateRotation = true;
            // Fast acceleration and turning for the chase.
            agent.acceleration = 40f;
            agent.angularSpeed = 900f;
            agent.speed = ChaseSpeed;
            // With BreakDoors on the door opening multiplier is 0, and closed doors are left to
            // the probe in UpdateChase.
            openDoorSpeedMultiplier = Plugin.BreakDoors.Value ? 0f : enemyType.doorSpeedMultiplier;
            SetLoco(ChipAnimator.Loco.Run);
            SetState(Chase);
            SnapLine(first, announce);
            // If the drill was still out, the aim overlay resumes at once.
            if (drillOut) NetOverlay("drill_aim", true);
        }

        void UpdateChase(float dt)
        {
            // Target died: he lingers at the body, or at the last sampled position when there is
            // no body.
            if (target != null && target.isPlayerDead)
            {
                Vector3 spot = target.deadBody != null ? target.deadBody.transform.position : lastTargetPos;
                EnterLinger(spot);
                return;
            }
            // The target left the building: he follows to the ship.
            if (Valid(target) && target.isInsideFactory == isOutside && !isOutside && Plugin.FollowYouOut.Value && CanVisitShip(false, 0.5f)) { EnterVisit(); return; }

            // The target is gone or on the other side: he switches to the nearest player in his
            // cone, or gives up and wanders.
            if (!Valid(target) || target.isInsideFactory == isOutside)
            {
                PlayerControllerB near = SeeCone(Plugin.SightRange.Value, Plugin.SightAngle.Value, 4f);
                if (near != null) { SetTarget(near); SendState(); }
                else { EnterWander(false); return; }
            }

            TrackTarget(dt);
            agent.speed = ChaseSpeed;
            // The base class steers toward the target player each frame at ChaseSpeed.
            moveTowardsDestination = true;
            SetMovingTowardsTargetPlayer(target);

            // Keeping sight of the current target uses 1.6 × SightRange, more than the range
            // needed to spot someone new.
            if (CanSee(target, Plugin.SightRange.Value * 1.6f)) sinceSeen = 0f;
            else
            {
                sinceSeen += dt;
                // After LoseSightTime unseen he switches to another player in his cone; otherwise
                // he wanders.
                if (sinceSeen > Plugin.LoseSightTime.Value)
                {
                    PlayerControllerB other = SeeCone(Plugin.SightRange.Value, Plugin.SightAngle.Value, 4f);
                    if (other != null && other != target) { SetTarget(other); sinceSeen = 0f; SendState(); }
                    else { EnterWander(false); return; }
                }
            }

            float dist = Vector3.Distance(transform.position, target.transform.position);

            // Drawing starts once the target is inside DrillRange. Timeline: the draw overlay and
            // maybe an attack yell at 0 s, the drill out and rev sound at 0.33 s, the looping aim
            // overlay at 0.85 s. He keeps running throughout.
            if (!drillOut && !drawing && dist < Plugin.DrillRange.Value)
            {
                // The draw plays while he keeps running.
                drawing = true;
                drawStart = Time.time;
                NetOverlay("drill_draw", false);
                // The attack yell needs 3 s since the last one and the snap line to be over;
                // attackYellReady blocks hit yells until the yell has ended.
                if (Time.time - lastAttackYell > 3f && Time.time >= snapLineUntil)
                { lastAttackYell = Time.time; attackYellReady = Time.time + SayNow(ChipSounds.Attack) + 0.5f; }
            }
            if (drawing && Time.time - drawStart > 0.33f && !drillOut)
            {
                SetDrill(true);
                NetSfx(ChipSounds.DrillRev, 1);
            }
            if (drawing && Time.time - drawStart > 0.85f) { drawing = false; NetOverlay("drill_aim", true); }

            // Example: with DrillRange 5, staying over 15 m away for 6 s puts the drill away.
            if (drillOut && dist > Plugin.DrillRange.Value * 3f) drillFarTimer += dt; else drillFarTimer = 0f;
            if (drillOut && drillFarTimer > 6f) { SetDrill(false); NetStopOverlay(); drillFarTimer = 0f; }

            if (Plugin.BreakDoors.Value)
            {
                // Checks for a closed door every 0.15 s, 2.3 m ahead along the agent's desired
                // velocity, or along his facing when barely moving.
                doorCheck -= dt;
                if (doorCheck <= 0f)
                {
                    doorCheck = 0.15f;
                    Vector3 fwd = agent.desiredVelocity.sqrMagnitude > 0.5f ? agent.desiredVelocity : transform.forward;
                    DoorLock d = Doors.ClosedDoorAhead(transform.position, fwd, 2.3f);
                    if (d != null) { EnterDoorBreak(d); return; }
                }
            }

            voiceTimer -= dt;
            // Angry lines every 8–16 s.
            if (voiceTimer <= 0f) { voiceTimer = Random.Range(8f, 16f); SayAngryLine(); }
        }

        // ---------- door breaking ----------

        float BreakAge => Time.time - breakStepStart;
        /// <summary>
        /// Records the start time of each step for BreakAge.
        /// </summary>
        void SetBreakStep(int s) { breakStep = s; breakStepStart = Time.time; if (Plugin.LogStates.Value) Plugin.Log.LogInfo("Chip door step " + s); }

        void EnterDoorBreak(DoorLock d)
        {
            // doorRipped is reset so Slam breaks this door once.
            breakingDoor = d;
            doorRipped = false;
            drawing = false;
            SetDrill(false);
            Vector3 leaf = Doors.LeafCenter(d);
            // Uses the leaf centre at his own height, so horizontal distance checks work.
            breakDoorPos = new Vector3(leaf.x, transform.position.y, leaf.z);
            StopMoving();
            SetLoco(ChipAnimator.Loco.Still);
            NetStopOverlay();
            NetStopAction();
            // He must not open the door normally while breaking it.
            openDoorSpeedMultiplier = 0f;
            SetState(DoorBreak);
            // He knocks before he breaks it, so opening the door in time saves it.
            if (Plugin.KnockFirst.Value)
            {
                // With KnockFirst he knocks first (step 10) and only moves on to aiming if the
                // door stays closed; otherwise he aims at once.
                SetBreakStep(KnockStep);
                StartKnock();
            }
            else SetBreakStep(0);
        }

        /// <summary>
        /// A reachable navmesh point on his own side of the door, away from it, to charge from.
        /// </summary>
        Vector3 PickBackOffSpot()
        {
            // The vector from the door to him gives the side he backs off on. Distances of 7.5,
            // 5.5 and 3.5 m are tried, and the first whose reachable path end lies more than 2.8 m
            // from the door is used. If none qualifies he charges from where he is.
            Vector3 away = transform.position - breakDoorPos;
            away.y = 0f;
            away = away.sqrMagnitude > 0.01f ? away.normalized : -transform.forward;
            foreach (float dist in new float[] { 7.5f, 5.5f, 3.5f })
            {
                Vector3 s = breakDoorPos + away * dist;
                Vector3 nav = RoundManager.Instance.GetNavMeshPosition(s, RoundManager.Instance.navHit, 2.5f, agentMask);
                if (!RoundManager.Instance.GotNavMeshPositionResult) continue;
                if (path1 == null) path1 = new NavMeshPath();
                // path1 is a path object owned by the base class, reused here. Invalid paths are
                // skipped; partial ones are judged by their last corner.
                if (!agent.CalculatePath(nav, path1) || path1.status == NavMeshPathStatus.PathInvalid) continue;
                // Judge the place he can actually reach, not the sample.
                Vector3 end = path1.corners.Length > 0 ? path1.corners[path1.corners.Length - 1] : nav;
                if (Vector3.Distance(end, breakDoorPos) > 2.8f)
                    return end;
            }
            return transform.position;
        }

        /// <summary>
        /// Step order: knock (10) → aim (0) → back off (1) → stance (2) → charge (3) → stand in the
        /// doorway (4) → chase or wander.
        /// </summary>
        void UpdateDoorBreak(float dt)
        {
            switch (breakStep)
            {
                // UpdateKnock returns false once the knock line has finished. He then moves on to
                // aiming, but only if the knock did not already leave the state.
                case KnockStep: if (!UpdateKnock() && chipState == DoorBreak) SetBreakStep(0); return;
                case 0:                                         // aim
                    agent.speed = 0f;
                    Face(breakDoorPos, 360f);
                    // Stands facing the door for 0.8 s before backing off.
                    if (BreakAge > 0.8f)
                    {
                        breakBackPos = PickBackOffSpot();
                        agent.updateRotation = true;
                        agent.acceleration = 14f;
                        SetLoco(ChipAnimator.Loco.Normal);
                        NetSfx(ChipSounds.DoorWalk, 3); // heavy breathing as he steps off
                        SetBreakStep(1);
                    }
                    return;
                case 1:                                         // back off
                    GoTo(breakBackPos, 3.4f);
                    // Backing off ends within 1 m of the spot, after 5.5 s, or when the agent has
                    // stalled for more than a second with no path pending.
                    if (Vector3.Distance(transform.position, breakBackPos) < 1f || BreakAge > 5.5f
                        || (BreakAge > 1f && agent.velocity.sqrMagnitude < 0.05f && !agent.pathPending))
                    {
                        StopMoving();
                        agent.updateRotation = false;
                        SetLoco(ChipAnimator.Loco.Still);
                        // The stance ends as the charge reaches the door.
                        float stanceLen = NetSfx(ChipSounds.DoorCharge);
                        if (stanceLen <= 0f) stanceLen = 1.5f;
                        // Example: a 4 s stance sound, 6 m to the door and ChaseSpeed 10.35 give
                        // runLen = 6 / 11.385 + 0.35 ≈ 0.88 s, so breakWait ≈ 3.12 s, clamped to
                        // 1–4.5 s. The charge then meets the door about as the sound ends.
                        float runLen = Vector3.Distance(transform.position, breakDoorPos) / Mathf.Max(1f, ChaseSpeed * 1.1f) + 0.35f;
                        breakWait = Mathf.Clamp(stanceLen - runLen, 1f, 4.5f);
                        SetBreakStep(2);
                    }
                    return;
                case 2:                                         // stance
                    agent.speed = 0f;
                    Face(breakDoorPos, 260f);
                    if (BreakAge > breakWait)
                    {
                        // The charge direction is fixed at the start of the run, from his position
                        // to the door.
                        chargeDir = breakDoorPos - transform.position; chargeDir.y = 0f;
                        chargeDir = chargeDir.sqrMagnitude > 0.01f ? chargeDir.normalized : transform.forward;
                        agent.updateRotation = true;
                        agent.acceleration = 60f;
                        agent.angularSpeed = 900f;
                        SetLoco(ChipAnimator.Loco.Charge);
                        SetBreakStep(3);
                    }
                    return;
                case 3:                                         // charge
                    GoTo(breakDoorPos, ChaseSpeed * 1.1f);
                    Vector3 gap = breakDoorPos - transform.position; gap.y = 0f;
                    // The slam happens within 1.5 m of the door, after 6 s of charging, or once he
                    // has slowed to nearly stopped within 3 m after 0.7 s.
                    if (gap.magnitude < 1.5f || BreakAge > 6f || (BreakAge > 0.7f && agent.velocity.sqrMagnitude < 1f && gap.magnitude < 3f))
                        Slam();
                    return;
                case 4:                                         // stand in the doorway
                    // For the first 0.8 s he edges 0.35 m past the door along the charge, then
                    // stands.
                    if (BreakAge < 0.8f) GoTo(breakDoorPos + chargeDir * 0.35f, 2.5f); else agent.speed = 0f;
                    // Once the door stance has played he resumes the chase if the target is on his
                    // side, otherwise he wanders.
                    if (BreakAge > StanceLength - 0.05f)
                    {
                        NetStopAction();
                        breakingDoor = null;
                        if (Valid(target) && target.isInsideFactory != isOutside) EnterChase(target, false);
                        else EnterWander(false);
                    }
                    return;
            }
        }

        void Slam()
        {
            // Stops him, breaks and throws the door along the charge direction once, and plays the
            // stance, slam sound and rip line before step 4.
            StopMoving();
            SetLoco(ChipAnimator.Loco.Still);
            if (!doorRipped && breakingDoor != null)     // one door, one break
            {
                doorRipped = true;
                Doors.ServerBreakAndThrow(breakingDoor, chargeDir);
            }
            NetAction("door_stance", false);
            NetSfx(ChipSounds.DoorSlam, 1);
            // The rip line is forced by clearing the voice block.
            voiceBusyUntil = 0f; Say(ChipSounds.DoorRip);
            SetBreakStep(4);
        }

        void StartKnock()
        {
            // The knock action holds, and a knock sound plays from the bang source.
            knockSaid = false;
            NetAction("knock", true);
            float len = NetSfx(ChipSounds.KnockSfx, 2);
            // The spoken line comes 0.2 s after the knock sound, with the delay clamped to 0.6–3
            // s; a missing clip counts as 0.9 s. knockEndAt is unset until the line plays.
            knockSayAt = Time.time + Mathf.Clamp((len > 0f ? len : 0.9f) + 0.2f, 0.6f, 3f);
            knockEndAt = float.MaxValue;
        }

        /// <summary>True while the knock is still running.</summary>
        bool UpdateKnock()
        {
            // Holds him still facing the door while knocking.
            agent.speed = 0f;
            Face(breakDoorPos, 360f);
            // The door was opened or is gone, so the break is called off and he chases or wanders.
            // It returns true so UpdateDoorBreak does not move on to aiming.
            if (breakingDoor == null || Doors.IsOpen(breakingDoor))
            {
                NetStopAction();
                breakingDoor = null;
                if (Valid(target) && target.isInsideFactory != isOutside) EnterChase(target, false);
                else EnterWander(false);
                return true;
            }
            if (!knockSaid && Time.time >= knockSayAt)
            {
                knockSaid = true;
                NetStopAction();
                // The knock ends 0.4 s after the spoken line, clamped to 1.2–8 s. Example: a 2 s
                // line ends the knock 2.4 s later.
                knockEndAt = Time.time + Mathf.Clamp(SayNow(ChipSounds.Knock) + 0.4f, 1.2f, 8f);
            }
            return Time.time < knockEndAt;
        }

        // ---------- wander / linger ----------

        void EnterWander(bool announce)
        {
            // The slow, searching angry state. Every entry marks everAngry, and first tells
            // SnapLine whether this is the first anger.
            ResetClingExtras();
            AbortErrand();
            greetUntil = 0f;
            bool first = !everAngry; everAngry = true;
            SetTarget(null);
            drawing = false;
            SetDrill(false);
            NetStopOverlay();
            NetStopAction();
            agent.updateRotation = true;
            agent.acceleration = 14f;
            agent.angularSpeed = 300f;
            agent.speed = Plugin.CreepSpeed.Value;
            // Normal door opening is restored after a chase may have set it to 0.
            openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
            SetLoco(ChipAnimator.Loco.Creep);
            SetState(Wander);
            StartSearching();
            // The first ship roll comes a full interval in.
            shipRollTimer = Plugin.ShipVisitInterval.Value;
            voiceTimer = Random.Range(8f, 16f);
            SnapLine(first, announce);
        }

        void UpdateWander(float dt)
        {
            if (FriendWave()) return;
            // CreepSpeed is reapplied every frame, since errands and waves change the speed.
            agent.speed = Plugin.CreepSpeed.Value;
            voiceTimer -= dt;
            // Angry lines or taunts every 10–20 s.
            if (voiceTimer <= 0f) { voiceTimer = Random.Range(10f, 20f); SayAngryLine(); }

            if (WanderExtras(dt)) return; // stashing, or a power cut

            // Ship visits are only rolled from inside the facility.
            if (!Plugin.ShipVisits.Value || isOutside) return;
            shipRollTimer -= dt;
            if (shipRollTimer > 0f) return;
            // The next roll is at least 3 s away, whatever the interval setting.
            shipRollTimer = Mathf.Max(3f, Plugin.ShipVisitInterval.Value);
            if (!CanVisitShip(false, 1f)) return;

            // Is there anyone at the ship to annoy, or is the building empty.
            bool empty = NobodyInside();
            // A visit needs someone at the ship or an empty building.
            if (!Ship.AnyoneAtShip() && !empty) return;
            float ch = Plugin.ShipVisitChance.Value;
            // With nobody inside the chance doubles, to at least 0.75. Example: 0.2 becomes 0.75
            // and 0.5 becomes 1.
            if (empty) ch = Mathf.Max(ch * 2f, 0.75f);
            if (Random.value > ch) return;
            EnterVisit();
        }

        void ThinkWander()
        {
            // During an errand only a cone sighting interrupts him, and it starts a chase.
            if (OnErrand) { PlayerControllerB sawCone = SeeCone(Plugin.SightRange.Value, Plugin.SightAngle.Value, 4f); if (sawCone != null) EnterChase(sawCone, true); return; }
            PlayerControllerB p = SeeCone(Plugin.SightRange.Value, Plugin.SightAngle.Value, 4f);
            // Seeing a player cancels any friend wave and starts a chase.
            if (p != null) { waveFriend = null; EnterChase(p, true); return; }
            if (waveFriend != null) return;
            StartSearching();
            TryGreetFriend();
        }

        void EnterLinger(Vector3 body)
        {
            // Stares at the body for a random time. Searching, drill aim and movement stop, and he
            // laughs.
            lingerPos = body;
            StopSearching();
            SetTarget(null);
            drawing = false;
            NetStopOverlay();
            StopMoving();
            SetLoco(ChipAnimator.Loco.Still);
            // The bounds are sorted, so a reversed LingerMin/LingerMax still gives a valid range.
            float lo = Mathf.Min(Plugin.LingerMin.Value, Plugin.LingerMax.Value);
            float hi = Mathf.Max(Plugin.LingerMin.Value, Plugin.LingerMax.Value);
            lingerUntil = Time.time + Random.Range(lo, hi);
            SetState(Linger);
            NetAction("tweak", false);
            voiceBusyUntil = 0f; Say(ChipSounds.Laugh);
        }

        void UpdateLinger(float dt)
        {
            // Held in place, turning slowly toward the body.
            agent.speed = 0f;
            Face(lingerPos, 120f);
            // When the time is up the tweak action stops and he wanders.
            if (Time.time > lingerUntil) { NetStopAction(); EnterWander(false); }
        }

        void ThinkLinger()
        {
            // A shorter sight range (0.8×) but a wider 5 m close radius; anyone seen ends the
            // linger with a chase.
            PlayerControllerB p = SeeCone(Plugin.SightRange.Value * 0.8f, Plugin.SightAngle.Value, 5f);
            if (p != null) { NetStopAction(); EnterChase(p, true); }
        }

        // ---------- ship visit ----------

        bool CanVisitShip(bool ignoreCooldown, float cooldownScale = 1f)
        {
            // Never from outside and never outside an active round. The cooldown is
            // ShipVisitCooldown × cooldownScale unless it is ignored.
            if (!Plugin.ShipVisits.Value || isOutside || !Ship.RoundActive()) return false;
            return ignoreCooldown || Time.time - lastShipVisit >= Plugin.ShipVisitCooldown.Value * cooldownScale;
        }

        bool NobodyInside()
        {
            // True when no valid player is inside the facility.
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (Valid(p) && p.isInsideFactory) return false;
            return true;
        }

        internal void DebugForceShipVisit()
        {
            // Server only, and not during a visit already under way. It marks him angry even when
            // he is outside, but only starts a visit from inside.
            if (!IsServer || isEnemyDead || chipState == Visit) return;
            everAngry = true;
            if (isOutside) return;
            EnterVisit();
        }

        void EnterVisit()
        {
            // The cooldown is stamped first, so any later visit check measures from this visit.
            lastShipVisit = Time.time;
            StopSearching();
            SetTarget(null);
            drawing = false;
            SetDrill(false);
            NetStopOverlay();
            NetStopAction();
            AbortErrand();
            DropHeld();
            prank = -1;
            prankDone = false;
            teleportVictim = null;
            tvTarget = null;
            // He is moved outside without entrance sounds, to a spot chosen by PickArrivalSpot.
            TeleportTo(PickArrivalSpot(), true, false);
            agent.updateRotation = true;
            agent.acceleration = 18f;
            SetLoco(ChipAnimator.Loco.Normal);
            openDoorSpeedMultiplier = enemyType.doorSpeedMultiplier;
            SetState(Visit);
            SetVisitStep(VArrive);
        }

        /// <summary>
        /// Records the step start for VisitAge and optionally logs it.
        /// </summary>
        void SetVisitStep(int s) { visitStep = s; visitStepStart = Time.time; if (Plugin.LogStates.Value) Plugin.Log.LogInfo("Chip ship visit step " + s); }

        /// <summary>An outside node some way from the ship, preferably one nobody outside can see.</summary>
        Vector3 PickArrivalSpot()
        {
            // Candidate nodes lie 25 m to radius from the ship centre, with radius at least 30.
            // Nodes no outside player can see (camera within 60 m with a clear line to 2 m above
            // the node) are preferred, then any candidate, then a random navmesh point within
            // min(radius, 60) of the ship.
            Vector3 center = Ship.ShipCenter();
            float radius = Mathf.Max(30f, Plugin.ShipTeleportRadius.Value);
            var hidden = new List<Vector3>();
            var any = new List<Vector3>();
            // Refreshes the outside node list; any error is ignored and the existing list is used.
            try { RoundManager.Instance.GetOutsideAINodes(true); } catch (Exception) { }
            GameObject[] nodes = RoundManager.Instance.outsideAINodes;
            if (nodes != null)
                foreach (GameObject node in nodes)
                {
                    if (node == null) continue;
                    Vector3 pos = node.transform.position;
                    float d = Vector3.Distance(pos, center);
                    if (d > radius || d < 25f) continue;
                    any.Add(pos);
                    bool seen = false;
                    foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                        if (Valid(p) && !p.isInsideFactory && Vector3.Distance(Cam(p), pos) < 60f && Clear(Cam(p), pos + Vector3.up * 2f)) { seen = true; break; }
                    if (!seen) hidden.Add(pos);
                }
            Vector3 pick;
            if (hidden.Count > 0) pick = hidden[Random.Range(0, hidden.Count)];
            else if (any.Count > 0) pick = any[Random.Range(0, any.Count)];
            else pick = RoundManager.Instance.GetRandomNavMeshPositionInRadius(center, Mathf.Min(radius, 60f), RoundManager.Instance.navHit);
            // The pick is snapped to the navmesh within 6 m.
            return RoundManager.Instance.GetNavMeshPosition(pick, RoundManager.Instance.navHit, 6f);
        }

        void TeleportTo(Vector3 pos, bool outside, bool viaEntrance)
        {
            // The search is stopped before moving, since it was anchored to the old position.
            StopSearching();
            ApplyTeleport(pos, outside, viaEntrance);
            ChipNet.ToAll(NetworkObjectId, ChipNet.Teleport, outside ? 1 : 0, viaEntrance ? 1 : 0, pos, Vector3.zero);
        }

        void ApplyTeleport(Vector3 pos, bool outside, bool viaEntrance)
        {
            // The owner disables the agent to move the transform, then re-enables it and warps
            // when it lands on the navmesh. Non-owners move only the transform.
            if (IsOwner && agent != null)
            {
                agent.enabled = false;
                transform.position = pos;
                agent.enabled = true;
                if (agent.isOnNavMesh) agent.Warp(pos);
            }
            else transform.position = pos;
            // serverPosition and the outside flag are updated along with the transform.
            serverPosition = pos;
            SetEnemyOutside(outside);
            // Only entrance teleports play the main entrance door sound on the arrival side, also
            // sent through walkie-talkies.
            if (!viaEntrance) return;
            try
            {
                EntranceTeleport entrance = RoundManager.FindMainEntranceScript(outside);
                if (entrance != null && entrance.doorAudios != null && entrance.doorAudios.Length > 0)
                {
                    entrance.entrancePointAudio.PlayOneShot(entrance.doorAudios[0]);
                    WalkieTalkie.TransmitOneShotAudio(entrance.entrancePointAudio, entrance.doorAudios[0], 1f);
                }
            }
            catch (Exception) { }
        }

        bool Arrived(Vector3 spot, float within)
        {
            // Arrived within a horizontal radius, or when the agent has stopped at the end of its
            // path more than a second after the state began.
            Vector3 gap = spot - transform.position; gap.y = 0f;
            if (gap.magnitude < within) return true;
            return agent.enabled && agent.isOnNavMesh && !agent.pathPending && agent.remainingDistance < 0.4f
                && agent.velocity.sqrMagnitude < 0.05f && Age > 1f;
        }

        void UpdateVisit(float dt)
        {
            // Step order: arrive → alert → rush → (bang while the hangar doors are closed) → go to
            // prank → do prank → wave → leave.
            Vector3 door = Ship.DoorOutside();
            StartOfRound round = StartOfRound.Instance;
            switch (visitStep)
            {
                case VArrive:
                    GoTo(door, Plugin.ShipWalkSpeed.Value);
                    SetLoco(ChipAnimator.Loco.Normal);
                    // Arrival counts within 22 m of the door or 20 m of the ship.
                    if (Vector3.Distance(transform.position, door) < 22f || Ship.NearShip(transform.position, 20f))
                    {
                        StopMoving();
                        SetVisitStep(VAlert);
                        NetAction("alert", false);
                        // The alert lasts at least 1.9 s, or the alert line plus 0.35 s.
                        alertLength = Mathf.Max(1.9f, SayNow(ChipSounds.Alert) + 0.35f);
                        return;
                    }
                    // After 70 s still walking he rushes anyway.
                    if (VisitAge > 70f) BeginRush();
                    return;
                case VAlert:
                    agent.speed = 0f;
                    Face(door, 300f);
                    if (VisitAge > alertLength) { NetStopAction(); BeginRush(); }
                    return;
                case VRush:
                    SetLoco(ChipAnimator.Loco.Run);
                    // Once inside the ship he keeps the prank chosen in BeginRush if it is still
                    // possible, otherwise picks again. With none left he just waves.
                    if (Ship.InShip(transform.position))
                    {
                        if (prank < 0 || !PrankStillPossible(prank)) ChoosePrank();
                        if (prank < 0) { StopMoving(); SetLoco(ChipAnimator.Loco.Normal); BeginWave(); return; }
                        SetVisitStep(VGoPrank);
                        return;
                    }
                    // The doors are closed: he bangs on them once within 7 m of the door, or when
                    // stuck near the ship for over 2 s.
                    if (round.hangarDoorsClosed && (Vector3.Distance(transform.position, door) < 7f
                        || (Ship.NearShip(transform.position, 12f) && agent.velocity.sqrMagnitude < 0.3f && VisitAge > 2f)))
                    {
                        StopMoving();
                        SetVisitStep(VBang);
                        NetAction("bang", false);
                        nextPrankTick = Time.time + 0.2f;
                        return;
                    }
                    // Destination priority: the door while closed, then the prank spot, then the
                    // rush entry point.
                    GoTo(round.hangarDoorsClosed ? door : prank >= 0 ? prankSpot : rushPoint, ChaseSpeed);
                    // The rush gives up and leaves after 35 s.
                    if (VisitAge > 35f) LeaveShip();
                    return;
                case VBang:
                    agent.speed = 0f;
                    Face(Ship.ShipCenter(), 300f);
                    // The doors opened mid-bang: back to rushing.
                    if (!round.hangarDoorsClosed) { NetStopAction(); SetVisitStep(VRush); return; }
                    if (Time.time >= nextPrankTick)
                    {
                        // One bang every 0.35 s. The door is drained locally and clients are told
                        // the same drain amount in p.x.
                        nextPrankTick = Time.time + 0.35f;
                        NetSfx(ChipSounds.Bang, 2);
                        float drain = Mathf.Max(0f, Plugin.DoorBangDrain.Value);
                        Ship.DrainDoorLocal(drain);
                        ChipNet.ToAll(NetworkObjectId, ChipNet.BangDrain, 0, 0, new Vector3(drain, 0f, 0f), Vector3.zero);
                    }
                    // Banging gives up after 45 s.
                    if (VisitAge > 45f) { NetStopAction(); LeaveShip(); }
                    return;
                case VGoPrank:
                    // The lever prank is done at a run and at ChaseSpeed; the others at a walk of
                    // 4.5.
                    bool lever = prank == PLever;
                    SetLoco(lever ? ChipAnimator.Loco.Run : ChipAnimator.Loco.Normal);
                    GoTo(prankSpot, lever ? ChaseSpeed : 4.5f);
                    // On arrival, or after 14 s, the prank is started if still possible; otherwise
                    // a new one is chosen and he walks to it, or waves if none is left.
                    if (Arrived(prankSpot, 0.6f) || VisitAge > 14f)
                    {
                        StopMoving();
                        SetLoco(ChipAnimator.Loco.Normal);
                        if (PrankStillPossible(prank)) { StartPrank(); return; }
                        ChoosePrank();
                        if (prank < 0) BeginWave();
                        else SetVisitStep(VGoPrank);
                    }
                    return;
                case VDoPrank:
                    agent.speed = 0f;
                    Face(prankLook, 420f);
                    DoPrank();
                    return;
                case VWave:
                    agent.speed = 0f;
                    // Waves at the nearest player within 25 m, retargeting the synced look each
                    // time that player changes, then leaves after 2.8 s.
                    PlayerControllerB nearest = NearestPlayer(25f);
                    if (nearest != null)
                    {
                        Face(nearest.transform.position, 240f);
                        if (targetId != (int)nearest.playerClientId) { SetTarget(nearest); SendState(); }
                    }
                    if (VisitAge > 2.8f) { NetStopOverlay(); LeaveShip(); }
                    return;
                case VLeave:
                    // Shut inside the ship with the doors closed for over 0.8 s: he vanishes into
                    // the facility instead of walking out.
                    if (Ship.InShip(transform.position) && round.hangarDoorsClosed && VisitAge > 0.8f) { VanishIntoFacility(); return; }
                    Vector3 entrance = RoundManager.FindMainEntrancePosition(true, true);
                    if (entrance != Vector3.zero) GoTo(entrance, Plugin.ShipWalkSpeed.Value);
                    SetLoco(ChipAnimator.Loco.Normal);
                    // He walks to the outside main entrance. Once there, or when no entrance is
                    // found, or after 90 s, he teleports inside with door sounds and wanders.
                    if (entrance == Vector3.zero || Vector3.Distance(transform.position, entrance) < 2.2f || VisitAge > 90f)
                    {
                        Vector3 inside = RoundManager.FindMainEntrancePosition(true, false);
                        if (inside == Vector3.zero)
                        {
                            // Fallback when no inside entrance is found: a random node tagged
                            // AINode.
                            GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
                            if (nodes != null && nodes.Length > 0) inside = nodes[Random.Range(0, nodes.Length)].transform.position;
                        }
                        inside = RoundManager.Instance.GetNavMeshPosition(inside, RoundManager.Instance.navHit, 5f);
                        TeleportTo(inside, false, true);
                        EnterWander(false);
                    }
                    return;
            }
        }

        PlayerControllerB NearestPlayer(float range)
        {
            // range is the starting best distance, so a player beyond it is never returned.
            PlayerControllerB best = null;
            float bestDist = range;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (Valid(p))
                {
                    float d = Vector3.Distance(p.transform.position, transform.position);
                    if (d < bestDist) { bestDist = d; best = p; }
                }
            return best;
        }

        void LeaveShip()
        {
            // Clears the target and sends the state at once, so clients stop looking at the
            // waved-at player.
            StopMoving();
            SetTarget(null);
            SendState();
            SetVisitStep(VLeave);
        }

        void ChoosePrank()
        {
            // Weighted random pick among the pranks that are possible now and have a weight above
            // 0.
            List<int> opts = new List<int>(), weights = new List<int>();
            void Add(int p, int weight, bool can) { if (can && weight > 0) { opts.Add(p); weights.Add(weight); } }
            Add(PBuy, Plugin.WeightBuy.Value, Ship.CanBuy());
            Add(PLights, Plugin.WeightLights.Value, StartOfRound.Instance.shipRoomLights != null);
            Add(PTeleport, Plugin.WeightTeleport.Value, Ship.CanTeleport());
            Add(PDoors, Plugin.WeightFacilityDoors.Value, Ship.BigDoors().Count > 0);
            Add(PLever, Plugin.WeightLever.Value, Ship.CanPullLever());
            Add(PCable, Plugin.WeightFreeCable.Value, Ship.Monitors() != null);
            Add(PTv, Plugin.WeightTV.Value, Ship.TV() != null);
            Add(PTranslator, Plugin.WeightTranslator.Value, Ship.HasTranslator());
            Add(PLockout, Plugin.WeightLockout.Value, Ship.CanLockOut());
            Add(PGift, Plugin.WeightGift.Value, ChipAssets.CableBoxPrefab != null);
            if (opts.Count == 0) { prank = -1; return; }

            int total = 0; foreach (int x in weights) total += x;
            // Example: weights Buy 3, Lights 1, Lever 2 give a total of 6. A pick of 4 passes Buy
            // (4 → 1) and Lights (1 → 0), then 0 < 2 selects Lever.
            int pick = Random.Range(0, total);
            // The last option is preset in case the loop ends without a match.
            prank = opts[opts.Count - 1];
            for (int i = 0; i < opts.Count; i++) { if (pick < weights[i]) { prank = opts[i]; break; } pick -= weights[i]; }
            ResolvePrankSpot();
            if (Plugin.LogStates.Value) Plugin.Log.LogInfo("Chip prank: " + prank + " stand " + prankSpot + " look " + prankLook);
        }

        bool PrankStillPossible(int p)
        {
            // Rechecks the condition used when the prank was chosen, since the ship may have
            // changed while he walked.
            switch (p)
            {
                case PBuy: return Ship.CanBuy();
                case PLights: return StartOfRound.Instance.shipRoomLights != null;
                case PTeleport: return Ship.CanTeleport();
                case PDoors: return Ship.BigDoors().Count > 0;
                case PLever: return Ship.CanPullLever();
                default: return ExtraPrankPossible(p);
            }
        }

        void BeginRush()
        {
            // The prank is chosen and the entry point fixed once, at the start of the rush.
            ChoosePrank();
            rushPoint = Ship.InsidePoint();
            SetVisitStep(VRush);
        }

        /// <summary>A navmesh point to stand at while using an object, on the ship unless told otherwise.</summary>
        Vector3 StandSpot(Vector3 obj, Transform node, bool shipOnly = true)
        {
            // Prefers the object's interaction node when its navmesh point lies within 0.8 m of it
            // horizontally.
            NavMeshHit hit;
            if (node != null && NavMesh.SamplePosition(node.position, out hit, 1.5f, agent.areaMask))
            {
                Vector3 off = hit.position - node.position; off.y = 0f;
                if (off.magnitude < 0.8f) return hit.position;
            }
            Vector3 best = Vector3.zero;
            float bestScore = float.MaxValue;
            // Otherwise it probes 16 directions on rings of 0.55–2.1 m, at 0.8 m below the object.
            foreach (float r in new float[] { 0.55f, 0.8f, 1.05f, 1.35f, 1.7f, 2.1f })
            {
                for (int i = 0; i < 16; i++)
                {
                    float ang = i * Mathf.PI / 8f;
                    Vector3 probe = obj + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                    probe.y = obj.y - 0.8f;
                    if (!NavMesh.SamplePosition(probe, out hit, 2.2f, agent.areaMask)) continue;
                    Vector3 s = hit.position;
                    Vector3 flat = s - obj; flat.y = 0f;
                    float d = flat.magnitude;
                    // Spots are rejected when more than 2.4 m away horizontally, more than 2.6 m
                    // below or 0.8 m above the object, off the ship (when shipOnly), or with the
                    // line from 1.5 m above the spot blocked more than 0.6 m short of the object.
                    if (d > 2.4f || obj.y - s.y > 2.6f || s.y - obj.y > 0.8f) continue;
                    if (shipOnly && !Ship.InShip(s + Vector3.up * 0.6f)) continue;
                    if (Physics.Linecast(s + Vector3.up * 1.5f, obj, out RaycastHit block, Mask, QueryTriggerInteraction.Ignore)
                        && Vector3.Distance(block.point, obj) > 0.6f) continue;
                    // Lower is better: distance plus 0.3 × how far the object is from 1.1 m above
                    // the spot. Example: 1 m away with the object 1.6 m up scores 1 + 0.15 = 1.15.
                    float score = d + Mathf.Abs(s.y + 1.1f - obj.y) * 0.3f;
                    if (score < bestScore) { bestScore = score; best = s; }
                }
                // Stops at the first ring whose best score is under that ring's radius + 0.3; if
                // nothing is found, the nearest navmesh point to the object is used.
                if (bestScore < r + 0.3f) break;
            }
            return bestScore < float.MaxValue ? best : RoundManager.Instance.GetNavMeshPosition(obj, RoundManager.Instance.navHit, 2.5f);
        }

        int PrankLine(int p)
        {
            // Maps the extra pranks to their own voice category.
            int line;
            switch (p)
            {
                case PLockout: line = ChipSounds.Lockout; break;
                case PCable: line = ChipSounds.Cable; break;
                case PGift: line = ChipSounds.Gift; break;
                case PTv: line = ChipSounds.Tv; break;
                case PLever: line = ChipSounds.Lever; break;
                default: line = -1; break;
            }
            // Only a real clip is used; otherwise the prank line.
            return line >= 0 && ChipSounds.IsReal(line) ? line : ChipSounds.Prank;
        }

        void StartPrank()
        {
            // Resets the counters and timer for the prank, enters the doing step and says its line
            // over anything.
            prankTicks = 0;
            prankDone = false;
            nextPrankTick = Time.time;
            SetVisitStep(VDoPrank);
            SayNow(PrankLine(prank));
            switch (prank)
            {
                case PBuy:
                case PDoors:
                    NetAction("type", false);
                    break;
                case PTeleport:
                    // The teleport prank also aims the radar at a chosen player.
                    teleportVictim = Ship.TeleportVictim();
                    if (teleportVictim != null) Ship.AimRadarAt(teleportVictim);
                    break;
                case PLever:
                    NetAction("lever", true);
                    break;
                case PLights:
                    break;
                default:
                    StartExtraPrank();
                    break;
            }
        }

        void DoPrank()
        {
            // Each prank's timeline counts from the start of the doing step.
            float age = VisitAge;
            switch (prank)
            {
                case PBuy:
                    // Buys at 3 s and waves at 3.8 s.
                    if (!prankDone && age > 3f) { prankDone = true; Ship.BuyRandomItem(); }
                    if (age > 3.8f) { NetStopAction(); BeginWave(); }
                    return;
                case PDoors:
                    // Toggles the facility doors at 2.6 s and waves at 3.4 s.
                    if (!prankDone && age > 2.6f) { prankDone = true; Ship.ToggleFacilityDoors(); }
                    if (age > 3.4f) { NetStopAction(); BeginWave(); }
                    return;
                case PLights:
                    // Flips the lights every 0.3–0.65 s for 5.5 s, with a press overlay on every
                    // third flip. At the end the lights are left on with a 70 % chance, and he
                    // waves at 6 s.
                    if (Time.time >= nextPrankTick && age < 5.5f)
                    {
                        nextPrankTick = Time.time + Random.Range(0.3f, 0.65f);
                        if (prankTicks % 3 == 0) NetOverlay("press", false);
                        prankTicks++;
                        Ship.SetLights(!Ship.LightsOn());
                    }
                    if (age >= 5.5f && !prankDone) { prankDone = true; Ship.SetLights(Random.value < 0.7f); }
                    if (age > 6f) BeginWave();
                    return;
                case PTeleport:
                    // Presses at 0.9 s and fires the teleporter at 1.35 s, only if the victim is
                    // still valid and a teleporter exists.
                    if (prankTicks == 0 && age > 0.9f) { prankTicks = 1; NetOverlay("press", false); }
                    if (!prankDone && age > 1.35f)
                    {
                        prankDone = true;
                        if (teleportVictim != null && Valid(teleportVictim) && Ship.Teleporter() != null) Ship.PressTeleporter();
                    }
                    if (age > 3f) BeginWave();
                    return;
                case PLever:
                    if (prankTicks == 0 && age > 0.6f) prankTicks = 1;
                    PlayerControllerB nearest = NearestPlayer(30f);
                    // Watches the nearest player within 30 m for the first 2.2 s, pulls the lever
                    // at 2.45 s if still possible, and waves at 3.3 s.
                    if (age < 2.2f && nearest != null && targetId != (int)nearest.playerClientId) { SetTarget(nearest); SendState(); }
                    if (!prankDone && age > 2.45f)
                    {
                        prankDone = true;
                        if (Ship.CanPullLever()) Ship.PullLever();
                    }
                    if (age > 3.3f) { NetStopAction(); BeginWave(); }
                    return;
                default:
                    DoExtraPrank();
                    return;
            }
        }

        void BeginWave()
        {
            // The wave overlay loops until the wave step ends.
            SetVisitStep(VWave);
            NetOverlay("wave", true);
            if (prank == PLever && ChipSounds.IsReal(ChipSounds.Lever)) return;   // the lever line already said goodbye
            voiceBusyUntil = 0f;
            Say(ChipSounds.Wave);
        }

        /// <summary>
        /// Sets prankSpot and prankLook for the chosen prank. The translator prank reuses the
        /// object returned for PBuy.
        /// </summary>
        void ResolvePrankSpot()
        {
            InteractTrigger trigger = null;
            switch (prank)
            {
                case PCable:
                    prankLook = Ship.MonitorSpot(out trigger);
                    prankSpot = StandSpot(prankLook, trigger != null ? trigger.playerPositionNode : null);
                    return;
                case PTv:
                    tvTarget = Ship.TV();
                    if (tvTarget == null) prankLook = Ship.ShipCenter();
                    else prankLook = tvTarget.tvMesh != null ? tvTarget.tvMesh.bounds.center : tvTarget.transform.position;
                    prankSpot = TvSpot(prankLook);
                    return;
                case PTranslator:
                    Ship.PrankObject(PBuy, out prankLook, out trigger);
                    prankSpot = StandSpot(prankLook, trigger != null ? trigger.playerPositionNode : null);
                    return;
                case PLockout:
                    prankLook = Ship.DoorButton();
                    HangarShipDoor shipDoor = Ship.Door();
                    prankSpot = StandSpot(prankLook, shipDoor != null && shipDoor.triggerScript != null ? shipDoor.triggerScript.playerPositionNode : null);
                    return;
                case PGift:
                    prankSpot = Ship.InsidePoint();
                    prankLook = Ship.ShipCenter();
                    // Keeps the look point apart from the spot, so facing has a direction.
                    if ((prankLook - prankSpot).sqrMagnitude < 0.5f) prankLook = prankSpot + Vector3.forward;
                    return;
                default:
                    if (!Ship.PrankObject(prank, out prankLook, out trigger)) prankLook = Ship.ShipCenter();
                    prankSpot = StandSpot(prankLook, trigger != null ? trigger.playerPositionNode : null);
                    return;
            }
        }

        /// <summary>A spot about two metres in front of the TV, inside the ship, with a clear view of it.</summary>
        Vector3 TvSpot(Vector3 tv)
        {
            // Probes 16 directions on four rings, 1.7–2.75 m from the TV, keeping spots on the
            // ship with a clear line from 0.9 m up to the TV.
            Vector3 center = Ship.ShipCenter();
            Vector3 best = Vector3.zero;
            float bestScore = float.MaxValue;
            NavMeshHit hit;
            for (int ring = 0; ring < 4; ring++)
            {
                float r = 1.7f + ring * 0.35f;
                for (int i = 0; i < 16; i++)
                {
                    float ang = i * Mathf.PI / 8f;
                    Vector3 probe = tv + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
                    probe.y = tv.y - 0.8f;
                    if (!NavMesh.SamplePosition(probe, out hit, 2.2f, agent.areaMask)) continue;
                    Vector3 s = hit.position;
                    if (!Ship.InShip(s + Vector3.up * 0.6f)) continue;
                    if (Physics.Linecast(s + Vector3.up * 0.9f, tv, out RaycastHit block, Mask, QueryTriggerInteraction.Ignore)
                        && Vector3.Distance(block.point, tv) > 0.7f) continue;
                    Vector3 flat = s - tv; flat.y = 0f;
                    // Score: how far the distance is from 2.1 m, plus 0.15 × the distance to the
                    // ship centre. Example: 2.4 m from the TV and 4 m from the centre scores 0.3 +
                    // 0.6 = 0.9. If nothing qualifies, StandSpot is used.
                    float score = Mathf.Abs(flat.magnitude - 2.1f) + Vector3.Distance(s, center) * 0.15f;
                    if (score < bestScore) { bestScore = score; best = s; }
                }
            }
            return bestScore < float.MaxValue ? best : StandSpot(tv, null);
        }

        bool ExtraPrankPossible(int p)
        {
            // The same availability rules as in ChoosePrank, for the pranks that
            // PrankStillPossible does not list.
            switch (p)
            {
                case PCable: return Ship.Monitors() != null;
                case PTv: return Ship.TV() != null;
                case PTranslator: return Ship.HasTranslator();
                case PLockout: return Ship.CanLockOut();
                case PGift: return ChipAssets.CableBoxPrefab != null;
                default: return false;
            }
        }

        void StartExtraPrank()
        {
            // Opening animations for the extra pranks; the cable prank only delays its first radar
            // flip by 0.3 s.
            switch (prank)
            {
                case PCable: nextPrankTick = Time.time + 0.3f; break;
                case PTv: NetOverlay("press", false); break;
                case PTranslator: NetAction("type", false); msgsSent = 0; break;
                case PGift: NetAction("grab", false); break;
                case PLockout: NetOverlay("press", false); break;
            }
        }

        void DoExtraPrank()
        {
            float age = VisitAge;
            switch (prank)
            {
                case PCable:
                    // Cable prank: six radar flips 0.55 s apart, then, once past 3.6 s, the
                    // monitors go off and every player gets a tip. He waves at 4.4 s.
                    if (prankTicks < 6 && Time.time >= nextPrankTick)
                    {
                        nextPrankTick = Time.time + 0.55f;
                        NetOverlay("press", false);
                        Ship.FlipRadar();
                        prankTicks++;
                    }
                    if (!prankDone && prankTicks >= 6 && age > 3.6f) { prankDone = true; Ship.MonitorsOff(); TipAll(Ship.TipCable); }
                    if (prankDone && age > 4.4f) BeginWave();
                    return;
                case PTv:
                    // Watch time is clamped to 2–120 s. TV on at 0.5 s, sitting at 1.1 s, laughs
                    // every 4–7 s until 1.5 s before the end, standing at 1.1 + watch, and waving
                    // 0.7 s later. Example: watch 10 stands him up at 11.1 s and waves at 11.8 s.
                    float watch = Mathf.Clamp(Plugin.TVWatchTime.Value, 2f, 120f);
                    if (prankTicks == 0 && age > 0.5f) { prankTicks = 1; Ship.TVOn(tvTarget); }
                    if (prankTicks == 1 && age > 1.1f)
                    {
                        prankTicks = 2;
                        SetLoco(ChipAnimator.Loco.Still);
                        NetAction("tv_sit", true);
                        // The first laugh waits until the prank line is over.
                        nextPrankTick = Mathf.Max(Time.time, voiceBusyUntil) + Random.Range(2.5f, 5f);
                    }
                    if (prankTicks == 2 && Time.time >= nextPrankTick && age < 1.1f + watch - 1.5f)
                    {
                        nextPrankTick = Time.time + Random.Range(4f, 7f);
                        Say(ChipSounds.Laugh);
                    }
                    if (prankTicks == 2 && age > 1.1f + watch) { prankTicks = 3; NetStopAction(); }
                    if (prankTicks == 3 && age > 1.1f + watch + 0.7f) { SetLoco(ChipAnimator.Loco.Normal); BeginWave(); }
                    return;
                case PTranslator:
                    // Sends 1–3 messages at 2 s, 11.2 s and 20.4 s, and waves 0.8 s after the
                    // last. Example: count 3 waves at 2.8 + 18.4 = 21.2 s.
                    int count = Mathf.Clamp(Plugin.TranslatorMessageCount.Value, 1, 3);
                    if (msgsSent < count && age > 2f + msgsSent * 9.2f) { Ship.SendTranslator(RandomMessage()); msgsSent++; }
                    if (msgsSent >= count && age > 2.8f + (count - 1) * 9.2f) { NetStopAction(); BeginWave(); }
                    return;
                case PLockout:
                    // The door closes at 0.45 s if lockout is still possible, and every player
                    // gets a tip; he waves at 1.6 s.
                    if (!prankDone && age > 0.45f)
                    {
                        prankDone = true;
                        if (Ship.CanLockOut())
                        {
                            Ship.CloseDoorLocal();
                            // Sent with object id 0, like the other ship-wide commands in this
                            // class (Tip, Walkie).
                            ChipNet.ToAll(0UL, ChipNet.ShipDoor, 0, 0, Vector3.zero, Vector3.zero);
                            TipAll(Ship.TipLockout);
                        }
                    }
                    if (age > 1.6f) BeginWave();
                    return;
                case PGift:
                    // At 0.6 s a cable box spawns 0.55 m in front of him, landing on the floor
                    // found 0.7 m ahead; he waves at 1.5 s.
                    if (!prankDone && age > 0.6f)
                    {
                        prankDone = true;
                        Vector3 fwd = transform.forward; fwd.y = 0f;
                        fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                        Vector3 spawn = transform.position + fwd * 0.55f + Vector3.up * 0.45f;
                        Vector3 floor = FloorBelow(transform.position + fwd * 0.7f);
                        // The bounds are sorted and the upper one is made inclusive by hi + 1.
                        int lo = Mathf.Min(Plugin.GiftValueMin.Value, Plugin.GiftValueMax.Value);
                        int hi = Mathf.Max(Plugin.GiftValueMin.Value, Plugin.GiftValueMax.Value);
                        CableBoxProp.ServerSpawn(spawn, floor, Random.Range(lo, hi + 1), CableBoxProp.OnShip);
                        TipAll(Ship.TipGift);
                    }
                    if (age > 1.5f) { NetStopAction(); BeginWave(); }
                    return;
                default:
                    BeginWave();
                    return;
            }
        }

        static string RandomMessage()
        {
            // Comma-separated config list, with empty entries dropped.
            string[] parts = (Plugin.TranslatorMessages.Value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> msgs = new List<string>();
            foreach (string part in parts)
            {
                string m = part.Trim();
                // Each entry is trimmed and cut to 12 characters. Example: "hello there friend"
                // becomes "hello there ". With no usable entries the fixed default is used.
                if (m.Length > 0) msgs.Add(m.Length > 12 ? m.Substring(0, 12) : m);
            }
            if (msgs.Count == 0) msgs.Add("HEY BUDDY");
            return msgs[Random.Range(0, msgs.Count)];
        }

        void VanishIntoFacility()
        {
            // Same destination as leaving by the entrance, but moved without door sounds.
            Vector3 inside = RoundManager.FindMainEntrancePosition(true, false);
            if (inside == Vector3.zero)
            {
                GameObject[] nodes = GameObject.FindGameObjectsWithTag("AINode");
                if (nodes != null && nodes.Length > 0) inside = nodes[Random.Range(0, nodes.Length)].transform.position;
            }
            inside = RoundManager.Instance.GetNavMeshPosition(inside, RoundManager.Instance.navHit, 5f);
            TeleportTo(inside, false, false);
            EnterWander(false);
        }

        // ---------- hits, death and the drill ----------

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            // Base handling runs first. Each client then plays a hurt sound unless the hit is
            // lethal or an earlier grunt is still within 85 % of its length.
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            // Whether the hit is lethal is worked out before the health is reduced.
            bool lethal = enemyType.canDie && enemyHP - force <= 0;
            if (!lethal && Time.time >= hurtQuietUntil)
            {
                int v = Random.Range(0, 64);
                AudioClip c = ChipSounds.Get(ChipSounds.Hurt, v);
                hurtQuietUntil = Time.time + (c != null ? c.length * 0.85f : 0.3f);
                PlaySfxLocal(ChipSounds.Hurt, v, 0);
            }
            enemyHP -= force;
            // Only the owner kills him or reacts to a hit.
            if (!IsOwner) return;
            if (enemyHP <= 0 && enemyType.canDie) { KillEnemyOnOwnerClient(false); return; }
            // Hits from friends or with no known player cause no reaction.
            if (playerWhoHit == null || IsFriend(playerWhoHit)) return;
            // Only the calm states react, by treating the hitter as someone who angered him;
            // chasing, visiting or breaking doors carries on.
            if (chipState == Roam || chipState == Cling || chipState == Wander || chipState == Linger)
            {
                NetStopAction();
                EnterChaseOrWander(playerWhoHit);
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            // The server drops any carried item; errors there must not stop the death.
            if (IsServer)
            {
                try { DropHeld(); } catch (Exception) { }
            }
            if (voice != null) voice.Stop();
            base.KillEnemy(destroy);
            // Every client sets the final state directly, stops the drill and sound, and shows the
            // death pose.
            chipState = Dead;
            drillOut = false;
            if (anim != null)
            {
                anim.StopOverlay();
                anim.PlayAction("die", true);
                anim.LookTarget = null;
                anim.Locomotion = ChipAnimator.Loco.Still;
            }
            if (drillSrc != null) drillSrc.Stop();
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // The drill hurts only during a chase with the drill out.
            if (!drillOut || isEnemyDead || chipState != Chase) return;
            PlayerControllerB p = MeetsStandardPlayerCollisionConditions(other, false, false);
            if (p == null || IsFriend(p)) return;
            Vector3 to = p.transform.position - transform.position; to.y = 0f;
            // The player must be within 2.8 m and 80° of his forward direction.
            if (to.magnitude > 2.8f || Vector3.Angle(transform.forward, to) > 80f) return;
            // One hit per DrillTickTime, never faster than every 0.05 s.
            if (Time.time - lastDrillTick < Mathf.Max(0.05f, Plugin.DrillTickTime.Value)) return;
            lastDrillTick = Time.time;
            Vector3 push = (to.sqrMagnitude > 0.01f ? to.normalized : transform.forward) * Plugin.DrillKnockback.Value;
            // Knockback along the flat line from him to the player plus 1.2 upward; the damage
            // force is 0.6 × the push.
            p.externalForceAutoFade += push + Vector3.up * 1.2f;
            PlaySfxLocal(ChipSounds.DrillHit, Random.Range(0, 64), 1);
            p.DamagePlayer(Plugin.DrillDamage.Value, true, true, CauseOfDeath.Stabbing, 0, false, push * 0.6f);
            // The client that detected the hit reports it. On the server it is handled directly
            // with sender 0; otherwise it is sent to the server.
            if (IsServer) ServerOnDrillHitReported(0UL, (int)p.playerClientId);
            else ChipNet.ToServer(NetworkObjectId, ChipNet.DrillHit, (int)p.playerClientId, 0);
        }

        internal void ServerOnDrillHitReported(ulong sender, int playerId)
        {
            // The server plays the attack yell (if ready) and relays the hit sound.
            AttackYellOnHit();
            int v = Random.Range(0, 64);
            // A nonzero sender means the server did not run the collision itself, so it plays the
            // sound locally too.
            if (sender != 0UL) PlaySfxLocal(ChipSounds.DrillHit, v, 1);
            // Everyone but the player who was hit (they already heard it).
            ChipNet.ToAll(NetworkObjectId, ChipNet.Sfx, ChipSounds.DrillHit, v, new Vector3(1f, playerId + 1, 0f), Vector3.zero);
        }

        /// <summary>
        /// Yells only once the previous yell and any snap line have finished.
        /// </summary>
        void AttackYellOnHit()
        {
            if (Time.time < attackYellReady || Time.time < snapLineUntil) return;
            attackYellReady = Time.time + SayNow(ChipSounds.Attack) + 0.5f;
        }

        // ---------- commands from the network ----------

        internal void ApplyCommand(ChipNet.Cmd c)
        {
            // Grab, Drop and Friend are handled before the refs check and the main switch.
            if (ApplyExtraCommand(c)) return;
            // Commands can arrive before Start, so references are set up on demand. Grab, Drop and
            // Friend skip this and are handled by ApplyExtraCommand.
            if (!refsReady) EnsureRefs();
            switch (c.cmd)
            {
                case ChipNet.State:
                    // Clients copy the packed state from SendState. The outside flag and the
                    // behaviour index are only changed on clients, since the server already holds
                    // them.
                    chipState = c.a;
                    targetId = c.b;
                    drillOut = c.p.x > 0.5f;
                    loco = (int)c.p.y;
                    if (!IsServer && (c.p.z > 0.5f) != isOutside) SetEnemyOutside(c.p.z > 0.5f);
                    if (!IsServer && c.a >= 0 && c.a < enemyBehaviourStates.Length && currentBehaviourStateIndex != c.a)
                        SwitchToBehaviourStateOnLocalClient(c.a);
                    return;
                case ChipNet.Action:
                    ChipClip action = ClipAt(c.a);
                    if (action != null && anim != null) anim.PlayAction(action.Name, c.b == 1);
                    return;
                case ChipNet.StopAction:
                    if (anim != null) anim.StopAction();
                    return;
                case ChipNet.Overlay:
                    ChipClip overlay = ClipAt(c.a);
                    if (overlay != null && anim != null) anim.PlayOverlay(overlay.Name, c.b == 1);
                    return;
                case ChipNet.StopOverlay:
                    if (anim != null) anim.StopOverlay();
                    return;
                case ChipNet.Sfx:
                    PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                    // p.y holds a player id + 1 to exclude; that player has already heard the
                    // sound.
                    if (c.p.y > 0.5f && local != null && (int)local.playerClientId == (int)c.p.y - 1) return;
                    PlaySfxLocal(c.a, c.b, (int)c.p.x);
                    return;
                case ChipNet.Drill:
                    drillOut = c.a == 1;
                    return;
                case ChipNet.Teleport:
                    // The server moved itself in TeleportTo, so only clients apply the teleport.
                    if (!IsServer) ApplyTeleport(c.p, c.a == 1, c.b == 1);
                    return;
                case ChipNet.Loco:
                    loco = c.a;
                    return;
            }
        }

        bool ApplyExtraCommand(ChipNet.Cmd c)
        {
            switch (c.cmd)
            {
                // Item ids arrive split into two ints; see ItemById.
                case ChipNet.Grab: ApplyGrab(ItemById(c.a, c.b)); return true;
                case ChipNet.Drop: ApplyDrop(ItemById(c.a, c.b), c.p, c.q.x > 0.5f, c.q.z > 0.5f, c.q.y > 0.5f); return true;
                // Clients mirror the server's friend list.
                case ChipNet.Friend: friends.Add(c.a); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Source 0 is the voice, 1 the SFX source, 2 the bang source, 3 the steps source, and 4
        /// the voice with whatever is playing cut off. Missing sources fall back to creatureSFX.
        /// </summary>
        void PlaySfxLocal(int cat, int index, int source)
        {
            AudioClip clip = ChipSounds.Get(cat, index);
            if (clip == null) return;
            AudioSource src = source == 1 ? sfx : source == 2 ? bangSrc : source == 3 ? stepSrc : voice;
            if (src == null) src = creatureSFX;
            if (src == null) return;
            if (source == 4) src.Stop();
            // Voice sources use VoiceVolume; all others use SfxVolume.
            float vol = source == 0 || source == 4 ? Plugin.VoiceVolume.Value : Plugin.SfxVolume.Value;
            src.PlayOneShot(clip, vol);
            WalkieTalkie.TransmitOneShotAudio(src, clip, vol);
            // Bangs also make a game noise (range 18, loudness 0.8) on the server, which other
            // enemies can hear.
            if (source == 2 && IsServer)
                RoundManager.Instance.PlayAudibleNoise(src.transform.position, 18f, 0.8f, 0, isInsidePlayerShip, 0);
        }

        /// <summary>
        /// Friendship is keyed by playerClientId.
        /// </summary>
        internal bool IsFriend(PlayerControllerB p) => p != null && friends.Contains((int)p.playerClientId);

        void TipAll(int kind, int arg = 0, float extra = 0f)
        {
            // Shows the tip on this machine and broadcasts it with object id 0.
            Ship.ShowTipLocal(kind, arg, extra);
            ChipNet.ToAll(0UL, ChipNet.Tip, kind, arg, new Vector3(extra, 0f, 0f), Vector3.zero);
        }

        // ---------- carrying ----------

        Transform HoldPoint()
        {
            // Created once, under the right hand bone with a small offset. If no hand is found,
            // items are held at his root.
            if (holdPoint != null) return holdPoint;
            Transform hand = FindDeep(transform, "Hand.R");
            if (hand == null) return holdPoint = transform;
            GameObject go = new GameObject("HoldPoint");
            go.transform.SetParent(hand, false);
            go.transform.localPosition = new Vector3(0f, -0.09f, 0.02f);
            go.transform.localRotation = Quaternion.identity;
            holdPoint = go.transform;
            return holdPoint;
        }

        /// <summary>
        /// Depth-first search of all descendants by exact name.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindDeep(t.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the 64-bit NetworkObjectId from two ints with ChipNet.JoinId; returns null when
        /// it is not spawned or has no GrabbableObject.
        /// </summary>
        static GrabbableObject ItemById(int lo, int hi)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null) return null;
            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(ChipNet.JoinId(lo, hi), out NetworkObject no) || no == null) return null;
            return no.GetComponent<GrabbableObject>();
        }

        void GrabItem(GrabbableObject g)
        {
            // Items already held by a player or an enemy are ignored; an item he already carries
            // is dropped first.
            if (g == null || g.isHeld || g.isHeldByEnemy) return;
            if (heldItem != null) DropHeld();
            heldItem = g;
            ApplyGrab(g);
            // The id is split with ChipNet.SplitId, the counterpart of ItemById.
            ChipNet.SplitId(g.NetworkObjectId, out int lo, out int hi);
            ChipNet.ToAll(NetworkObjectId, ChipNet.Grab, lo, hi, Vector3.zero, Vector3.zero);
        }

        void ApplyGrab(GrabbableObject g)
        {
            // Attaches the item to his hand and turns off its physics; every client runs this. A
            // failure is only logged.
            if (g == null) return;
            try
            {
                g.parentObject = HoldPoint();
                g.hasHitGround = false;
                EnemyAI.SetItemInElevatorNonPlayer(false, false, g);
                g.GrabItemFromEnemy(this);
                g.isHeldByEnemy = true;
                g.EnablePhysics(false);
                localHeld = g;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Grab failed: " + e.Message); }
        }

        void DropHeld()
        {
            // heldItem is cleared before the drop, so CheckHeld cannot handle the same item twice.
            if (heldItem == null) return;
            GrabbableObject g = heldItem;
            heldItem = null;
            Vector3 from = transform.position + transform.forward * 0.6f + Vector3.up * 0.6f;
            // Lands on the floor below a point 0.6 m ahead of him and 0.6 m up.
            Vector3 floor = g.GetItemFloorPosition(from);
            // The item counts as in the ship only when he is outside and the floor point is inside
            // the ship.
            bool inShip = isOutside && Ship.InShip(floor);
            bool inFactory = !isOutside;
            ApplyDrop(g, floor, inShip, inFactory, false);
            ChipNet.SplitId(g.NetworkObjectId, out int lo, out int hi);
            ChipNet.ToAll(NetworkObjectId, ChipNet.Drop, lo, hi, floor, new Vector3(inShip ? 1f : 0f, 0f, inFactory ? 1f : 0f));
        }

        void ApplyDrop(GrabbableObject g, Vector3 floor, bool inShip, bool inFactory, bool releaseOnly)
        {
            // localHeld is cleared first, so this client stops treating him as holding it.
            if (g == null) return;
            if (localHeld == g) localHeld = null;
            try
            {
                g.isHeldByEnemy = false;
                // Release-only drops just clear the enemy-held flag and leave the item where it
                // is.
                if (releaseOnly) return;
                if (g.parentObject == holdPoint) g.parentObject = null;
                StartOfRound round = StartOfRound.Instance;
                // Parented to the ship's elevator when dropped in the ship, otherwise to the props
                // container.
                Transform parent = inShip && round.elevatorTransform != null ? round.elevatorTransform : round.propsContainer;
                g.transform.SetParent(parent, true);
                EnemyAI.SetItemInElevatorNonPlayer(inShip, inShip, g);
                g.EnablePhysics(true);
                g.EnableItemMeshes(true);
                g.isInFactory = inFactory;
                g.fallTime = 0f;
                // Fall start and target are converted to the new parent's local space.
                g.startFallingPosition = parent != null ? parent.InverseTransformPoint(g.transform.position) : g.transform.position;
                g.targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
                g.floorYRot = -1;
                g.DiscardItemFromEnemy();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Drop failed: " + e.Message); }
        }

        void CheckHeld()
        {
            if (heldItem == null) return;
            // Still carried while no player holds it and it is active.
            if (!heldItem.isHeld && heldItem.gameObject.activeInHierarchy) return;
            // Taken off him or gone: let go without dropping it anywhere.
            GrabbableObject g = heldItem;
            heldItem = null;
            // Let go with the release-only flag, sent as q.y = 1.
            ApplyDrop(g, Vector3.zero, false, false, true);
            ChipNet.SplitId(g.NetworkObjectId, out int lo, out int hi);
            ChipNet.ToAll(NetworkObjectId, ChipNet.Drop, lo, hi, Vector3.zero, new Vector3(0f, 1f, 0f));
            NetStopOverlay();
        }

        // ---------- friendship ----------

        bool ClingBusy => befriending;

        void ResetClingExtras()
        {
            // Ends befriending and forgets the remembered held object, so a later gift check
            // starts fresh.
            befriending = false;
            lastTargetHeld = null;
        }

        bool ClingExtras(float dt, float dist)
        {
            // While befriending he stands still facing the friend, and the cling logic is skipped.
            if (befriending)
            {
                agent.speed = 0f;
                if (Valid(target)) Face(target.transform.position, 300f);
                // After 3.2 s the wave gives way to the carry pose, or to no overlay.
                if (befriendWaveUntil > 0f && Time.time > befriendWaveUntil)
                {
                    befriendWaveUntil = 0f;
                    if (heldItem != null) NetOverlay("carry", true); else NetStopOverlay();
                }
                // When befriending ends he lets the friend go and roams again.
                if (Time.time > befriendUntil)
                {
                    befriending = false;
                    NetStopOverlay();
                    SetTarget(null);
                    EnterRoam();
                }
                return true;
            }
            // No friendship is gained during the greeting or without a valid target.
            if (Greeting || !Valid(target)) return false;
            // Within 14 m, friendship grows by one unit per second of clinging.
            if (Plugin.Friendship.Value && dist < 14f) AddFriendship(target, dt);
            return befriending;
        }

        void AddFriendship(PlayerControllerB p, float amount)
        {
            // Ignored when friendship is off, for null players and for existing friends.
            if (!Plugin.Friendship.Value || p == null || IsFriend(p)) return;
            int id = (int)p.playerClientId;
            // Needs at least 5. Example: FriendshipTime 60 gives the halfway tip at 30 and
            // friendship at 60; a scrap gift worth 40 with GiftBonus 10 adds 10 + 10 = 20.
            float need = Mathf.Max(5f, Plugin.FriendshipTime.Value);
            friendship.TryGetValue(id, out float have);
            have += amount;
            friendship[id] = have;
            if (have >= need * 0.5f && halfwayTipped.Add(id)) TipAll(Ship.TipFriendHalf, id);
            if (have >= need) Befriend(p);
        }

        void Befriend(PlayerControllerB p)
        {
            // Records the friend on the server and on all clients, stops, waves and says the
            // friend line.
            int id = (int)p.playerClientId;
            friends.Add(id);
            ChipNet.ToAll(NetworkObjectId, ChipNet.Friend, id, 0, Vector3.zero, Vector3.zero);
            lastFriendGreet[id] = Time.time;
            befriending = true;
            StopMoving();
            NetStopAction();
            NetOverlay("wave", true);
            float len = SayNow(ChipSounds.Friend);
            // Befriending lasts the line plus 0.5 s, clamped to 3–20 s.
            befriendUntil = Time.time + Mathf.Clamp(len + 0.5f, 3f, 20f);
            befriendWaveUntil = Time.time + 3.2f;

            // A cable box for the new friend, set down between them.
            Vector3 dir = p.transform.position - transform.position; dir.y = 0f;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
            Vector3 spawn = transform.position + dir * 0.8f + Vector3.up * 1.1f;
            // The box lands under a point up to 1.2 m toward the friend (0.6 of the distance when
            // they are closer).
            Vector3 floor = FloorBelow(transform.position + dir * Mathf.Min(1.2f, Vector3.Distance(transform.position, p.transform.position) * 0.6f));
            int lo = Mathf.Min(Plugin.FriendGiftValueMin.Value, Plugin.FriendGiftValueMax.Value);
            int hi = Mathf.Max(Plugin.FriendGiftValueMin.Value, Plugin.FriendGiftValueMax.Value);
            // The value range is inclusive. Inside the facility the box is marked InFactory;
            // outside it gets flag 0.
            CableBoxProp.ServerSpawn(spawn, floor, Random.Range(lo, hi + 1), isOutside ? 0 : CableBoxProp.InFactory);
            TipAll(Ship.TipFriend, id);
            if (Plugin.LogStates.Value) Plugin.Log.LogInfo("Chip befriended " + p.playerUsername);
        }

        Vector3 FloorBelow(Vector3 p)
        {
            // Casts 6 m down from 1 m above the point against a fixed layer mask, and lifts the
            // hit by 1 cm. On a miss the point is returned unchanged.
            if (Physics.Raycast(p + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 6f, 268437761, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.01f;
            return p;
        }

        /// <summary>Scrap the target just dropped next to him counts as a gift.</summary>
        void WatchForGifts()
        {
            // Runs once per AI interval during a cling, outside the greeting.
            if (!Plugin.Friendship.Value || !Valid(target) || Greeting) return;
            GrabbableObject now = target.currentlyHeldObjectServer;
            GrabbableObject before = lastTargetHeld;
            lastTargetHeld = now;
            // A gift is an item the target held at the previous interval that is now held by
            // nobody and is scrap.
            if (before == null || before == now || before.isHeld || before.isHeldByEnemy || before.itemProperties == null || !before.itemProperties.isScrap) return;
            // Both the giver and the item must be close: within 4.5 m and 5 m of him.
            if (Vector3.Distance(target.transform.position, transform.position) > 4.5f) return;
            if (Vector3.Distance(before.transform.position, transform.position) > 5f) return;
            AcceptGift(before);
        }

        void AcceptGift(GrabbableObject g)
        {
            // He takes the item, shows the carry pose, and gains the gift bonus plus a quarter of
            // its scrap value as friendship.
            GrabItem(g);
            NetOverlay("carry", true);
            SayNow(ChipSounds.Gift);
            AddFriendship(target, Mathf.Max(0f, Plugin.GiftBonus.Value) + g.scrapValue * 0.25f);
        }

        bool TryGreetFriend()
        {
            // Skipped without friends, while on an errand, or while a wave is still running.
            if (friends.Count == 0 || OnErrand || Time.time < friendWaveUntil) return false;
            float cooldown = Mathf.Max(10f, Plugin.FriendGreetCooldown.Value);
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                // A friend must be on his side of the facility, within 18 m of his eye, with a
                // clear line to the camera or chest.
                if (!Valid(p) || !IsFriend(p) || p.isInsideFactory == isOutside) continue;
                if (Vector3.Distance(Cam(p), eye.position) > 18f) continue;
                if (!Clear(eye.position, Cam(p)) && !Clear(eye.position, p.transform.position + Vector3.up)) continue;
                int id = (int)p.playerClientId;
                // The cooldown per friend is at least 10 s.
                if (lastFriendGreet.TryGetValue(id, out float last) && Time.time - last < cooldown) continue;
                lastFriendGreet[id] = Time.time;
                waveFriend = p;
                StopSearching();
                StopMoving();
                SetTarget(p);
                SendState();
                NetOverlay("wave", true);
                SayNow(ChipSounds.Friend);
                // The wave lasts 4 s; FriendWave holds him in place until then.
                friendWaveUntil = Time.time + 4f;
                return true;
            }
            return false;
        }

        bool FriendWave()
        {
            // Returns true while a wave is running, which pauses the roam and wander logic.
            if (waveFriend == null) return false;
            if (Time.time < friendWaveUntil && Valid(waveFriend))
            {
                agent.speed = 0f;
                Face(waveFriend.transform.position, 300f);
                return true;
            }
            // When the wave ends he restores the overlay, drops the look target and resumes
            // searching.
            waveFriend = null;
            if (heldItem != null) NetOverlay("carry", true); else NetStopOverlay();
            SetTarget(null);
            SendState();
            StartSearching();
            return false;
        }

        // ---------- errands while wandering ----------

        bool WanderExtras(float dt)
        {
            // Carrying something starts a stash errand; running errands take over the frame.
            if (heldItem != null && errand != ErrStash) BeginStash();
            if (errand == ErrStash) { UpdateStash(); return true; }
            if (errand == ErrPower) { UpdatePower(); return true; }

            // Power cuts roll only inside, every PowerCutInterval (at least 5 s). They also need
            // the cooldown, the chance and a breaker that can be cut.
            if (Plugin.PowerCut.Value && !isOutside)
            {
                powerRoll -= dt;
                if (powerRoll <= 0f)
                {
                    powerRoll = Mathf.Max(5f, Plugin.PowerCutInterval.Value);
                    if (Time.time - lastPowerCut > Plugin.PowerCutCooldown.Value && Random.value < Plugin.PowerCutChance.Value && Ship.CanCutPower())
                        BeginPowerCut();
                }
            }

            if (Plugin.WalkieLines.Value)
            {
                walkieTimer -= dt;
                if (walkieTimer <= 0f)
                {
                    // The interval is jittered ±25 %. Example: 40 s gives 30–50 s.
                    walkieTimer = Mathf.Max(5f, Plugin.WalkieInterval.Value) * Random.Range(0.75f, 1.25f);
                    if (Random.value < Plugin.WalkieChance.Value && Ship.AnyWalkieOn())
                    {
                        int v = Random.Range(0, 64);
                        Ship.WalkieLocal(v);
                        // Walkie lines are ship-wide, so they are sent with object id 0.
                        ChipNet.ToAll(0UL, ChipNet.Walkie, v, 0, Vector3.zero, Vector3.zero);
                    }
                }
            }
            // True only if an errand started during this call.
            return errand != ErrNone;
        }

        bool OnErrand => errand != ErrNone;

        void AbortErrand()
        {
            // Ending an errand also stops its action everywhere.
            if (errand == ErrNone) return;
            errand = ErrNone;
            NetStopAction();
        }

        bool Reachable(Vector3 p)
        {
            // A path from his position that reaches the point completely.
            NavMeshPath path = new NavMeshPath();
            return NavMesh.CalculatePath(transform.position, p, agent.areaMask, path) && path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>Carries what he holds somewhere deep in the building, away from the main entrance.</summary>
        void BeginStash()
        {
            // Stash spots are inside nodes more than 30 m from the main entrance (counted as 99 m
            // when none is found) and 12–90 m from him. Up to 10 random reachable tries; otherwise
            // the spot is where he stands.
            StopSearching();
            errand = ErrStash;
            errandStep = 0;
            errandStart = Time.time;
            errandSpot = transform.position;
            Vector3 entrance = RoundManager.FindMainEntrancePosition(true, false);
            GameObject[] nodes = RoundManager.Instance.insideAINodes;
            if (nodes != null && nodes.Length > 0)
            {
                List<Vector3> spots = new List<Vector3>();
                foreach (GameObject node in nodes)
                {
                    if (node == null) continue;
                    float fromEntrance = entrance != Vector3.zero ? Vector3.Distance(node.transform.position, entrance) : 99f;
                    float fromHim = Vector3.Distance(node.transform.position, transform.position);
                    if (fromEntrance > 30f && fromHim > 12f && fromHim < 90f) spots.Add(node.transform.position);
                }
                for (int tries = 0; tries < 10 && spots.Count > 0; tries++)
                {
                    int n = Random.Range(0, spots.Count);
                    Vector3 s = RoundManager.Instance.GetNavMeshPosition(spots[n], RoundManager.Instance.navHit, 3f);
                    spots.RemoveAt(n);
                    if (Reachable(s)) { errandSpot = s; break; }
                }
            }
            NetOverlay("carry", true);
            SetLoco(ChipAnimator.Loco.Creep);
        }

        void UpdateStash()
        {
            // Losing the item on the way ends the errand.
            if (heldItem == null && errandStep == 0) { errand = ErrNone; StartSearching(); return; }
            switch (errandStep)
            {
                case 0:
                    GoTo(errandSpot, Plugin.CreepSpeed.Value * 1.35f);
                    // He puts it down on arrival or after 60 s of walking.
                    if (Arrived(errandSpot, 1.2f) || Time.time - errandStart > 60f)
                    {
                        StopMoving();
                        SetLoco(ChipAnimator.Loco.Still);
                        NetStopOverlay();
                        NetAction("grab", false);
                        errandStep = 1;
                        errandStepStart = Time.time;
                    }
                    return;
                case 1:
                    agent.speed = 0f;
                    // Drops at 0.55 s, then laughs and resumes searching at 1.35 s.
                    if (heldItem != null && Time.time - errandStepStart > 0.55f) DropHeld();
                    if (Time.time - errandStepStart > 1.35f)
                    {
                        errand = ErrNone;
                        NetStopAction();
                        SetLoco(ChipAnimator.Loco.Creep);
                        voiceBusyUntil = 0f;
                        Say(ChipSounds.Laugh);
                        StartSearching();
                    }
                    return;
            }
        }

        void BeginPowerCut()
        {
            // The cooldown is stamped before the reachability check, so an unreachable breaker
            // still waits a full cooldown.
            BreakerBox breaker = Ship.Breaker();
            if (breaker == null) return;
            lastPowerCut = Time.time;
            errandLook = breaker.transform.position;
            // The stand spot may be off the ship.
            errandSpot = StandSpot(errandLook, null, false);
            if (!Reachable(errandSpot)) return;
            StopSearching();
            errand = ErrPower;
            errandStep = 0;
            errandStart = Time.time;
            SetLoco(ChipAnimator.Loco.Creep);
            if (Plugin.LogStates.Value) Plugin.Log.LogInfo("Chip is going to cut the power");
        }

        void UpdatePower()
        {
            switch (errandStep)
            {
                case 0:
                    GoTo(errandSpot, Plugin.CreepSpeed.Value * 1.3f);
                    // Starts flipping on arrival or after 50 s, and says the power line.
                    if (Arrived(errandSpot, 0.8f) || Time.time - errandStart > 50f)
                    {
                        StopMoving();
                        SetLoco(ChipAnimator.Loco.Still);
                        errandStep = 1;
                        errandStepStart = Time.time;
                        flips = 0;
                        // Random.Range with ints excludes the top, so 2 or 3 switches.
                        flipWant = Random.Range(2, 4);
                        nextFlip = Time.time + 0.6f;
                        SayNow(ChipSounds.Power);
                    }
                    return;
                case 1:
                    agent.speed = 0f;
                    Face(errandLook, 300f);
                    // A flip every 0.55 s while flips is under 3.
                    if (Time.time >= nextFlip && flips < 3)
                    {
                        nextFlip = Time.time + 0.55f;
                        NetOverlay("press", false);
                        // Stop once enough switches are down, or when none is left to flip.
                        if (!Ship.FlipBreakerSwitch() || ++flips >= flipWant) flips = 3;
                    }
                    // 0.4 s after the last flip he laughs and moves to the cooldown step.
                    if (flips >= 3 && Time.time >= nextFlip + 0.4f)
                    {
                        errandStep = 2;
                        errandStepStart = Time.time;
                        voiceBusyUntil = 0f;
                        Say(ChipSounds.Laugh);
                    }
                    return;
                case 2:
                    agent.speed = 0f;
                    // After 1.4 s he creeps and searches again.
                    if (Time.time - errandStepStart > 1.4f)
                    {
                        errand = ErrNone;
                        SetLoco(ChipAnimator.Loco.Creep);
                        StartSearching();
                    }
                    return;
            }
        }
    }
}
