/*
 * Runs a timed special skill as a chain of states and adds the hooks and helpers around it.
 * SpreeState cycles between a Ready phase that reads primary or secondary input and a Rush or
 * Burst volley of eight damage pulses. Each change builds a fresh SpreeState that carries the
 * phase, use count, remaining time and aim direction. SpreeSkillGate patches
 * GenericSkill.ExecuteIfReady so this character's skills are blocked while certain states run on
 * the Body machine. OriginalAnimation loads, validates and caches a binary bone-track file and
 * samples it onto transforms, and OriginalAudio counts the shots its mixer reports as played.
 */
using EntityStates;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace BravaRio
{
    public sealed class SpreeState : GunState
    {
        /// <summary>
        /// These are set in the initializer by whoever creates the state and are synced by
        /// OnSerialize. Uses counts volleys begun, so it is 1 during the first Rush or Burst.
        /// </summary>
        public SpreePhase Phase; public int Uses; public Vector3 Direction;
        /// <summary>
        /// This is the time left in the whole spree, not in this phase. Transition subtracts this
        /// state's fixedAge, so 2 s in Ready followed by a Rush that ends at about 1.05 s leaves 8
        /// → 6 → 4.95.
        /// </summary>
        public float Remaining = 8f;
        public const float SearchRadius = 18f, PulseDamageCoefficient = 2f, PulseProcCoefficient = .5f;
        public const int PulseCount = 8;
        public const float RushTravelDuration = .35f, RushDistance = 36f, RushFireDuration = 44f / 60f,
            AttackDuration = 65f / 60f, BurstDuration = 38f / 60f, BurstWindup = .5f;
        public bool RushFiring => Phase == SpreePhase.Rush && fixedAge >= RushTravelDuration;
        /// <summary>
        /// Rush fires from 0.35 s to about 1.083 s. Burst waits 0.5 s and then fires until about
        /// 1.133 s.
        /// </summary>
        public bool IsFiring => Phase == SpreePhase.Rush && fixedAge >= RushTravelDuration && fixedAge < AttackDuration ||
            Phase == SpreePhase.Burst && fixedAge >= BurstWindup && fixedAge < BurstWindup + BurstDuration;
        /// <summary>
        /// The 0.35 s of travel is squeezed into the first 16/60 s of animation time, after which
        /// time advances one-to-one. At 0.5 s this gives 16/60 + 0.15.
        /// </summary>
        public float RushAnimationTime => fixedAge < RushTravelDuration ? fixedAge / RushTravelDuration * (16f / 60f) :
            16f / 60f + (fixedAge - RushTravelDuration);
        public float PhaseAge => fixedAge;
        public bool FireSoundPlayed { get; private set; }
        public int RushCount => Uses;
        public static int DamagePulses;
        public const float ActivationHoverDuration = .6f;
        /// <summary>
        /// Gravity is zeroed for the airborne activation hover or for a whole Rush or Burst.
        /// suspendedGravity marks that savedGravityScale still has to be restored.
        /// </summary>
        float savedGravityScale;
        bool suspendedGravity, activationHover;
        Vector3 rushStart, rushEnd;
        float nextShot;
        int attackGroups;
        public override void OnEnter()
        {
            base.OnEnter();
            // The hover applies only to the first Ready phase of a spree entered in midair. It
            // holds the body level for up to 0.6 s instead of letting it drop.
            activationHover = Phase == SpreePhase.Ready && Uses == 0 && characterMotor && !characterMotor.isGrounded;
            if (activationHover)
            {
                savedGravityScale = characterMotor.gravityScale;
                characterMotor.gravityScale = 0f;
                suspendedGravity = true;
                var velocity = characterMotor.velocity; velocity.y = 0; characterMotor.velocity = velocity;
            }
            // Rush and Burst pin the body. FixedUpdate keeps clearing velocity and root motion on
            // every peer, so only the authority's rush travel and firing strafe, added afterwards,
            // can move it.
            if (Phase != SpreePhase.Ready && characterMotor)
            {
                savedGravityScale = characterMotor.gravityScale;
                characterMotor.gravityScale = 0f;
                suspendedGravity = true;
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }
            if (Phase == SpreePhase.Rush)
            {
                rushStart = transform.position; rushEnd = rushStart + Direction * RushDistance;
                if (isAuthority)
                {
                    Ray aim = GetAimRay();
                    // The range adds the aim-origin-to-core distance so that the 36 m is measured
                    // from the body. A world hit pulls the end back to the hit point, 0.15 off the
                    // surface and raised by the foot-to-transform offset, and the result is still
                    // capped at 36 m from rushStart.
                    float range = RushDistance + Vector3.Distance(aim.origin, characterBody.corePosition);
                    if (Physics.Raycast(aim, out var hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        rushEnd = rushStart + Vector3.ClampMagnitude(hit.point + hit.normal * .15f + (transform.position - characterBody.footPosition) - rushStart, RushDistance);
                }
            }
            StartAimMode(Remaining, false);
            characterBody.isSprinting = false;
            // Returns every state machine named Weapon to its main state, so a weapon skill that
            // is in progress stops when the spree takes over.
            if (isAuthority) foreach (var machine in gameObject.GetComponents<EntityStateMachine>()) if (machine.customName == "Weapon") machine.SetNextStateToMain();
            if (Phase == SpreePhase.Ready && Uses == 0)
            {
                OriginalSoundMixer.Skill(3, transform.position);
                OriginalSoundMixer.Skill(7, transform.position);
            }
        }
        void Transition(SpreePhase phase, int uses)
        {
            // A new instance resets per-phase fields such as attackGroups, nextShot and the
            // gravity flags, while the four public fields carry over.
            outer.SetNextState(new SpreeState { Phase = phase, Uses = uses, Remaining = Remaining - fixedAge, Direction = GetAimRay().direction.normalized });
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (activationHover && characterMotor)
            {
                if (fixedAge >= ActivationHoverDuration || characterMotor.isGrounded)
                {
                    characterMotor.gravityScale = savedGravityScale;
                    suspendedGravity = false;
                    activationHover = false;
                }
                else
                {
                    var velocity = characterMotor.velocity; velocity.y = 0; characterMotor.velocity = velocity;
                }
            }
            if (Phase != SpreePhase.Ready && characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.rootMotion = Vector3.zero;
            }
            if (IsFiring && !FireSoundPlayed) { FireSoundPlayed = true; OriginalSoundMixer.Skill(4, transform.position); }
            if (!isAuthority) return;
            Vector3 aim = GetAimRay().direction; aim.y = 0;
            if (characterDirection && aim.sqrMagnitude > .001f)
            {
                characterDirection.moveVector = Vector3.zero;
                characterDirection.forward = aim.normalized;
            }
            // With a single stock, resetting the stopwatch on every tick keeps the special from
            // recharging during the spree.
            if (skillLocator.special.maxStock <= 1) skillLocator.special.rechargeStopwatch = 0f;
            // Only Ready checks the timer, so the timer does not cut off a Rush or Burst that
            // starts near the end.
            if (Phase == SpreePhase.Ready && fixedAge >= Remaining) { outer.SetNextStateToMain(); return; }
            if (Phase == SpreePhase.Ready)
            {
                Vector3 move = inputBank.moveVector; move.y = 0;
                characterMotor.rootMotion += Vector3.ClampMagnitude(move, 1f) * (moveSpeedStat * .8f * Time.fixedDeltaTime);
                // This lockout lasts 0.15 s on the first Ready and 0.1 s afterwards, so a button
                // still held from the last press does not instantly start the next volley.
                // Secondary wins if both buttons are held.
                if (fixedAge < (Uses == 0 ? .15f : .1f)) return;
                if (inputBank.skill2.down) Transition(SpreePhase.Burst, Uses + 1);
                else if (inputBank.skill1.down) Transition(SpreePhase.Rush, Uses + 1);
                return;
            }
            float firingStart = Phase == SpreePhase.Rush ? RushTravelDuration : BurstWindup;
            float duration = Phase == SpreePhase.Rush ? AttackDuration : firingStart + BurstDuration;
            if (Phase == SpreePhase.Rush)
            {
                characterMotor.velocity = Vector3.zero;
                // Each tick moves the body to the interpolated point. The one-tick-back test lets
                // one extra tick run past 0.35 s, where the clamp places the body exactly on
                // rushEnd.
                if (fixedAge - Time.fixedDeltaTime < RushTravelDuration)
                    characterMotor.rootMotion += Vector3.Lerp(rushStart, rushEnd, Mathf.Clamp01(fixedAge / RushTravelDuration)) - transform.position;
            }
            if (IsFiring)
            {
                Vector3 move = inputBank.moveVector; move.y = 0;
                characterMotor.rootMotion += Vector3.ClampMagnitude(move, 1f) * moveSpeedStat * .25f * Time.fixedDeltaTime;
            }
            float fireInterval = Phase == SpreePhase.Rush ? RushFireDuration : BurstDuration;
            // Pulses are spaced fireInterval/8 apart starting at firingStart, and each one lands
            // on the first fixed tick at or after its time. A Rush pulses at 0.35 s and then every
            // ≈0.092 s, with the eighth near 0.99 s. A Burst pulses from 0.5 s every ≈0.079 s,
            // with the eighth near 1.05 s.
            if (fixedAge >= firingStart && fixedAge - firingStart >= nextShot && attackGroups < PulseCount)
            {
                attackGroups++;
                nextShot = attackGroups * fireInterval / PulseCount;
                DamagePulses++;
                FireSpreePulse(attackGroups);
                if (!OriginalAudio.Ready) Util.PlaySound("Play_commando_M1", gameObject);
            }
            // After all eight pulses and within 0.06 s of the phase length, the third volley ends
            // the spree. Earlier volleys return to Ready with the same Uses, and the next input
            // raises it by one.
            if (attackGroups >= PulseCount && fixedAge >= duration - .06f)
            {
                if (Uses >= 3) outer.SetNextStateToMain();
                else Transition(SpreePhase.Ready, Uses);
            }
        }
        public override void OnExit()
        {
            if (suspendedGravity && characterMotor) characterMotor.gravityScale = savedGravityScale;
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        /// <summary>
        /// The field order must match OnDeserialize. Phase is written as a byte, so SpreePhase
        /// values must fit in 0–255.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)Phase); w.Write(Uses); w.Write(Remaining); w.Write(Direction); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Phase = (SpreePhase)r.ReadByte(); Uses = r.ReadInt32(); Remaining = r.ReadSingle(); Direction = r.ReadVector3(); }
    }
    [HarmonyLib.HarmonyPatch(typeof(RoR2.GenericSkill), "ExecuteIfReady")]
    public static class SpreeSkillGate
    {
        /// <summary>
        /// Returning false with __result set to false skips the original and reports the skill as
        /// not fired. SpreeState, or a BikeLaunchState whose CanAct is false, blocks every skill,
        /// which leaves primary and secondary free for SpreeState to read straight from the input
        /// bank. JoyrideState blocks only primary and secondary.
        /// </summary>
        static bool Prefix(RoR2.GenericSkill __instance, ref bool __result)
        {
            var body = __instance.GetComponent<RoR2.CharacterBody>();
            if (!body || body.baseNameToken != "OBBEVAN_NAME") return true;
            foreach (var machine in body.GetComponents<RoR2.EntityStateMachine>())
            {
                if (machine.customName != "Body") continue;
                if ((machine.state is SpreeState) || ((machine.state as BikeLaunchState)?.CanAct == false)) { __result = false; return false; }
                if (machine.state is JoyrideState && (__instance == body.skillLocator.primary || __instance == body.skillLocator.secondary)) { __result = false; return false; }
            }
            return true;
        }
        /// <summary>
        /// After a successful primary or secondary activation, a BikeLaunchState that allows action
        /// is sent back to main, so firing cancels it.
        /// </summary>
        static void Postfix(RoR2.GenericSkill __instance, bool __result)
        {
            if (!__result) return;
            var body = __instance.GetComponent<RoR2.CharacterBody>();
            if (!body || body.baseNameToken != "OBBEVAN_NAME") return;
            if (__instance != body.skillLocator.primary && __instance != body.skillLocator.secondary) return;
            foreach (var machine in body.GetComponents<RoR2.EntityStateMachine>())
                if (machine.customName == "Body" && (machine.state as BikeLaunchState)?.CanAct == true) machine.SetNextStateToMain();
        }
    }
    /// <summary>
    /// Holds one decoded file as per-bone key tracks. Kind 0 sets position, kind 1 sets rotation
    /// from four floats, and kind 2 sets scale.
    /// </summary>
    public sealed class OriginalAnimation
    {
        public float fps; public int frameCount; public float Duration => (frameCount - 1) / fps;
        sealed class Track { public string bone; public int kind; public int[] frames; public Vector4[] values; }
        readonly List<Track> tracks = new List<Track>();
        /// <summary>
        /// The cache is keyed by the path string as given. A load that throws caches nothing, so a
        /// bad file is reopened and rejected again on every call.
        /// </summary>
        static readonly Dictionary<string, OriginalAnimation> cache = new Dictionary<string, OriginalAnimation>();
        public static OriginalAnimation Load(string path)
        {
            if (cache.TryGetValue(path, out var cached)) return cached;
            var animation = new OriginalAnimation();
            using (var r = new System.IO.BinaryReader(System.IO.File.OpenRead(path)))
            {
                // The file layout is two uint16 version fields, the bone count, fps and frame
                // count, then per bone a length-prefixed name and up to three tracks. Each track
                // holds a kind, a key count, a width and then the keys, each one int frame
                // followed by width floats.
                if (r.ReadUInt16() != 2 || r.ReadUInt16() != 0) throw new System.IO.InvalidDataException("Animation version");
                int boneCount = r.ReadInt32(); animation.fps = r.ReadSingle(); animation.frameCount = r.ReadInt32();
                if (boneCount < 1 || boneCount > 2048 || animation.fps <= 0 || animation.fps > 1000 || animation.frameCount < 1)
                    throw new System.IO.InvalidDataException("Animation header");
                for (int c = 0; c < boneCount; c++)
                {
                    string bone = r.ReadString(); int count = r.ReadInt32();
                    if (count < 0 || count > 3) throw new System.IO.InvalidDataException("Track count");
                    for (int i = 0; i < count; i++)
                    {
                        var track = new Track { bone = bone, kind = r.ReadInt32() }; int keys = r.ReadInt32(); int width = r.ReadInt32();
                        // Width must be 4 for rotation and 3 otherwise. Key counts above 100000
                        // are refused before any array is allocated.
                        if (track.kind < 0 || track.kind > 2 || width != (track.kind == 1 ? 4 : 3) || keys < 0 || keys > 100000)
                            throw new System.IO.InvalidDataException("Track layout");
                        track.frames = new int[keys]; track.values = new Vector4[keys];
                        for (int k = 0; k < keys; k++)
                        {
                            track.frames[k] = r.ReadInt32();
                            if (track.frames[k] < 0 || track.frames[k] >= animation.frameCount) throw new System.IO.InvalidDataException("Frame range");
                            Vector4 value = Vector4.zero;
                            for (int w = 0; w < width; w++) { value[w] = r.ReadSingle(); if (float.IsNaN(value[w]) || float.IsInfinity(value[w])) throw new System.IO.InvalidDataException("Nonfinite track"); }
                            track.values[k] = value;
                        }
                        System.Array.Sort(track.frames, track.values); animation.tracks.Add(track);
                    }
                }
                if (r.BaseStream.Position != r.BaseStream.Length) throw new System.IO.InvalidDataException("Trailing animation bytes");
            }
            cache[path] = animation;
            return animation;
        }
        public int Sample(Dictionary<string, Transform> bones, float seconds, float weight = 1f, bool additive = false)
        {
            int count = 0;
            // The clamp makes negative times hold frame 0 and times past the end hold the last
            // frame.
            float frame = Mathf.Clamp(seconds * fps, 0f, frameCount - 1);
            weight = Mathf.Clamp01(weight);
            foreach (var track in tracks)
            {
                if (!bones.TryGetValue(track.bone, out var bone) || track.frames.Length == 0) continue;
                count++;
                // The search finds the first key at or after ceil(frame), and the value blends
                // from the key before it. With keys 0, 10, 20 and frame 12.5, the search for 13
                // gives index 2, previous is 1 and t = 0.25. At or past the last key, previous
                // becomes i and t = 0, so the sample holds that key, and before the first key both
                // indices are 0.
                int lowerBound = System.Array.BinarySearch(track.frames, (int)System.Math.Ceiling(frame));
                if (lowerBound < 0) lowerBound = ~lowerBound;
                int i = System.Math.Min(lowerBound, track.frames.Length - 1);
                int previous = System.Math.Max(0, i - 1);
                if (frame >= track.frames[i]) previous = i;
                float t = track.frames[previous] == track.frames[i] ? 0 : Mathf.Clamp01((frame - track.frames[previous]) / (track.frames[i] - track.frames[previous]));
                var valueA = track.values[previous]; var valueB = track.values[i];
                if (track.kind == 1)
                {
                    // Both keys are renormalized before the slerp. Additive mode composes a
                    // weighted rotation onto the current one, and otherwise the current rotation
                    // slerps toward the sample by weight.
                    var q = Quaternion.Slerp(new Quaternion(valueA.x, valueA.y, valueA.z, valueA.w).normalized,
                        new Quaternion(valueB.x, valueB.y, valueB.z, valueB.w).normalized, t);
                    bone.localRotation = additive ? bone.localRotation * Quaternion.Slerp(Quaternion.identity, q, weight) :
                        Quaternion.Slerp(bone.localRotation, q, weight);
                }
                else
                {
                    var value = Vector4.Lerp(valueA, valueB, t); var vector = new Vector3(value.x, value.y, value.z);
                    // Additive position adds the weighted offset, and additive scale multiplies by
                    // a weighted factor that starts from one. Non-additive modes lerp from the
                    // current value toward the sample.
                    if (track.kind == 0) bone.localPosition = additive ? bone.localPosition + vector * weight : Vector3.Lerp(bone.localPosition, vector, weight);
                    else bone.localScale = additive ? Vector3.Scale(bone.localScale, Vector3.Lerp(Vector3.one, vector, weight)) : Vector3.Lerp(bone.localScale, vector, weight);
                }
            }
            // The count is of tracks applied, not bones, so a bone with both rotation and position
            // tracks adds two.
            return count;
        }
    }
    /// <summary>
    /// PlayedShots rises only when the mixer reports the shot as played, while LastLeft is updated
    /// on every call.
    /// </summary>
    public sealed class OriginalAudio : MonoBehaviour
    {
        public int PlayedShots { get; private set; }
        public bool LastLeft { get; private set; }
        public static bool Ready => OriginalSoundMixer.Ready;
        public void Shot(bool left)
        {
            LastLeft = left;
            if (OriginalSoundMixer.Play(left, transform.position)) PlayedShots++;
        }
    }
}
