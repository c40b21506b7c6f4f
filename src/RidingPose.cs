/*
 * Poses a character's skeleton each frame after animation, choosing a riding pose or an on-foot
 * pose from the states of two entity state machines. Every frame restores the rest pose captured
 * in Start, then layers clips sampled through OriginalAnimation onto named bones, plus computed
 * leg bends for jumps and landings. On foot, GroundPose stacks a gun idle base, directional walk
 * blending and jump bending, then lets evade, bike launch, spree and weapon states override in
 * that order. CurrentPose, JumpPhase, MoveDirection, SprintGait and Lean expose the result, and
 * most clips load the first time they are needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace BravaRio
{
    public sealed class RidingPose : MonoBehaviour
    {
        public OriginalModel model;
        public EntityStateMachine machine;
        /// <summary>
        /// Riding clips: neutral is the base loop, and left or right is layered on top, weighted by
        /// the size of Lean.
        /// </summary>
        OriginalAnimation neutral, left, right;
        Dictionary<string, Transform> map;
        /// <summary>
        /// Rest-pose transforms captured once in Start, indexed in the same order as model.bones so
        /// ResetPose can restore them.
        /// </summary>
        Vector3[] positions, scales; Quaternion[] rotations;
        bool wasRiding;
        float age;
        /// <summary>
        /// Starts at 1 so the landing curve in ApplyJump, which only acts while this is under 0.24,
        /// does not play on the first grounded frames.
        /// </summary>
        float landingAge = 1f;
        public float Lean { get; private set; }
        Vector3 lastForward;
        OriginalAnimation[] groundWalk;
        OriginalAnimation evadeClip, spreeIdle, chargeStart, chargeLoop;
        /// <summary>
        /// Bones outside the spine subtree; the directional walk clips write only here, so
        /// upper-body layers and legs stay independent.
        /// </summary>
        Dictionary<string, Transform> lowerMap;
        OriginalAnimation gunIdle, gunAim, recoilA, recoilB;
        EntityStateMachine weaponMachine; Dictionary<string, Transform> upperMap; CharacterMotor motor;
        /// <summary>
        /// stride is an unbounded walk-cycle counter whose fractional part is the clip phase;
        /// moveBlend is the 0..1 weight of walking versus standing.
        /// </summary>
        float stride, moveBlend;
        public int MoveDirection { get; private set; }
        public string CurrentPose { get; private set; }
        public bool SprintGait { get; private set; }
        OriginalAnimation spreeRush, spreePrepare, spreeFire;
        OriginalAnimation bikeMount, bikeAirLaunch, bikeGroundLaunch, bikeHover, executionRecoil;
        Vector3 previousBodyPosition;
        /// <summary>
        /// False until the first ground frame has stored previousBodyPosition, so that frame reads
        /// no movement instead of a jump from the origin.
        /// </summary>
        bool measuredPosition;
        bool groundKnown, previousGrounded;
        float airAge, airBlend;
        public string JumpPhase { get; private set; }

        void Start()
        {
            // Keyed by bone name; ToDictionary throws if two bones share a name.
            map = model.bones.ToDictionary(b => b.name, b => b);
            positions = model.bones.Select(b => b.localPosition).ToArray();
            scales = model.bones.Select(b => b.localScale).ToArray();
            rotations = model.bones.Select(b => b.localRotation).ToArray();
            string assets = Path.Combine(Plugin.Assets, "animations");
            neutral = OriginalAnimation.Load(Path.Combine(assets, "000000019FB3.owanimclip"));
            left = OriginalAnimation.Load(Path.Combine(assets, "000000019FC3.owanimclip"));
            right = OriginalAnimation.Load(Path.Combine(assets, "000000019FC4.owanimclip"));
            bikeMount = OriginalAnimation.Load(Path.Combine(assets, "000000019FB2.owanimclip"));
            bikeAirLaunch = OriginalAnimation.Load(Path.Combine(assets, "00000001A7D6.owanimclip"));
        }

        /// <summary>
        /// Writes the cached rest transforms back onto every bone, so clips sampled afterwards
        /// start from the same base each frame instead of stacking on last frame's result.
        /// </summary>
        void ResetPose()
        {
            for (int i = 0; i < model.bones.Length; i++) { var bone = model.bones[i]; bone.localPosition = positions[i]; bone.localRotation = rotations[i]; bone.localScale = scales[i]; }
        }

        void GroundPose()
        {
            // Loaded on the first ground frame; First throws if the body has no state machine
            // named Weapon.
            if (gunIdle == null)
            {
                string assets = Path.Combine(Plugin.Assets, "animations");
                gunIdle = OriginalAnimation.Load(Path.Combine(assets, "000000019DA0.owanimclip"));
                gunAim = OriginalAnimation.Load(Path.Combine(assets, "000000019DA0.owanimclip"));
                recoilA = OriginalAnimation.Load(Path.Combine(assets, "00000001A591.owanimclip"));
                recoilB = OriginalAnimation.Load(Path.Combine(assets, "00000001A592.owanimclip"));
                weaponMachine = machine.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            }
            if (upperMap == null)
            {
                motor = machine.GetComponent<CharacterMotor>();
                // upperMap is this bone plus every descendant; ApplyLocomotion builds lowerMap as
                // its complement, so this must exist before the first ApplyLocomotion call.
                var spine = map["bone_0003"];
                upperMap = map.Where(pair => pair.Value == spine || pair.Value.IsChildOf(spine)).ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            Vector3 currentBodyPosition = machine.transform.position;
            Vector3 observedMovement = measuredPosition ? currentBodyPosition - previousBodyPosition : Vector3.zero;
            previousBodyPosition = currentBodyPosition;
            measuredPosition = true;
            // Horizontal speed from real displacement, guarding against a zero frame time; moving
            // 1 unit in a 1/60 s frame reads 60, which the next line caps at 30.
            float observedSpeed = new Vector2(observedMovement.x, observedMovement.z).magnitude / Mathf.Max(Time.deltaTime, 0.001f);
            // The larger of motor speed and observed speed wins, so movement the motor does not
            // report still drives the walk.
            float groundSpeed = Mathf.Max(motor ? new Vector2(motor.velocity.x, motor.velocity.z).magnitude : 0f, Mathf.Min(observedSpeed, 30f));
            // Target is full walk at 2 units/s or more (1 unit/s targets 0.5) and 0 when airborne
            // or without a motor, approached at up to 6 per second.
            moveBlend = Mathf.MoveTowards(moveBlend, motor && motor.isGrounded ? Mathf.Clamp01(groundSpeed / 2f) : 0f, Time.deltaTime * 6f);
            var body = machine.GetComponent<CharacterBody>();
            bool sprint = body && body.isSprinting;
            SprintGait = sprint;
            // Cycle rate scales with speed, clamped to 0.4..1.5 times the base: walking at 7
            // units/s advances 1.55 cycles per second; sprinting at 20 advances 2.2 × 1.5 = 3.3.
            stride += Time.deltaTime * (sprint ? 2.2f : 1.55f) * Mathf.Clamp(groundSpeed / (sprint ? 10f : 7f), 0.4f, 1.5f);
            // Base layers in order: rest pose, full-body gun idle, directional legs, then jump
            // bends; the state branches below sample over this.
            ResetPose();
            foreach (var weapon in model.weapons) weapon.enabled = true;
            gunIdle.Sample(map, 0f, 1f, false);
            ApplyLocomotion(sprint);
            ApplyJump();
            var evade = machine.state as EvadeState;
            if (evade != null)
            {
                if (evadeClip == null) evadeClip = OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/00000001AA39.owanimclip"));
                gunIdle.Sample(map, 0f, 1f, false);
                // The first 0.4 s of the evade spans the whole clip, then its last frame holds; at
                // 0.2 s it samples halfway.
                evadeClip.Sample(map, Mathf.Clamp01(evade.AnimationTime / 0.4f) * evadeClip.Duration, 1f, true);
                if (motor && motor.isGrounded)
                {
                    // If the lower foot bone sits below the body's foot position plus 0.12,
                    // bone_0002 is raised by the gap; it is only lifted, not lowered.
                    float footPlant = Mathf.Min(map["bone_005A"].position.y, map["bone_0064"].position.y);
                    float plantCorrection = body.footPosition.y + 0.12f - footPlant;
                    if (plantCorrection > 0f) map["bone_0002"].position += Vector3.up * plantCorrection;
                }
                CurrentPose = "evade-slide";
                // With an ExecutionVolley running on the weapon machine, control falls through to
                // the weapon branches so the charge or release layers over the slide.
                if (!(weaponMachine.state is ExecutionVolley)) return;
            }
            if (machine.state is BikeLaunchState launch)
            {
                if (bikeAirLaunch == null) bikeAirLaunch = OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/00000001A7D6.owanimclip"));
                // Weapons are hidden during the launch; GroundPose re-enables them at the start of
                // each frame.
                foreach (var weapon in model.weapons) weapon.enabled = false;
                if (launch.Airborne)
                {
                    bikeAirLaunch.Sample(map, launch.AnimationTime, 1f, false);
                    CurrentPose = "bike-air-launch";
                    return;
                }
                if (bikeGroundLaunch == null) bikeGroundLaunch = OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/00000001A9B0.owanimclip"));
                bikeGroundLaunch.Sample(map, launch.AnimationTime, 1f, false);
                CurrentPose = "bike-ground-launch";
                return;
            }
            if (machine.state is SpreeState spree)
            {
                if (spreeRush == null)
                {
                    string assets = Path.Combine(Plugin.Assets, "animations");
                    spreeRush = OriginalAnimation.Load(Path.Combine(assets, "00000001A6C6.owanimclip"));
                    spreePrepare = OriginalAnimation.Load(Path.Combine(assets, "00000001A780.owanimclip"));
                    spreeFire = OriginalAnimation.Load(Path.Combine(assets, "00000001A953.owanimclip"));
                }
                if (spree.Phase == SpreePhase.Ready)
                {
                    if (spreeIdle == null) spreeIdle = OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/00000001A8AF.owanimclip"));
                    // Touches only the spine subtree, leaving the legs from locomotion, and holds
                    // the last frame once PhaseAge passes the clip duration.
                    spreeIdle.Sample(upperMap, Mathf.Min(spree.PhaseAge, spreeIdle.Duration), 1f, false);
                    CurrentPose = "spree-ready"; return;
                }
                if (spree.Phase == SpreePhase.Rush) { spreeRush.Sample(map, spree.RushAnimationTime, 1f, false); CurrentPose = spree.RushFiring ? "spree-rush-fire" : "spree-rush"; return; }
                // Outside Ready and Rush, PhaseAge splits at BurstWindup: before it the windup
                // clip plays, after it the fire clip plays from its own start.
                if (spree.PhaseAge < SpreeState.BurstWindup) { spreePrepare.Sample(map, spree.PhaseAge, 1f, false); CurrentPose = "spree-windup"; }
                else { spreeFire.Sample(map, spree.PhaseAge - SpreeState.BurstWindup, 1f, false); CurrentPose = "spree-burst"; }
                return;
            }
            // The recoil clip is picked by firing side and stretched over PoseProgress, layered
            // onto the upper body's held aim frame.
            if (weaponMachine.state is KiraBurst burst) { gunAim.Sample(upperMap, 0f, 1f, false); var recoil = burst.FiringLeft ? recoilB : recoilA; recoil.Sample(upperMap, burst.PoseProgress * recoil.Duration, 1f, true); CurrentPose = burst.FiringLeft ? "fire-left" : "fire-right"; return; }
            if (weaponMachine.state is ExecutionVolley execution)
            {
                gunAim.Sample(upperMap, 0f, 1f, false);
                if (execution.Fired)
                {
                    if (executionRecoil == null) executionRecoil = OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/00000001A9D6.owanimclip"));
                    // Recoil weight stays 1 until ReleaseAge 0.32 and falls linearly to 0 at 0.44;
                    // at 0.38 it is 0.5.
                    float recovery = 1f - Mathf.Clamp01((execution.ReleaseAge - 0.32f) / 0.12f);
                    executionRecoil.Sample(upperMap, execution.ReleaseAge, recovery, true);
                    CurrentPose = "execution-release"; return;
                }
                if (chargeStart == null) { chargeStart = OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/00000001A83B.owanimclip")); chargeLoop = OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/00000001A839.owanimclip")); }
                float charge = execution.ChargeAge;
                // The loop repeats by its duration and fades in over the first 0.12 s of charging;
                // at 0.06 s its weight is 0.5.
                chargeLoop.Sample(upperMap, charge % chargeLoop.Duration, Mathf.Clamp01(charge / 0.12f), false);
                CurrentPose = evade != null ? "evade-execution-charge" : "execution-charge"; return;
            }
            if (weaponMachine.state is GunState) { gunAim.Sample(upperMap, 0f, 1f, false); CurrentPose = "aim"; return; }
            // Fallback with no overriding state: air and landing phases win, then walk or sprint
            // once moveBlend passes 0.1, else idle.
            CurrentPose = JumpPhase != "grounded" ? JumpPhase : moveBlend > 0.1f ? sprint ? "sprint" : "walk" : "idle";
        }

        /// <summary>
        /// Tracks ground contact to set JumpPhase, blending both legs into an air pose and playing
        /// a short dip on landing. It runs after ResetPose and locomotion because it rotates bones
        /// from their current world rotations.
        /// </summary>
        void ApplyJump()
        {
            if (!motor) { JumpPhase = "grounded"; return; }
            bool grounded = motor.isGrounded;
            // A landing counts only after more than 0.08 s airborne and not on the first observed
            // frame; airAge is read here before the next line resets it.
            if (groundKnown && grounded && !previousGrounded && airAge > 0.08f) landingAge = 0f;
            airAge = grounded ? 0f : airAge + Time.deltaTime;
            landingAge += Time.deltaTime; groundKnown = true; previousGrounded = grounded;
            float targetAir = grounded ? 0f : 1f;
            airBlend = Mathf.MoveTowards(airBlend, targetAir, Time.deltaTime * 10f);
            // rise is 0 when falling or still and 1 at an upward speed of 7, moving the air pose
            // from 8° thigh and 17° knee toward 27° and 53°.
            float rise = Mathf.Clamp01(motor.velocity.y / 7f);
            // Half a sine over 0.24 s after touchdown: 0 at contact, peak 1 at 0.12 s, adding up
            // to 12° thigh, 24° knee and a 0.045 drop of bone_0002.
            float impactCurve = grounded ? Mathf.Sin(Mathf.Clamp01(landingAge / 0.24f) * Mathf.PI) : 0f;
            JumpPhase = !grounded ? motor.velocity.y > 0.5f ? "jump-rise" : "jump-fall" : landingAge < 0.24f ? "jump-land" : "grounded";

            Vector3 swingAxis = model.transform.right;
            float thigh = airBlend * Mathf.Lerp(8f, 27f, rise) + impactCurve * 12f;
            float knee = airBlend * Mathf.Lerp(17f, 53f, rise) + impactCurve * 24f;
            BendLeg("bone_0055", "bone_0059", "bone_005A", swingAxis, thigh, knee);
            BendLeg("bone_005F", "bone_0063", "bone_0064", swingAxis, thigh * 0.85f, knee * 0.9f);
            map["bone_0002"].position -= model.transform.up * (impactCurve * 0.045f);
        }

        /// <summary>
        /// Rotates hip, knee and ankle about one world axis by -thigh, +knee and thigh-knee; when
        /// the bones form a parent chain these sum to zero at the ankle, so the foot keeps its
        /// world orientation while the leg folds.
        /// </summary>
        void BendLeg(string hip, string knee, string ankle, Vector3 axis, float thighAngle, float kneeAngle)
        {
            map[hip].rotation = Quaternion.AngleAxis(-thighAngle, axis) * map[hip].rotation;
            map[knee].rotation = Quaternion.AngleAxis(kneeAngle, axis) * map[knee].rotation;
            map[ankle].rotation = Quaternion.AngleAxis(thighAngle - kneeAngle, axis) * map[ankle].rotation;
        }

        /// <summary>
        /// Blends the eight directional walk clips on the lower body by the angle of velocity from
        /// facing, all sharing one stride phase so neighbouring clips stay in step.
        /// </summary>
        void ApplyLocomotion(bool sprint)
        {
            if (groundWalk == null)
            {
                // Eight clips at 45° steps in the order the direction angle indexes them; each id
                // is left-padded with zeros to 12 characters.
                string[] ids = { "1A367", "1A2DD", "1A2EC", "1A349", "1A347", "1A348", "1A39F", "1A2DF" };
                groundWalk = ids.Select(id => OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/" + id.PadLeft(12, '0') + ".owanimclip"))).ToArray();
                lowerMap = map.Where(pair => !upperMap.ContainsKey(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            Vector3 velocity = motor ? motor.velocity : Vector3.zero;
            var direction = machine.GetComponent<CharacterDirection>();
            Vector3 heading = direction ? direction.forward : machine.transform.forward;
            Vector3 strafe = Vector3.Cross(Vector3.up, heading).normalized;
            // Angle of velocity from heading, rising toward the negative strafe side and wrapped
            // to 0..360; zero velocity gives 0.
            float relative = Mathf.Atan2(-Vector3.Dot(velocity, strafe), Vector3.Dot(velocity, heading)) * Mathf.Rad2Deg;
            if (relative < 0f) relative += 360f;
            // At 100° span is 2.22: clip 2 plays at full power, clip 3 at power × 0.22, and
            // MoveDirection rounds to 2; at 350° the second clip wraps to index 0.
            float span = relative / 45f; int first = Mathf.FloorToInt(span) % 8, second = (first + 1) % 8; float fraction = span - Mathf.Floor(span);
            MoveDirection = Mathf.RoundToInt(span) % 8;
            float power = moveBlend * (sprint ? 1f : 0.72f);
            groundWalk[first].Sample(lowerMap, stride % 1f * groundWalk[first].Duration, power, false);
            if (fraction > 0.001f) groundWalk[second].Sample(lowerMap, stride % 1f * groundWalk[second].Duration, power * fraction, false);
        }

        void LateUpdate()
        {
            // Does nothing until Start has loaded the riding clips, or while the state machine is
            // missing.
            if (neutral == null || !machine) return;
            if (!(machine.state is JoyrideState))
            {
                // Leaving the ride clears lean and restarts age, so the next ride opens with the
                // mount clip and re-seeds lastForward.
                wasRiding = false; age = 0f; Lean = 0f;
                GroundPose();
                return;
            }

            CurrentPose = "ride";
            foreach (var weapon in model.weapons) weapon.enabled = false;
            var direction = machine.GetComponent<CharacterDirection>();
            Vector3 forward = direction ? direction.forward : machine.transform.forward;
            forward.y = 0; forward.Normalize();
            if (!wasRiding) lastForward = forward;
            // Signed yaw change since last frame in radians, its sign taken from the vertical
            // cross component; the first riding frame measures zero because lastForward was just
            // set.
            float turn = Mathf.Atan2(Vector3.Cross(lastForward, forward).y, Vector3.Dot(lastForward, forward));
            // Turn rate in rad/s scaled so 3.5 rad/s gives full lean; turning 0.035 rad in a 1/60
            // s frame is 2.1 rad/s, a target of 0.6.
            float target = Mathf.Clamp(turn / Mathf.Max(Time.deltaTime, 0.001f) / 3.5f, -1f, 1f);
            // Frame-rate independent smoothing: each frame closes 1 − e^(−10·dt) of the gap, about
            // 15% at 60 fps.
            Lean = Mathf.Lerp(Lean, target, 1f - Mathf.Exp(-10f * Time.deltaTime));
            lastForward = forward;

            wasRiding = true;
            age += Time.deltaTime;
            ResetPose();

            var joy = (JoyrideState)machine.state;
            // Charging shows the hover clip ahead of mount and lean poses, holding its last frame
            // once ChargeAge passes the duration.
            if (joy.Charging)
            {
                if (bikeHover == null) bikeHover = OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/00000001A7D4.owanimclip"));
                bikeHover.Sample(map, Mathf.Min(joy.ChargeAge, bikeHover.Duration), 1f, false);
                CurrentPose = "bike-air-charge";
                return;
            }
            if (bikeMount == null) bikeMount = OriginalAnimation.Load(Path.Combine(Plugin.Assets, "animations/000000019FB2.owanimclip"));
            // The mount clip plays from the start of each ride; age keeps counting afterwards, so
            // the loops below continue on the same clock.
            if (age < bikeMount.Duration)
            {
                bikeMount.Sample(map, age, 1f, false);
                CurrentPose = "bike-mount";
                return;
            }
            neutral.Sample(map, age % neutral.Duration, 1f, false);
            // Negative Lean picks the left clip, weighted by the lean magnitude, so straight
            // riding shows neutral alone.
            var turning = Lean < 0f ? left : right;
            turning.Sample(map, age % turning.Duration, Mathf.Abs(Lean), false);
        }
    }
}
