/*
 * Builds, at runtime and without asset bundles, the networked templates for the Chip Douglas
 * enemy, a door scrap item and a cable box scrap item, along with the materials, meshes and
 * textures they use. EnsureBuilt drives the build in a fixed order: materials first, because the
 * enemy model, map dot and door read them, then the enemy, then the door, and the cable box last
 * in its own try so a failure there only loses that item. Every template is parented under one
 * hidden, inactive holder that survives scene loads. Each NetworkObject gets a hash derived from a
 * fixed string, so all peers compute the same value. The two Adopt methods run later, once
 * StartOfRound's item list exists, and copy animations, sounds and icons from stock items onto the
 * two Item definitions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace ChipDouglas
{
    /// <summary>
    /// Static store of the built templates and their EnemyType and Item definitions; the public
    /// prefab fields stay null until EnsureBuilt succeeds, and CableBoxPrefab also stays null when
    /// only the cable box build failed.
    /// </summary>
    internal static class ChipAssets
    {
        /// <summary>
        /// Uniform scale applied only to the enemy's Model child, so the skeleton and skinned mesh
        /// grow by 35 percent; the colliders, eye and audio children sit directly on the root and
        /// use unscaled heights.
        /// </summary>
        public const float WorldScale = 1.35f;

        public static GameObject Prefab;
        public static EnemyType Type;

        public static GameObject DoorPrefab;
        public static Item DoorItem;

        public static GameObject CableBoxPrefab;
        public static Item CableBoxItem;

        /// <summary>
        /// Hidden parent of every template; it is deactivated before anything is added, so
        /// components on the templates do not run Awake or OnEnable while they wait to be
        /// instantiated.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Set on the first call to EnsureBuilt and never cleared, so a failed build is not retried
        /// during the session.
        /// </summary>
        private static bool tried;
        /// <summary>
        /// Kept in fields because BuildModel, BuildMapDot and BuildDoor read these materials after
        /// BuildMaterials has filled them.
        /// </summary>
        private static Material bodyMat;
        private static Material headMat;
        private static Material dotMat;
        private static Texture2D atlasTex;
        private static Texture2D headTex;
        /// <summary>
        /// bodyMesh is created in BuildModel and doorMesh in BuildDoor; the renderers only hold
        /// shared references to them.
        /// </summary>
        private static Mesh bodyMesh;
        private static Mesh doorMesh;

        /// <summary>
        /// Returns true once both the enemy and door prefabs exist; the cable box is optional and
        /// does not affect the result. The first call does all the work, and any later call after a
        /// failure returns false at once because tried is already set.
        /// </summary>
        public static bool EnsureBuilt()
        {
            if (Prefab != null && DoorPrefab != null) return true;
            if (tried) return false;
            tried = true;
            try
            {
                // Checked up front because BuildModel dereferences the body mesh data; missing
                // clips abort the build here as well, although this file does not use them.
                if (Plugin.BodyMesh == null || Plugin.Clips == null)
                    throw new Exception("model data missing");

                holder = new GameObject("ChipDouglas_Prefabs") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(holder);
                holder.SetActive(false);

                // Order matters: BuildEnemy and BuildDoor assign bodyMat, headMat and dotMat,
                // which stay null until BuildMaterials has run.
                BuildMaterials();
                BuildEnemy();
                BuildDoor();
                // Inner try: a cable box failure is logged and only clears CableBoxPrefab, so the
                // enemy and door remain usable.
                try { BuildCableBox(); }
                catch (Exception e2) { Plugin.Log.LogError("Cable Box item failed (gifts disabled): " + e2); CableBoxPrefab = null; }

                Plugin.Log.LogInfo("Enemy, door and cable box prefabs built.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Failed to build prefabs: " + ex);
                // Both are cleared so the return value reports failure even when the exception
                // came after one prefab was already assigned, for example a door failure after
                // BuildEnemy had set Prefab.
                Prefab = null;
                DoorPrefab = null;
            }
            return Prefab != null && DoorPrefab != null;
        }

        /// <summary>
        /// Resolves a named layer and falls back to a fixed index when NameToLayer returns -1
        /// because the name is undefined; for example, Layer("Enemies", 19) yields 19 when no layer
        /// has that name.
        /// </summary>
        internal static int Layer(string name, int fallback)
        {
            int l = LayerMask.NameToLayer(name);
            return l < 0 ? fallback : l;
        }

        /// <summary>
        /// Assigning an undefined tag throws in Unity; this turns that into a warning, so the build
        /// continues with the object's default tag.
        /// </summary>
        private static void TrySetTag(GameObject go, string tag)
        {
            try { go.tag = tag; }
            catch (Exception) { Plugin.Log.LogWarning("Tag '" + tag + "' is not defined."); }
        }

        /// <summary>
        /// Gives a NetworkObject a deterministic GlobalObjectIdHash: the MD5 of the UTF-8 id, with
        /// the first four digest bytes read as a uint. The same id yields the same hash on every
        /// peer, which lets prefabs built in code be matched across the network. The field is
        /// written through reflection; if it cannot be found, the MissingFieldException aborts the
        /// calling Build method.
        /// </summary>
        private static void SetPrefabHash(NetworkObject no, string id)
        {
            uint hash;
            using (MD5 md5 = MD5.Create())
                hash = BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(id)), 0);
            FieldInfo f = typeof(NetworkObject).GetField("GlobalObjectIdHash",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null) throw new MissingFieldException("NetworkObject.GlobalObjectIdHash");
            f.SetValue(no, hash);
        }

        /// <summary>
        /// Decodes image bytes into a mipmapped texture. The 4x4 size is only a placeholder that
        /// LoadImage replaces with the image's own size. Bad data throws, which aborts
        /// BuildMaterials and with it the whole build.
        /// </summary>
        private static Texture2D LoadTex(byte[] data, string name, bool point)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, true);
            t.name = name;
            t.hideFlags = HideFlags.HideAndDontSave;
            if (!ImageConversion.LoadImage(t, data, false))
                throw new Exception("could not decode " + name);
            t.wrapMode = TextureWrapMode.Clamp;
            // With point set, point filtering is used; otherwise trilinear.
            t.filterMode = point ? FilterMode.Point : FilterMode.Trilinear;
            t.anisoLevel = 4;
            // Rebuilds the mip chain from the decoded pixels and then drops the CPU-side copy, so
            // the texture cannot be read back afterwards.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Returns the first shader, in the given order, that Shader.Find resolves, or null when
        /// none does; callers list the HDRP names before Standard.
        /// </summary>
        internal static Shader FindShader(params string[] names)
        {
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                if (s != null) return s;
            }
            return null;
        }

        /// <summary>
        /// Each value is set under both its HDRP and its built-in property name, and the helpers
        /// skip any name the shader lacks, so one call works for either shader. Validate runs last
        /// so the keywords match the texture and values just set.
        /// </summary>
        private static Material MakeLit(Shader sh, string name, Texture tex, Color col,
            float smooth, float metal)
        {
            Material m = new Material(sh) { name = name, hideFlags = HideFlags.HideAndDontSave };
            if (tex != null) SetTex(m, tex, "_BaseColorMap", "_MainTex");
            SetCol(m, col, "_BaseColor", "_Color");
            SetF(m, smooth, "_Smoothness", "_Glossiness");
            SetF(m, metal, "_Metallic");
            Validate(m);
            return m;
        }

        private static void BuildMaterials()
        {
            Shader sh = FindShader("HDRP/Lit", "HDRenderPipeline/Lit", "Standard");
            if (sh == null) throw new Exception("HDRP/Lit shader not found");

            atlasTex = LoadTex(Plugin.AtlasPng, "Chip_Atlas", true);
            headTex = LoadTex(Plugin.HeadJpg, "Chip_Head", false);

            bodyMat = MakeLit(sh, "Chip_Body", atlasTex, Color.white, 0.22f, 0f);
            headMat = MakeLit(sh, "Chip_Head", headTex, Color.white, 0.30f, 0f);

            // Map dot material: a dark red base with an emissive red of 1.6, which is above the
            // usual 0 to 1 range.
            dotMat = MakeLit(sh, "Chip_MapDot", null, new Color(0.8f, 0.05f, 0.05f, 1f), 0f, 0f);
            // Validate runs again at the end because MakeLit validated this material before the
            // emissive properties and keyword were set.
            SetF(dotMat, 0f, "_EmissiveExposureWeight");
            SetCol(dotMat, new Color(1.6f, 0.08f, 0.08f, 1f), "_EmissiveColor", "_EmissionColor");
            dotMat.EnableKeyword("_EMISSION");
            Validate(dotMat);
        }

        /// <summary>
        /// These setters silently skip any name the material's shader does not have; passing
        /// several names lets one call serve several shaders.
        /// </summary>
        internal static void SetTex(Material m, Texture t, params string[] props)
        { foreach (string p in props) if (m.HasProperty(p)) m.SetTexture(p, t); }

        internal static void SetCol(Material m, Color c, params string[] props)
        { foreach (string p in props) if (m.HasProperty(p)) m.SetColor(p, c); }

        internal static void SetF(Material m, float v, params string[] props)
        { foreach (string p in props) if (m.HasProperty(p)) m.SetFloat(p, v); }

        /// <summary>
        /// Runs HDRP's own ValidateMaterial() through reflection so the keyword
        /// state of a hand-built material follows its properties. Does nothing
        /// when HDRP is not present.
        /// </summary>
        internal static void Validate(Material m)
        {
            // Any exception, including one raised inside ValidateMaterial and wrapped by Invoke,
            // is swallowed, so a validation problem never stops the build.
            try
            {
                // Looked up by assembly-qualified name, so GetType returns null instead of
                // throwing when the HDRP assembly is not loaded.
                System.Type t = System.Type.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial, " +
                                      "Unity.RenderPipelines.HighDefinition.Runtime");
                MethodInfo mi = t != null ? t.GetMethod("ValidateMaterial",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new System.Type[] { typeof(Material) }, null) : null;
                if (mi != null) mi.Invoke(null, new object[] { m });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates a child AudioSource at the given height: fully 3D, no doppler, a linear fade
        /// between minD and maxD, and not playing on creation. An OccludeAudio with useReverb set
        /// is added beside it.
        /// </summary>
        private static AudioSource MakeAudio(Transform parent, string name, float height,
            float minD, float maxD, bool loop = false)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, height, 0);
            AudioSource a = go.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.loop = loop;
            a.spatialBlend = 1f;
            a.dopplerLevel = 0f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = minD;
            a.maxDistance = maxD;
            a.spread = 30f;
            OccludeAudio occ = go.AddComponent<OccludeAudio>();
            occ.useReverb = true;
            return a;
        }

        // ------------------------------------------------------------------
        // Enemy prefab
        // ------------------------------------------------------------------

        private static void BuildEnemy()
        {
            // Uses the Enemies layer if it is defined, otherwise index 19. The model, eye and both
            // enemy colliders share this layer, while the Blocker uses layer 0 and the scan node
            // and map dot use their own layers.
            int enemyLayer = Layer("Enemies", 19);

            GameObject root = new GameObject("ChipDouglasEnemy") { layer = enemyLayer };
            root.transform.SetParent(holder.transform, false);

            NetworkObject netObj = root.AddComponent<NetworkObject>();
            // Fixed id string, so the enemy's network hash is the same on every peer; it differs
            // from the door and cable box ids, which keeps the three hashes apart.
            SetPrefabHash(netObj, "CalmeTix.ChipDouglas.Enemy");

            NavMeshAgent agent = root.AddComponent<NavMeshAgent>();
            agent.radius = 0.5f;
            agent.height = 2.4f;
            agent.baseOffset = 0f;
            agent.speed = 3.6f;
            agent.angularSpeed = 400f;
            agent.acceleration = 22f;
            // With a stopping distance of 0, the agent only counts as arrived at the destination
            // point itself.
            agent.stoppingDistance = 0.0f;
            agent.autoBraking = true;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;
            agent.avoidancePriority = 40;

            // The Model child carries WorldScale, unlike the colliders and audio objects added
            // below, whose heights are in unscaled root space.
            BuildModel(root.transform, enemyLayer);

            GameObject eye = new GameObject("Eye") { layer = enemyLayer };
            eye.transform.SetParent(root.transform, false);
            // The eye height of 2.22 is in root space, near the top of the 2.5-unit collision
            // capsule.
            eye.transform.localPosition = new Vector3(0, 2.22f, 0.12f);

            GameObject col = new GameObject("Collision") { layer = enemyLayer };
            col.transform.SetParent(root.transform, false);
            TrySetTag(col, "Enemy");
            // Trigger capsule spanning 0 to 2.5 units (centre 1.25, height 2.5). The kinematic
            // Rigidbody lets trigger contacts be reported without physics moving the object, and
            // the EnemyAICollisionDetect added later passes them to the AI.
            CapsuleCollider cc = col.AddComponent<CapsuleCollider>();
            cc.isTrigger = true;
            cc.center = new Vector3(0, 1.25f, 0);
            cc.radius = 0.55f;
            cc.height = 2.5f;
            Rigidbody crb = col.AddComponent<Rigidbody>();
            crb.isKinematic = true;
            crb.useGravity = false;

            // Second trigger: a sphere of radius 0.6 placed 1.05 units ahead of the root at a
            // height of 1.45. It is wired to the same ChipAI through its own
            // EnemyAICollisionDetect.
            GameObject drill = new GameObject("DrillHitbox") { layer = enemyLayer };
            drill.transform.SetParent(root.transform, false);
            TrySetTag(drill, "Enemy");
            SphereCollider sc = drill.AddComponent<SphereCollider>();
            sc.isTrigger = true;
            sc.center = new Vector3(0, 1.45f, 1.05f);
            sc.radius = 0.6f;
            Rigidbody drillRb = drill.AddComponent<Rigidbody>();
            drillRb.isKinematic = true;
            drillRb.useGravity = false;

            // Solid, non-trigger capsule on the default layer, built in the disabled state; its
            // 0.38 radius is slightly smaller than the agent's 0.5.
            GameObject block = new GameObject("Blocker") { layer = 0 };
            block.transform.SetParent(root.transform, false);
            CapsuleCollider blocker = block.AddComponent<CapsuleCollider>();
            blocker.isTrigger = false;
            blocker.center = new Vector3(0f, 1.2f, 0f);
            blocker.radius = 0.38f;
            blocker.height = 2.4f;
            blocker.enabled = false;
            Rigidbody blockRb = block.AddComponent<Rigidbody>();
            blockRb.isKinematic = true;
            blockRb.useGravity = false;

            // Scanner target.
            GameObject scan = new GameObject("ScanNode") { layer = Layer("ScanNode", 22) };
            scan.transform.SetParent(root.transform, false);
            scan.transform.localPosition = new Vector3(0, 2.5f, 0);
            BoxCollider sb = scan.AddComponent<BoxCollider>();
            sb.size = new Vector3(0.6f, 0.6f, 0.6f);
            ScanNodeProperties sn = scan.AddComponent<ScanNodeProperties>();
            sn.headerText = "Chip Douglas";
            sn.subText = "Your cable guy. Don't blow him off.";
            sn.nodeType = 1;
            // The header can be scanned from 1 to 18 units away, and only with line of sight.
            sn.minRange = 1;
            sn.maxRange = 18;
            sn.requiresLineOfSight = true;
            sn.creatureScanID = -1;

            BuildMapDot(root.transform);

            // Voice and SFX are handed to ChipAI below. The drill loop gets priority 60, and the
            // return values for the Bang and Steps sources are discarded.
            AudioSource voice = MakeAudio(root.transform, "Voice", 2.2f, 3f, 40f);
            AudioSource sfx = MakeAudio(root.transform, "SFX", 1.3f, 2f, 28f);
            AudioSource drillLoop = MakeAudio(root.transform, "Drill", 1.4f, 2f, 32f, true);
            drillLoop.priority = 60;
            MakeAudio(root.transform, "Bang", 1.6f, 4f, 55f);
            MakeAudio(root.transform, "Steps", 0.1f, 1.5f, 22f);

            // The EnemyType is built before ChipAI so the AI can reference it. Both curves are
            // flat at 1 over the range 0 to 1. Config values are clamped, so MaxCount and HP are
            // at least 1; for example, a configured 0 gives 1.
            Type = ScriptableObject.CreateInstance<EnemyType>();
            Type.name = "ChipDouglas";
            Type.hideFlags = HideFlags.HideAndDontSave;
            Type.enemyName = "Chip Douglas";
            Type.enemyPrefab = root;
            Type.probabilityCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
            Type.numberSpawnedFalloff = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
            Type.useNumberSpawnedFalloff = false;
            Type.spawningDisabled = false;
            Type.PowerLevel = Plugin.PowerLevel.Value;
            Type.DiversityPowerLevel = 0;
            Type.MaxCount = Mathf.Max(1, Plugin.MaxCount.Value);
            Type.isOutsideEnemy = false;
            Type.isDaytimeEnemy = false;
            Type.canDie = Plugin.CanDie.Value;
            Type.canBeStunned = true;
            Type.canBeDestroyed = true;
            Type.destroyOnDeath = false;
            Type.canSeeThroughFog = true;
            Type.disableAnimatorWhenFar = false;
            Type.stunTimeMultiplier = 1f;
            Type.doorSpeedMultiplier = 1.6f;
            Type.SizeLimit = NavSizeLimit.NoLimit;
            Type.EnemySize = EnemySize.Giant;
            Type.WaterType = EnemyWaterType.WalkOnTopOfWater;
            Type.timeToPlayAudio = 15f;
            Type.loudnessMultiplier = 1f;
            Type.miscAnimations = new MiscAnimation[0];
            Type.audioClips = new AudioClip[0];

            ChipAI ai = root.AddComponent<ChipAI>();
            ai.enemyType = Type;
            ai.agent = agent;
            ai.eye = eye.transform;
            ai.creatureVoice = voice;
            ai.creatureSFX = sfx;
            // No Animator is assigned; ChipAnimator is added as a separate component on the same
            // object right after.
            ai.creatureAnimator = null;
            ai.AIIntervalTime = 0.2f;
            ai.updatePositionThreshold = 0.08f;
            ai.syncMovementSpeed = 0.12f;
            ai.exitVentAnimationTime = 1.0f;
            ai.enemyHP = Mathf.Max(1, Plugin.Health.Value);
            ai.currentSearch = new AISearchRoutine();
            // The behaviour states come from ChipAI.MakeStates, because no serialized prefab
            // supplies them.
            ai.enemyBehaviourStates = ChipAI.MakeStates();

            ai.gameObject.AddComponent<ChipAnimator>();

            // Both trigger objects get their own EnemyAICollisionDetect pointing at the same
            // ChipAI, so contacts on the body and on the drill reach one script.
            EnemyAICollisionDetect cd = col.AddComponent<EnemyAICollisionDetect>();
            cd.mainScript = ai;
            EnemyAICollisionDetect cd2 = drill.AddComponent<EnemyAICollisionDetect>();
            cd2.mainScript = ai;

            // Assigned only after every component is in place, so EnsureBuilt treats the enemy as
            // built only when this method has run to the end.
            Prefab = root;
        }

        /// <summary>
        /// Creates the scaled Model child, its skeleton and a skinned body mesh from
        /// Plugin.BodyMesh, using bodyMat and headMat.
        /// </summary>
        private static void BuildModel(Transform root, int layer)
        {
            ChipMeshData d = Plugin.BodyMesh;
            GameObject model = new GameObject("Model") { layer = layer };
            model.transform.SetParent(root, false);
            model.transform.localScale = Vector3.one * WorldScale;
            Transform[] bones = MakeSkeleton(model.transform, layer, d);

            bodyMesh = new Mesh { name = "Chip_Body", hideFlags = HideFlags.HideAndDontSave };
            // The default 16-bit index buffer can address at most 65535 vertices, so larger meshes
            // switch to 32-bit indices; 65000 leaves a margin.
            if (d.Positions.Length > 65000)
                bodyMesh.indexFormat = IndexFormat.UInt32;
            bodyMesh.vertices = d.Positions;
            bodyMesh.normals = d.Normals;
            bodyMesh.uv = d.Uvs;
            bodyMesh.boneWeights = d.Weights;
            // Each index list becomes its own submesh; the renderer below pairs submesh 0 with
            // bodyMat and submesh 1 with headMat.
            bodyMesh.subMeshCount = d.Submeshes.Count;
            for (int i = 0; i < d.Submeshes.Count; i++)
                bodyMesh.SetTriangles(d.Submeshes[i], i);

            GameObject body = new GameObject("Body") { layer = layer };
            body.transform.SetParent(model.transform, false);

            // Bind poses are captured now, while every bone still has its rest position and
            // identity rotation. Each product maps body space into bone i's space; because the
            // bones and the body share the Model, root and holder above them, those outer
            // transforms, including WorldScale, cancel out.
            Matrix4x4[] binds = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                binds[i] = bones[i].worldToLocalMatrix * body.transform.localToWorldMatrix;
            bodyMesh.bindposes = binds;
            // Mesh bounds are recalculated, but the renderer culls with the fixed localBounds set
            // below.
            bodyMesh.RecalculateBounds();

            SkinnedMeshRenderer smr = body.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = bodyMesh;
            smr.bones = bones;
            smr.rootBone = bones[0];
            // There are two materials only when the data has more than one submesh; otherwise the
            // single submesh gets the body atlas.
            smr.sharedMaterials = d.Submeshes.Count > 1
                ? new Material[] { bodyMat, headMat } : new Material[] { bodyMat };
            // Fixed box around the root bone. With updateWhenOffscreen off, culling relies on this
            // box and does not recompute bounds from the animated pose.
            smr.localBounds = new Bounds(new Vector3(0, 0.1f, 0), new Vector3(2.6f, 2.8f, 2.6f));
            smr.updateWhenOffscreen = false;
            smr.shadowCastingMode = ShadowCastingMode.On;
            smr.receiveShadows = true;
            smr.quality = SkinQuality.Bone4;
        }

        /// <summary>
        /// Builds one Transform per bone name and returns them in the data's order, which is the
        /// order bone weights index into. Parents must come before their children (Parents[i] &lt;
        /// i, or negative for a root), since bones[p] has to exist when bone i is parented. Rest
        /// holds model-space positions, and every rotation is identity, so a child's local position
        /// is its rest minus its parent's; for example, a parent at (0, 1, 0) and a child at (0,
        /// 1.5, 0) give a local position of (0, 0.5, 0).
        /// </summary>
        internal static Transform[] MakeSkeleton(Transform model, int layer, ChipMeshData d)
        {
            int n = d.BoneNames.Length;
            Transform[] bones = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                GameObject go = new GameObject(d.BoneNames[i]) { layer = layer };
                int p = d.Parents[i];
                go.transform.SetParent(p < 0 ? model : bones[p], false);
                go.transform.localPosition = p < 0 ? d.Rest[i] : d.Rest[i] - d.Rest[p];
                go.transform.localRotation = Quaternion.identity;
                bones[i] = go.transform;
            }
            return bones;
        }

        /// <summary>
        /// Adds a flat red disc 0.6 units above the root, on the MapRadar layer (index 14 if that
        /// name is undefined), with shadows off.
        /// </summary>
        private static void BuildMapDot(Transform root)
        {
            GameObject dot = new GameObject("MapDot") { layer = Layer("MapRadar", 14) };
            dot.transform.SetParent(root, false);
            dot.transform.localPosition = new Vector3(0, 0.6f, 0);
            TrySetTag(dot, "DoNotSet");

            // Fan mesh: vertex 0 is the centre, and vertices 1 to 14 form the rim at radius 0.55
            // in the XZ plane, all with an up normal.
            List<Vector3> verts = new List<Vector3> { Vector3.zero };
            List<Vector3> nrm = new List<Vector3> { Vector3.up };
            List<int> tris = new List<int>();
            const int seg = 14;
            for (int i = 0; i < seg; i++)
            {
                float a = 2 * Mathf.PI * i / seg;
                verts.Add(new Vector3(Mathf.Cos(a) * 0.55f, 0f, Mathf.Sin(a) * 0.55f));
                nrm.Add(Vector3.up);
            }
            // Each triangle joins the centre, the next rim vertex and the current one, and the
            // modulo closes the ring; for example, i = 13 uses rim vertices 1 and 14.
            for (int i = 0; i < seg; i++)
            {
                tris.Add(0);
                tris.Add(1 + ((i + 1) % seg));
                tris.Add(1 + i);
            }

            Mesh m = new Mesh { name = "Chip_MapDot", hideFlags = HideFlags.HideAndDontSave };
            m.SetVertices(verts);
            m.SetNormals(nrm);
            m.SetTriangles(tris, 0);
            m.RecalculateBounds();
            dot.AddComponent<MeshFilter>().sharedMesh = m;
            MeshRenderer mr = dot.AddComponent<MeshRenderer>();
            mr.sharedMaterial = dotMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // ------------------------------------------------------------------
        // Door scrap
        // ------------------------------------------------------------------

        private static void BuildDoor()
        {
            // Builds the door scrap: a static mesh from only the first submesh of Plugin.DoorMesh,
            // its Item definition and a networked grabbable prefab.
            ChipMeshData d = Plugin.DoorMesh;
            doorMesh = new Mesh { name = "Chip_Door", hideFlags = HideFlags.HideAndDontSave };
            doorMesh.vertices = d.Positions;
            doorMesh.normals = d.Normals;
            doorMesh.uv = d.Uvs;
            doorMesh.SetTriangles(d.Submeshes[0], 0);
            doorMesh.RecalculateBounds();

            DoorItem = ScriptableObject.CreateInstance<Item>();
            DoorItem.name = "ChipDoor";
            DoorItem.hideFlags = HideFlags.HideAndDontSave;
            DoorItem.itemName = "Door";
            // Fixed itemId; the cable box uses the next value, 7782.
            DoorItem.itemId = 7781;
            DoorItem.isScrap = true;
            DoorItem.twoHanded = true;
            DoorItem.twoHandedAnimation = true;
            // Config values are clamped: the weight is at least 1, and maxValue never falls below
            // minValue, so min 60 with max 40 gives a range of 60 to 60.
            DoorItem.weight = Mathf.Max(1f, Plugin.DoorItemWeight.Value);
            DoorItem.minValue = Plugin.DoorValueMin.Value;
            DoorItem.maxValue = Mathf.Max(Plugin.DoorValueMin.Value, Plugin.DoorValueMax.Value);
            DoorItem.creditsWorth = 0;
            DoorItem.itemSpawnsOnGround = false;
            DoorItem.requiresBattery = false;
            DoorItem.isConductiveMetal = true;
            // The resting height scales with the same DoorItemScale that scales the object below;
            // for example, a scale of 2 gives 0.07.
            DoorItem.verticalOffset = 0.035f * Plugin.DoorItemScale.Value;
            DoorItem.restingRotation = new Vector3(90, 0, 0);
            // Hold offsets are parsed from config, with the given vectors passed as the fallback
            // argument.
            DoorItem.positionOffset = Plugin.ParseVec(Plugin.DoorHoldPosition.Value, new Vector3(0f, 0.25f, 0.35f));
            DoorItem.rotationOffset = Plugin.ParseVec(Plugin.DoorHoldRotation.Value, new Vector3(0f, 90f, 10f));
            // Stays empty until AdoptVanillaItemDetails copies a stock item's grab animation once
            // the item list exists.
            DoorItem.grabAnim = "";
            DoorItem.spawnPositionTypes = new List<ItemGroup>();
            DoorItem.toolTips = new string[0];
            DoorItem.canBeGrabbedBeforeGameStart = true;
            DoorItem.allowDroppingAheadOfPlayer = true;
            DoorItem.meshVariants = new Mesh[0];
            DoorItem.materialVariants = new Material[0];
            DoorItem.clinkAudios = new AudioClip[0];
            DoorItem.saveItemVariable = false;

            GameObject go = new GameObject("ChipDoorScrap") { layer = Layer("Props", 6) };
            go.transform.SetParent(holder.transform, false);
            // Scaling the root also scales the mesh and the box collider, whose 0.84 x 1.62 x 0.09
            // size is given in unscaled units.
            go.transform.localScale = Vector3.one * Plugin.DoorItemScale.Value;
            TrySetTag(go, "PhysicsProp");
            NetworkObject no = go.AddComponent<NetworkObject>();
            SetPrefabHash(no, "CalmeTix.ChipDouglas.DoorScrap");

            go.AddComponent<MeshFilter>().sharedMesh = doorMesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // Reuses the enemy's atlas material, so the door's UVs sample the same atlas texture.
            mr.sharedMaterial = bodyMat;

            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.size = new Vector3(0.84f, 1.62f, 0.09f);
            go.AddComponent<AudioSource>().playOnAwake = false;

            // DoorProp is linked to DoorItem and to the renderer, and DoorItem.spawnPrefab is
            // pointed back at this object at the end, so the item and the prefab reference each
            // other.
            GrabbableObject script = go.AddComponent<DoorProp>();
            script.itemProperties = DoorItem;
            script.grabbable = true;
            script.grabbableToEnemies = true;
            script.mainObjectRenderer = mr;
            script.isInFactory = true;

            GameObject scan = new GameObject("ScanNode") { layer = Layer("ScanNode", 22) };
            scan.transform.SetParent(go.transform, false);
            BoxCollider sb = scan.AddComponent<BoxCollider>();
            sb.size = new Vector3(0.5f, 0.5f, 0.5f);
            ScanNodeProperties sn = scan.AddComponent<ScanNodeProperties>();
            sn.headerText = "Door";
            sn.subText = "Value: ";
            // Uses nodeType 2 here, against 1 on the enemy, with a shorter 13-unit scan range.
            sn.nodeType = 2;
            sn.minRange = 1;
            sn.maxRange = 13;
            sn.requiresLineOfSight = true;
            sn.creatureScanID = -1;

            DoorItem.spawnPrefab = go;
            DoorPrefab = go;
        }

        /// <summary>
        /// Builds the cable box scrap entirely in code: a painted texture, a box mesh, the Item and
        /// the prefab. It looks up the shader itself, and any throw here is caught by the inner try
        /// in EnsureBuilt.
        /// </summary>
        private static void BuildCableBox()
        {
            Shader sh = FindShader("HDRP/Lit", "HDRenderPipeline/Lit", "Standard");
            Material mat = MakeLit(sh, "Chip_CableBox", PaintCableBox(), Color.white, 0.35f, 0f);
            Mesh mesh = CableBoxMesh();

            CableBoxItem = ScriptableObject.CreateInstance<Item>();
            CableBoxItem.name = "ChipCableBox";
            CableBoxItem.hideFlags = HideFlags.HideAndDontSave;
            CableBoxItem.itemName = "Cable Box";
            CableBoxItem.itemId = 7782;
            CableBoxItem.isScrap = true;
            CableBoxItem.twoHanded = false;
            CableBoxItem.twoHandedAnimation = false;
            CableBoxItem.weight = 1.08f;
            // Min and Max are taken over both config values, so swapped settings still give a
            // valid range; for example, 80 and 40 give 40 to 80.
            CableBoxItem.minValue = Mathf.Min(Plugin.GiftValueMin.Value, Plugin.GiftValueMax.Value);
            CableBoxItem.maxValue = Mathf.Max(Plugin.GiftValueMin.Value, Plugin.GiftValueMax.Value);
            CableBoxItem.creditsWorth = 0;
            CableBoxItem.itemSpawnsOnGround = false;
            CableBoxItem.requiresBattery = false;
            CableBoxItem.isConductiveMetal = false;
            CableBoxItem.verticalOffset = 0.005f;
            CableBoxItem.restingRotation = Vector3.zero;
            CableBoxItem.positionOffset = new Vector3(0f, 0.06f, 0.12f);
            CableBoxItem.rotationOffset = new Vector3(0f, 90f, 0f);
            CableBoxItem.grabAnim = "";
            CableBoxItem.spawnPositionTypes = new List<ItemGroup>();
            CableBoxItem.toolTips = new string[0];
            CableBoxItem.canBeGrabbedBeforeGameStart = true;
            CableBoxItem.allowDroppingAheadOfPlayer = true;
            CableBoxItem.meshVariants = new Mesh[0];
            CableBoxItem.materialVariants = new Material[0];
            CableBoxItem.clinkAudios = new AudioClip[0];
            CableBoxItem.saveItemVariable = false;

            GameObject go = new GameObject("ChipCableBoxScrap") { layer = Layer("Props", 6) };
            go.transform.SetParent(holder.transform, false);
            TrySetTag(go, "PhysicsProp");
            NetworkObject no = go.AddComponent<NetworkObject>();
            SetPrefabHash(no, "CalmeTix.ChipDouglas.CableBox");
            // Turns off the NetworkObject's automatic parent syncing for this prefab.
            no.AutoObjectParentSync = false;

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;

            // The collider matches the mesh extents: x from -0.18 to 0.18, y from 0 to 0.1 and z
            // from -0.13 to 0.13, hence the centre height of 0.05.
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.size = new Vector3(0.36f, 0.1f, 0.26f);
            bc.center = new Vector3(0, 0.05f, 0);
            go.AddComponent<AudioSource>().playOnAwake = false;

            GrabbableObject script = go.AddComponent<CableBoxProp>();
            script.itemProperties = CableBoxItem;
            script.grabbable = true;
            script.grabbableToEnemies = true;
            script.mainObjectRenderer = mr;

            GameObject scan = new GameObject("ScanNode") { layer = Layer("ScanNode", 22) };
            scan.transform.SetParent(go.transform, false);
            BoxCollider sb = scan.AddComponent<BoxCollider>();
            sb.size = new Vector3(0.4f, 0.4f, 0.4f);
            ScanNodeProperties sn = scan.AddComponent<ScanNodeProperties>();
            sn.headerText = "Cable Box";
            sn.subText = "Value: ";
            sn.nodeType = 2;
            sn.minRange = 1;
            sn.maxRange = 13;
            sn.requiresLineOfSight = true;
            sn.creatureScanID = -1;

            CableBoxItem.spawnPrefab = go;
            CableBoxPrefab = go;
        }

        /// <summary>
        /// Generates the 64x64 label: dark noisy casing, a display strip with
        /// green digits, a red dot, a row of letters and a row of grey buttons.
        /// </summary>
        private static Texture2D PaintCableBox()
        {
            // The fixed seed 64 makes the noisy casing come out the same on every run.
            int n = 64;
            Color32[] px = new Color32[n * n];
            System.Random rnd = new System.Random(64);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Next(-6, 7) returns -6 to 6, so each casing pixel is a grey from 32 to 44
                    // with blue 3 higher; the clamps never take effect at these values.
                    int g = 38 + rnd.Next(-6, 7);
                    byte c = (byte)Mathf.Clamp(g, 0, 255);
                    px[y * n + x] = new Color32(c, c, (byte)Mathf.Clamp(c + 3, 0, 255), 255);
                }

            // Near-black display strip over rows 34 to 45 and columns 2 to 61. Row 0 is the bottom
            // of a Unity texture, so a larger y is higher on the label.
            for (int y = 34; y < 46; y++)
                for (int x = 2; x < 62; x++)
                    px[y * n + x] = new Color32(12, 12, 14, 255);

            string[] zeroRows = { "111", "101", "101", "101", "111" };
            string[] threeRows = { "111", "001", "111", "001", "111" };
            Color32 green = new Color32(60, 255, 90, 255);
            // Two 3x5 green glyphs at columns 34 to 36 and 38 to 40, drawn downward from row 43 to
            // row 39 inside the strip.
            Glyph(px, n, zeroRows, 34, 43, green);
            Glyph(px, n, threeRows, 38, 43, green);

            // A 2x2 red dot at columns 54 to 55 and rows 37 to 38, also inside the display strip.
            for (int y = 37; y < 39; y++)
                for (int x = 54; x < 56; x++)
                    px[y * n + x] = new Color32(255, 40, 30, 255);

            string[][] letters = new string[][]
            {
                new string[] { "111", "100", "100", "100", "111" },
                new string[] { "010", "101", "111", "101", "101" },
                new string[] { "110", "101", "110", "101", "110" },
                new string[] { "100", "100", "100", "100", "111" },
                new string[] { "111", "100", "110", "100", "111" },
            };
            // Five 3x5 light glyphs, 4 columns apart, starting at columns 6, 10, 14, 18 and 22, on
            // the same rows 43 down to 39.
            for (int i = 0; i < letters.Length; i++)
                Glyph(px, n, letters[i], 6 + i * 4, 43, new Color32(210, 210, 215, 255));

            // Six grey 5x4 button blocks in rows 54 to 57, spaced 8 columns apart; for example,
            // bar 0 covers columns 8 to 12 and bar 5 covers columns 48 to 52.
            for (int bar = 0; bar < 6; bar++)
                for (int y = 54; y < 58; y++)
                    for (int x = 8 + bar * 8; x < 13 + bar * 8; x++)
                        px[y * n + x] = new Color32(70, 70, 76, 255);

            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            t.name = "Chip_CableBoxTex";
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels32(px);
            // Point filtering keeps single glyph pixels sharp; Apply then builds the mipmaps and
            // frees the readable copy.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Stamps a bitmap: each '1' in rows[r] colours pixel (x0 + i, yTop - r), so the first
        /// string is the top row. There is no bounds check, so callers must keep x0 plus the row
        /// length within w and yTop - rows.Length + 1 at or above 0.
        /// </summary>
        private static void Glyph(Color32[] px, int w, string[] rows, int x0, int yTop, Color32 c)
        {
            for (int r = 0; r < rows.Length; r++)
                for (int i = 0; i < rows[r].Length; i++)
                    if (rows[r][i] == '1') px[(yTop - r) * w + x0 + i] = c;
        }

        /// <summary>
        /// Builds a 0.36 x 0.1 x 0.26 box resting on y = 0, with one texture band per group of
        /// faces, plus a short eight-sided tube sticking out of the back face.
        /// </summary>
        private static Mesh CableBoxMesh()
        {
            List<Vector3> v = new List<Vector3>();
            List<Vector3> n = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> tri = new List<int>();

            // Appends one quad with its own four vertices, so every face keeps a flat normal and
            // its own UVs. Vertices a to d map to the rect's bottom-left, bottom-right, top-right
            // and top-left corners, and the two triangles are (s, s+2, s+1) and (s, s+3, s+2).
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nrm, Rect r)
            {
                int s = v.Count;
                v.Add(a); v.Add(b); v.Add(c); v.Add(d);
                for (int i = 0; i < 4; i++) n.Add(nrm);
                uv.Add(new Vector2(r.xMin, r.yMin));
                uv.Add(new Vector2(r.xMax, r.yMin));
                uv.Add(new Vector2(r.xMax, r.yMax));
                uv.Add(new Vector2(r.xMin, r.yMax));
                tri.Add(s); tri.Add(s + 2); tri.Add(s + 1);
                tri.Add(s); tri.Add(s + 3); tri.Add(s + 2);
            }

            // V bands of the 64 px label: 0 to 0.5, 0.5 to 0.75 and 0.75 to 1. The display strip
            // (rows 34 to 45, v 0.53 to 0.72) falls in displayBand, which maps to the +z face. The
            // button row (rows 54 to 57, v 0.84 to 0.9) falls in buttonBand, which maps to the top face.
            Rect casingBand = new Rect(0, 0f, 1, 0.5f);
            Rect displayBand = new Rect(0, 0.5f, 1, 0.25f);
            Rect buttonBand = new Rect(0, 0.75f, 1, 0.25f);

            // The front (+z) face takes the display band; the back, sides and bottom take the
            // casing band, and the top takes the button band.
            Quad(new Vector3(0.18f, 0, 0.13f), new Vector3(-0.18f, 0, 0.13f),
                new Vector3(-0.18f, 0.1f, 0.13f), new Vector3(0.18f, 0.1f, 0.13f), Vector3.forward, displayBand);
            Quad(new Vector3(-0.18f, 0, -0.13f), new Vector3(0.18f, 0, -0.13f),
                new Vector3(0.18f, 0.1f, -0.13f), new Vector3(-0.18f, 0.1f, -0.13f), Vector3.back, casingBand);
            Quad(new Vector3(-0.18f, 0, 0.13f), new Vector3(-0.18f, 0, -0.13f),
                new Vector3(-0.18f, 0.1f, -0.13f), new Vector3(-0.18f, 0.1f, 0.13f), Vector3.left, casingBand);
            Quad(new Vector3(0.18f, 0, -0.13f), new Vector3(0.18f, 0, 0.13f),
                new Vector3(0.18f, 0.1f, 0.13f), new Vector3(0.18f, 0.1f, -0.13f), Vector3.right, casingBand);
            Quad(new Vector3(0.18f, 0.1f, 0.13f), new Vector3(-0.18f, 0.1f, 0.13f),
                new Vector3(-0.18f, 0.1f, -0.13f), new Vector3(0.18f, 0.1f, -0.13f), Vector3.up, buttonBand);
            Quad(new Vector3(0.18f, 0, -0.13f), new Vector3(-0.18f, 0, -0.13f),
                new Vector3(-0.18f, 0, 0.13f), new Vector3(0.18f, 0, 0.13f), Vector3.down, casingBand);

            // The tube is centred on the back face, 0.05 up and 0.10 toward +x. Each of its 8 side
            // quads runs 0.07 outward along -z at radius 0.012, with a normal halfway between its
            // two edge directions.
            Vector3 c0 = new Vector3(0.10f, 0.05f, -0.13f);
            for (int i = 0; i < 8; i++)
            {
                float a0 = i * Mathf.PI * 2 / 8;
                float a1 = (i + 1) * Mathf.PI * 2 / 8;
                Vector3 d0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0);
                Vector3 d1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0);
                Vector3 o0 = c0 + d0 * 0.012f;
                Vector3 o1 = c0 + d1 * 0.012f;
                Vector3 i0 = c0 + d0 * 0.012f + Vector3.back * 0.07f;
                Vector3 i1 = c0 + d1 * 0.012f + Vector3.back * 0.07f;
                Quad(o0, o1, i1, i0, (d0 + d1).normalized,
                    new Rect(0.9f, 0.1f, 0.05f, 0.05f));
            }

            Mesh m = new Mesh { name = "Chip_CableBox", hideFlags = HideFlags.HideAndDontSave };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(tri, 0);
            m.RecalculateBounds();
            // Tangents are derived from the normals and UVs set above, so this call must come
            // after them.
            m.RecalculateTangents();
            return m;
        }

        /// <summary>
        /// Borrows the grab animation, sounds and inventory icon of a stock
        /// one-handed item for the cable box, once the game's item list is ready.
        /// </summary>
        internal static void AdoptVanillaCableBoxDetails(StartOfRound sor)
        {
            // Does nothing until the cable box item exists and StartOfRound has its item list.
            // Names are tried in array order, and the first one-handed item matching a name,
            // ignoring case, wins.
            if (CableBoxItem == null || sor == null || sor.allItemsList == null) return;
            Item source = null;
            string[] names = { "Remote", "Toy cube", "Magnifying glass", "Hairdryer", "Laser pointer" };
            foreach (string n in names)
            {
                foreach (Item i in sor.allItemsList.itemsList)
                    if (i != null && i != CableBoxItem && !i.twoHanded &&
                        string.Equals(i.itemName, n, StringComparison.OrdinalIgnoreCase))
                    { source = i; break; }
                if (source != null) break;
            }
            // Fallback: the first one-handed scrap item in the list. If there is none, the cable
            // box keeps its empty grab animation and no sounds.
            if (source == null)
                foreach (Item i in sor.allItemsList.itemsList)
                    if (i != null && i != CableBoxItem && i.isScrap && !i.twoHanded)
                    { source = i; break; }
            if (source == null) return;
            // These are reference assignments, so the cable box shares the source item's clips and
            // icon.
            CableBoxItem.grabAnim = source.grabAnim;
            CableBoxItem.grabSFX = source.grabSFX;
            CableBoxItem.dropSFX = source.dropSFX;
            CableBoxItem.pocketSFX = source.pocketSFX;
            CableBoxItem.throwSFX = source.throwSFX;
            CableBoxItem.itemIcon = source.itemIcon;
            CableBoxItem.grabAnimationTime = source.grabAnimationTime;
        }

        /// <summary>
        /// Gives the door the two-handed carry of a stock item by borrowing
        /// that item's grab animation, sounds and icon.
        /// </summary>
        internal static void AdoptVanillaItemDetails(StartOfRound sor)
        {
            // Same search as for the cable box but over two-handed items; the fallback also
            // requires twoHandedAnimation.
            if (DoorItem == null || sor == null || sor.allItemsList == null) return;
            Item source = null;
            string[] names = { "Large axle", "V-type engine", "Cash register", "Bottles", "Fancy lamp" };
            foreach (string n in names)
            {
                foreach (Item i in sor.allItemsList.itemsList)
                    if (i != null && i != DoorItem && i.twoHanded &&
                        string.Equals(i.itemName, n, StringComparison.OrdinalIgnoreCase))
                    { source = i; break; }
                if (source != null) break;
            }
            if (source == null)
                foreach (Item i in sor.allItemsList.itemsList)
                    if (i != null && i != DoorItem && i.isScrap && i.twoHanded && i.twoHandedAnimation)
                    { source = i; break; }
            if (source == null) return;

            DoorItem.grabAnim = source.grabAnim;
            DoorItem.grabSFX = source.grabSFX;
            DoorItem.dropSFX = source.dropSFX;
            DoorItem.pocketSFX = source.pocketSFX;
            DoorItem.throwSFX = source.throwSFX;
            DoorItem.itemIcon = source.itemIcon;
            DoorItem.grabAnimationTime = source.grabAnimationTime;
            // Unlike the cable box version, this logs the chosen source item.
            Plugin.Log.LogInfo("Door scrap uses '" + source.itemName + "' for its carry animation and sounds.");
        }
    }
}
