using System;
using UnityEngine;

namespace ChipDouglas
{
    // Drives the posed bone hierarchy each frame: a base locomotion clip (idle/walk/jog/run/run_drill/creep/charge,
    // chosen from ground speed and the Locomotion state), an optional one-shot/looping overlay clip
    // (greet), DrillOut / DrillSpin for the drill weapon, and a head/neck look-at toward LookTarget (player
    // aim) via the intermediate neck bone. The hierarchy is plain transform parenting between frames; this
    // runs in LateUpdate to pose it.
    public class ChipAnimator : MonoBehaviour
    {
        public enum Loco { Normal, Creep, Run, RunDrill, Still, Charge }

        private Transform model;
        private Transform[] bones;
        private int nb;
        private bool bound;
        private int iHips, iHead, iNeck, iDrill, iBit, iFingersR, iClipboard;
        private float clipboardScale;

        // base locomotion layer: cross-fades from the previous clip's pose to the current over ~0.2s
        private ChipClip baseCur, basePrev;
        private float baseTime, basePrevTime, baseFade = 1f;
        // transient one-shot/looping overlay (greet) blended over the base
        private ChipClip overlay;
        private float overlayTime, overlayWeight, overlayTarget;
        private bool overlayLoop;
        // whole-body action layer (attack/mine/jump) blends over EVERYTHING; while it's up the look-at
        // is skipped so the clip reads full-strength.
        private ChipClip action;
        private float actionTime, actionWeight, actionTarget;
        private bool actionHold;
        private Quaternion[] a, b, cur;
        private Vector3 hipsA, hipsB, hipsCur;
        private Vector3 lastPos;
        private float speed;
        private bool first = true;

        public Loco Locomotion;
        public float Speed => speed;

        // drill (global): true while holding the drill. Spin is the 0..1 startup multiplier.
        public bool DrillOut;
        public float DrillSpin;
        private float drillScale;
        private float bitAngle;

        // head/neck look-at: aim point in world space; smoothed yaw/pitch driven onto the neck + head
        public Transform LookTarget;
        /// <summary>
        /// Null as soon as a stop is requested, even while the clip is still fading out.
        /// </summary>
        public string ActionName => action != null && actionTarget > 0f ? action.Name : null;
        public float ActionTime => actionTime;
        private float lookYaw, lookPitch;

        void Awake()
        {
            Bind();
        }

        void Bind()
        {
            if (bound) return;
            model = transform.Find("Model");
            if (model == null || Plugin.BodyMesh == null) return;
            ChipMeshData m = Plugin.BodyMesh;
            nb = m.BoneNames.Length;
            bones = new Transform[nb];
            for (int i = 0; i < nb; i++)
            {
                bones[i] = FindDeep(model, m.BoneNames[i]);
                // Leaves bound false, so LateUpdate retries the whole bind on later frames until
                // every bone is found.
                if (bones[i] == null) return;
            }
            iHips = m.Bone("Hips");
            iHead = m.Bone("Head");
            iNeck = m.Bone("Neck");
            iDrill = m.Bone("Drill");
            iBit = m.Bone("DrillBit");
            iFingersR = m.Bone("Fingers.R");
            iClipboard = m.Bone("Clipboard");
            a = new Quaternion[nb];
            b = new Quaternion[nb];
            cur = new Quaternion[nb];
            for (int i = 0; i < nb; i++) cur[i] = Quaternion.identity;
            lastPos = transform.position;
            bound = true;
            SetBase("idle");
        }

        static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        static ChipClip Clip(string name)
        {
            return Plugin.Clips != null && Plugin.Clips.TryGetValue(name, out ChipClip c) ? c : null;
        }

        void SetBase(string name)
        {
            ChipClip c = Clip(name);
            if (c == null || c == baseCur) return;
            basePrev = baseCur;
            basePrevTime = baseTime;
            baseCur = c;
            // carry the phase proportionally into the new clip (keeps stride look continuity at the same
            // speed) so there's no hard snap at a gait boundary.
            baseTime = basePrev != null && basePrev.Stride > 0f && c.Stride > 0f
                ? basePrevTime / basePrev.Length * c.Length : 0f;
            // The very first clip has nothing to fade from, so it starts fully weighted.
            baseFade = basePrev == null ? 1f : 0f;
        }

        // overlay control
        public void PlayOverlay(string name, bool loop)
        {
            ChipClip c = Clip(name);
            if (c == null) return;
            // Re-playing the clip that is already up keeps its time. A different clip, or one that
            // was fading out, restarts at 0.
            if (overlay != c || overlayTarget <= 0f) overlayTime = 0f;
            overlay = c;
            overlayLoop = loop;
            overlayTarget = 1f;
        }
        public void StopOverlay() { overlayTarget = 0f; }
        public bool OverlayPlaying(string name) { return overlay != null && overlay.Name == name && overlayTarget > 0f; }

        // whole-body action (attack/mine/ability). Restarts the clip from 0 if it isn't already the one.
        public void PlayAction(string name, bool hold = false)
        {
            ChipClip c = Clip(name);
            if (c == null) return;
            // Same restart rule as the overlay.
            if (action != c || actionTarget <= 0f) actionTime = 0f;
            action = c;
            actionTarget = 1f;
            actionHold = hold;   // true: keep the clip's last frame posed after it ends (e.g. charge prep)
        }
        public void StopAction() { actionTarget = 0f; }

        void LateUpdate()
        {
            if (!bound)
            {
                Bind();
                if (!bound) return;
            }
            float dt = Time.deltaTime;
            // A zero dt, for example while paused, would divide by zero in the speed step below.
            if (dt <= 0f) return;

            // 1. speed
            Vector3 p = transform.position;
            Vector3 d = p - lastPos;
            d.y = 0f;
            lastPos = p;
            float instant = d.magnitude / dt;
            // A jump over 40 units/s, such as a teleport, counts as standing still so the smoothed
            // speed doesn't spike.
            if (instant > 40f) instant = 0f;
            // Exponential smoothing that doesn't depend on frame rate. At 60 fps about 12.5% of
            // the gap closes each frame.
            speed = Mathf.Lerp(speed, instant, 1f - Mathf.Exp(-8f * dt));
            bool moving = speed > 0.35f;

            // 2. base locomotion clip from speed (and Locomotion forced pose)
            switch (Locomotion)
            {
                case Loco.Run: SetBase(moving ? "run" : "idle"); break;
                case Loco.RunDrill: SetBase(moving ? "run_drill" : "idle"); break;
                case Loco.Creep: SetBase(moving ? "creep" : "idle"); break;
                case Loco.Still: SetBase("idle"); break;
                case Loco.Charge: SetBase(moving ? "charge" : "idle"); break;
                default:
                    if (!moving) SetBase("idle");
                    else SetBase(speed > 6f ? "jog" : "walk");
                    break;
            }
            if (baseCur == null) return;

            // phase rate: loco clips play at the speed their stride implies; the greet overlay runs in real time
            float baseRate = 1f;
            // Stride / Length is the ground speed the clip was authored at. With stride 2 and
            // length 1 that is 2 m/s, so at speed 3 the clip plays at 1.5x, clamped to 0.35..2.2.
            if (baseCur.Stride > 0f) baseRate = Mathf.Clamp(speed / (baseCur.Stride / baseCur.Length), 0.35f, 2.2f);
            baseTime += dt * baseRate;
            if (basePrev != null && baseFade < 1f)
            {
                // The outgoing clip keeps advancing at the incoming clip's rate so the two stay in
                // step during the 0.22s fade.
                basePrevTime += dt * baseRate;
                baseFade = Mathf.Min(1f, baseFade + dt / 0.22f);
            }

            // 3. sample + blend the base layer
            baseCur.Sample(baseTime, a, out hipsA);
            if (basePrev != null && baseFade < 1f)
            {
                basePrev.Sample(basePrevTime, b, out hipsB);
                // Smoothstep of the fade: eases in and out instead of blending linearly.
                float f = baseFade * baseFade * (3f - 2f * baseFade);
                for (int i = 0; i < nb; i++) a[i] = Quaternion.Slerp(b[i], a[i], f);
                hipsA = Vector3.Lerp(hipsB, hipsA, f);
            }

            // 4. overlay (greet) — per-bone, only the clip's bones, only the blend weight
            overlayWeight = Mathf.MoveTowards(overlayWeight, overlayTarget, dt / 0.15f);
            if (overlay != null && overlayWeight > 0.001f)
            {
                overlayTime += dt;
                if (!overlayLoop && overlayTime >= overlay.Length)
                {
                    overlayTime = overlay.Length;
                    overlayTarget = 0f;   // releases back to the base over the fade-out
                }
                // Only rotations of the bones the clip affects are blended; the hips position
                // stays with the base.
                overlay.Sample(overlayTime, b, out hipsB);
                for (int i = 0; i < nb; i++)
                {
                    if (!overlay.Affects(i)) continue;
                    a[i] = Quaternion.Slerp(a[i], b[i], overlayWeight);
                }
            }

            // 4b. whole-body action layer (attack/mine/ability) — on top of the overlay; the look-at is
            // skipped while it's mostly up.
            actionWeight = Mathf.MoveTowards(actionWeight, actionTarget, dt / 0.18f);
            if (action != null && actionWeight > 0.001f)
            {
                actionTime += dt;
                if (!action.Loop && actionTime >= action.Length)
                {
                    actionTime = action.Length;
                    // With hold, the clip stays at weight 1 on its last frame until StopAction.
                    if (!actionHold) actionTarget = 0f;
                }
                action.Sample(actionTime, b, out hipsB);
                for (int i = 0; i < nb; i++)
                {
                    if (!action.Affects(i)) continue;
                    a[i] = Quaternion.Slerp(a[i], b[i], actionWeight);
                }
                hipsA = Vector3.Lerp(hipsA, hipsB, actionWeight);
            }

            // 5. head/neck look-at toward LookTarget (never during an action — leave the body pose intact)
            float goalYaw = 0f, goalPitch = 0f;
            // When skipped, the goal is zero, so the head eases back to the clip pose.
            if (LookTarget != null && actionWeight < 0.5f)
            {
                Vector3 headPos = transform.position + Vector3.up * 2.2f;
                // Local space, so the yaw is measured relative to the body's facing. Head height
                // is taken as 2.2 above the root.
                Vector3 toT = transform.InverseTransformDirection(LookTarget.position - headPos);
                float hz = Mathf.Sqrt(toT.x * toT.x + toT.z * toT.z);
                // When the target is nearly straight above or below, the yaw would be unstable, so
                // the goal stays at zero.
                if (hz > 0.05f)
                {
                    goalYaw = Mathf.Clamp(Mathf.Atan2(toT.x, toT.z) * Mathf.Rad2Deg, -75f, 75f);
                    goalPitch = Mathf.Clamp(-Mathf.Atan2(toT.y, hz) * Mathf.Rad2Deg, -35f, 35f);
                }
            }
            lookYaw = Mathf.Lerp(lookYaw, goalYaw, 1f - Mathf.Exp(-6f * dt));
            lookPitch = Mathf.Lerp(lookPitch, goalPitch, 1f - Mathf.Exp(-6f * dt));
            // The neck gets 0.3 of the pitch and 0.35 of the yaw, and the head the rest (0.7 and
            // 0.65), so the total turn equals the goal. The rotation is premultiplied, so it is
            // applied in the parent's frame.
            if (iNeck >= 0) a[iNeck] = Quaternion.Euler(lookPitch * 0.3f, lookYaw * 0.35f, 0f) * a[iNeck];
            if (iHead >= 0) a[iHead] = Quaternion.Euler(lookPitch * 0.7f, lookYaw * 0.65f, 0f) * a[iHead];

            // 6. smooth toward the target pose (snap on the first frame)
            if (first)
            {
                Array.Copy(a, cur, nb);
                hipsCur = hipsA;
                first = false;
            }
            else
            {
                float t = 1f - Mathf.Exp(-30f * dt);
                for (int i = 0; i < nb; i++) cur[i] = Quaternion.Slerp(cur[i], a[i], t);
                hipsCur = Vector3.Lerp(hipsCur, hipsA, t);
            }

            // 7. apply
            for (int i = 0; i < nb; i++) bones[i].localRotation = cur[i];
            bones[iHips].localPosition = hipsCur;

            // 8. drill reveal (global)
            drillScale = Mathf.MoveTowards(drillScale, DrillOut ? 1f : 0f, dt / 0.12f);
            // The scale stays strictly positive and never reaches zero.
            if (iDrill >= 0) bones[iDrill].localScale = Vector3.one * Mathf.Max(drillScale, 0.0001f);
            // Runs after the apply step, so the finger curl overrides the clip pose in proportion
            // to how far the drill is out.
            if (iFingersR >= 0 && drillScale > 0.01f)
                bones[iFingersR].localRotation = Quaternion.Slerp(bones[iFingersR].localRotation,
                    Quaternion.Euler(0f, 0f, -80f), drillScale);
            // The clipboard is shown only while the greet overlay is requested.
            bool greeting = overlay != null && overlay.Name == "greet" && overlayTarget > 0f;
            clipboardScale = Mathf.MoveTowards(clipboardScale, greeting ? 1f : 0f, dt / 0.15f);
            if (iClipboard >= 0) bones[iClipboard].localScale = Vector3.one * Mathf.Max(clipboardScale, 0.0001f);
            // 2400 degrees per second at full spin. The angle wraps every 10 turns to keep float
            // precision.
            bitAngle += DrillSpin * 2400f * dt;
            if (bitAngle > 3600f) bitAngle -= 3600f;
            if (iBit >= 0) bones[iBit].localRotation = Quaternion.Euler(0f, bitAngle, 0f);
        }
    }
}
