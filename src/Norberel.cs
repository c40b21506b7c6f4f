/*
 * Implements a vehicle ability in which a character rides, launches its bike as a projectile, and
 * then recovers. BikeInput keeps the bike equipment in the body's equipment slot and starts
 * JoyrideState through Mount. JoyrideState steers the body on the authority and may replace itself
 * with a charging copy while airborne. It then hands over to BikeLaunchState, whose server side
 * spawns the projectile and passes it to BikeFlight.Initialize. BikeFlight moves the projectile on
 * the server each fixed step, uses Sweep to stop at walls or enemies, and explodes. The other
 * classes toggle bike renderers, build trimmed meshes and cutout materials, and recolor effects
 * for skin index 7.
 */
using BepInEx;
using EntityStates;
using EntityStates.Huntress;
using HarmonyLib;
using R2API;
using KinematicCharacterController;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace BravaRio
{
    /// <summary>
    /// Start adds BikeContactDamage when it is absent and caches the body and the state machine
    /// named "Body"; LINQ First throws if no machine has that name.
    /// </summary>
    public sealed class BikeInput : MonoBehaviour
    {
        /// <summary>
        /// Set only by RequestRelease, cleared by JoyrideState.OnEnter, and read by
        /// JoyrideState.FixedUpdate to force a launch.
        /// </summary>
        public bool releaseRequested = false;
        CharacterBody body;
        EntityStateMachine machine;
        void Start()
        {
            if (!GetComponent<BikeContactDamage>()) gameObject.AddComponent<BikeContactDamage>();
            body = GetComponent<CharacterBody>(); machine = GetComponents<EntityStateMachine>().First(m => m.customName == "Body"); EnsureEquipment();
        }
        void FixedUpdate() => EnsureEquipment();
        /// <summary>
        /// Runs only on the server and runs again every fixed step, so the slot at
        /// EquipmentLocation.zero is restored whenever it holds another equipment; it writes only
        /// when the index differs, and stops early while the bike equipment is unset or None.
        /// </summary>
        void EnsureEquipment()
        {
            if (!NetworkServer.active || !body || !body.inventory || !Plugin.BikeEquipment || Plugin.BikeEquipment.equipmentIndex == EquipmentIndex.None) return;
            EquipmentLocation l = EquipmentLocation.zero;
            if (body.inventory.GetEquipmentIndex(ref l) != Plugin.BikeEquipment.equipmentIndex) body.inventory.SetEquipmentIndex(Plugin.BikeEquipment.equipmentIndex, ref l);
        }
        public void Activate()
        {
            if (body && body.equipmentSlot) body.equipmentSlot.ExecuteIfReady();
        }
        /// <summary>
        /// Refuses while dead or while already in SpreeState, BikeLaunchState or JoyrideState, so a
        /// ride cannot restart itself; the result is whatever SetInterruptState reports at Skill
        /// priority.
        /// </summary>
        public bool Mount()
        {
            if (!body || !body.healthComponent.alive || !machine || machine.state is SpreeState || machine.state is BikeLaunchState || machine.state is JoyrideState) return false;
            return machine.SetInterruptState(new JoyrideState(), InterruptPriority.Skill);
        }
        /// <summary>
        /// Only flags the request while riding; the launch happens on the state's next authority
        /// step, and only once Elapsed exceeds 0.2 s.
        /// </summary>
        public bool RequestRelease()
        {
            if (machine && machine.state is JoyrideState)
            {
                releaseRequested = true;
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// One ride can span two instances, the plain ride and a charging copy made when skill1 is held
    /// in the air; the copy receives forward, speed, yaw and elapsed time through its initializer,
    /// so motion and timers carry over.
    /// </summary>
    public sealed class JoyrideState : BaseSkillState
    {
        float driveSpeed = 8f;
        public float DriveSpeed => driveSpeed;
        public float ChargeAge => chargeAge;
        public float LaunchCharge => charge;
        public bool Charging => charging;

        /// <summary>
        /// Charge fills over 0.75 s (chargeAge / 0.75), so at this limit it has been full for
        /// another 0.75 s before a launch is forced.
        /// </summary>
        public const float MaxAirChargeDuration = 1.5f;
        public const float SteeringDegreesPerSecond = 55f;
        public const float CrawlSpeed = 4f;
        public const float BrakeDeceleration = 14f;
        float steeringYaw = 0f;
        /// <summary>
        /// For example, a charging copy created at Elapsed 0.9 s has rideAgeOffset 0.9, so at its
        /// own fixedAge 0.3 Elapsed reads 1.2 and the 0.2 s grace period is not repeated.
        /// </summary>
        public float Elapsed => rideAgeOffset + fixedAge;
        float rideAgeOffset = 0f;
        float chargeAge = 0f;
        BikeInput input;
        bool rideSound = false;
        int chargeSoundOwner;
        int mountSoundOwner;
        public override void OnEnter()
        {
            base.OnEnter();
            // The heal is skipped for the charging copy, so switching into charging does not heal
            // a second time.
            if (NetworkServer.active && !charging && healthComponent && healthComponent.alive) healthComponent.Heal(characterBody.maxHealth * ObbevanSustain.MountHealFraction, default(ProcChainMask));
            // Clearing the flag keeps a release left over from an earlier ride from ending this
            // one at once.
            input = GetComponent<BikeInput>(); input.releaseRequested = false;
            chargeSoundOwner = GetHashCode();
            // XOR with a nonzero constant gives a key that always differs from the plain instance
            // ID, which keys the ride loop, so the two sounds can be stopped separately.
            mountSoundOwner = gameObject.GetInstanceID() ^ 0x13572468;
            if (!charging) OriginalSoundMixer.Bike(5, transform.position, mountSoundOwner, false);
            // Only a fresh ride takes its heading from the flattened aim; a charging copy keeps
            // the forward it was given.
            if (isAuthority && !charging) { forward = GetAimRay().direction; forward.y = 0f; forward.Normalize(); }
            StartAimMode(10f);
            // Returns any machine named "Weapon" to its main state when riding begins.
            if (isAuthority) foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>()) if (machine.customName == "Weapon") machine.SetNextStateToMain();
        }
        Vector3 forward;
        bool charging = false;
        float charge = 0f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The ride loop starts once Elapsed reaches 0.3667 s while the game is not paused, and
            // starts again if the mixer no longer tracks its owner; stopping the owner first keeps
            // two loops from overlapping.
            if (!charging && (!rideSound || !OriginalSoundMixer.HasOwner(gameObject.GetInstanceID())) && Elapsed >= 0.3667f && !PauseManager.isPaused && !PauseManager.PauseScreenIsOpen())
            {
                rideSound = true;
                OriginalSoundMixer.StopOwner(gameObject.GetInstanceID());
                OriginalSoundMixer.Bike(6, transform.position, gameObject.GetInstanceID(), true);
            }
            BikeRideVfx vfx = GetComponent<BikeRideVfx>();
            if (!charging && vfx) OriginalSoundMixer.UpdateBikeRate(gameObject.GetInstanceID(), vfx.VisualSpeed);
            // This runs before the authority check, so every peer accumulates charge the same way;
            // OnDeserialize recomputes it from chargeAge.
            if (charging)
            {
                chargeAge += Time.fixedDeltaTime;
                charge = Mathf.Clamp01(chargeAge / 0.75f);
                if (!OriginalSoundMixer.HasOwner(chargeSoundOwner)) OriginalSoundMixer.Bike(8, transform.position, chargeSoundOwner, true);
            }
            // Everything below reads player input, so only the authority moves the body and picks
            // transitions.
            if (!isAuthority) return;

            // A nearly vertical aim flattens to almost zero, so the current forward is used in its
            // place.
            Vector3 aim = GetAimRay().direction; aim.y = 0f; if (aim.sqrMagnitude < 0.01f) aim = forward; aim.Normalize();
            // Cross(up, aim) is the aim's right vector, so steer goes from -1 for full left to +1
            // for full right; brake holds while the stick points more than 0.25 against the aim.
            Vector3 stick = inputBank.moveVector; float steer = Mathf.Clamp(Vector3.Dot(stick, Vector3.Cross(Vector3.up, aim)), -1f, 1f);
            bool brake = Vector3.Dot(stick, aim) < -0.25f;
            // Yaw eases toward ±35° at 55°/s; from 0, full right steering takes 35/55 ≈ 0.64 s to
            // reach its limit.
            steeringYaw = Mathf.MoveTowards(steeringYaw, steer * 35f, SteeringDegreesPerSecond * Time.fixedDeltaTime);
            Vector3 desiredDirection = Quaternion.AngleAxis(steeringYaw, Vector3.up) * aim;
            forward = Vector3.RotateTowards(forward, desiredDirection, 3.5f * Time.fixedDeltaTime, 0f);
            // Speed eases toward 23 at 25 per second, or toward CrawlSpeed at BrakeDeceleration
            // while braking; from the starting 8 it reaches 23 after 0.6 s.
            driveSpeed = Mathf.MoveTowards(driveSpeed, brake ? CrawlSpeed : 23f, (brake ? BrakeDeceleration : 25f) * Time.fixedDeltaTime);
            // The dash condition matches the one that creates the charging copy, so it replaces
            // velocity with a small drift opposite the stick plus 2 upward and drops root motion
            // for as long as charging lasts.
            bool dashing = !characterMotor.isGrounded && inputBank.skill1.down && Elapsed > 0.2f;
            if (dashing) { Vector3 move = -inputBank.moveVector; move.y = 0f; characterMotor.rootMotion = Vector3.zero; characterMotor.velocity = Vector3.ClampMagnitude(move, 1f) * 2.4f + Vector3.up * 2f; }
            else characterMotor.rootMotion += forward * (driveSpeed * Time.fixedDeltaTime);
            if (characterDirection) { characterDirection.moveVector = Vector3.zero; characterDirection.forward = forward; }
            // ForceUnground keeps the motor from snapping back onto the ground on the next step,
            // so the 22 upward velocity takes effect.
            if (inputBank.jump.justPressed && characterMotor.isGrounded) { Vector3 velocity = characterMotor.velocity; velocity.y = 22f; characterMotor.Motor.ForceUnground(0.1f); characterMotor.velocity = velocity; }
            // No transition happens during the first 0.2 s of Elapsed.
            if (Elapsed > 0.2f)
            {
                if (!charging && !characterMotor.isGrounded && inputBank.skill1.down) outer.SetNextState(new JoyrideState { charging = true, rideAgeOffset = Elapsed, forward = forward, driveSpeed = driveSpeed, steeringYaw = steeringYaw });
                else if ((charging && chargeAge >= MaxAirChargeDuration) || input.releaseRequested || (Elapsed >= 6f && !charging) || (characterMotor.isGrounded && inputBank.skill1.down) || (charging && !inputBank.skill1.down))
                {
                    // Launch triggers are full charge time, a release request, 6 s of plain
                    // riding, skill1 pressed on the ground, or skill1 let go while charging;
                    // grounded launches use a flattened direction, airborne ones keep the aim's
                    // pitch.
                    Vector3 direction = GetAimRay().direction.normalized; if (characterMotor.isGrounded) { direction.y = 0f; if (direction.sqrMagnitude < 0.01f) direction = forward; direction.Normalize(); }
                    // Charge is nonzero only from a charging copy. An airborne plain ride, ended
                    // by release or timeout, gives a ballistic drop; an airborne charged launch
                    // flies straight; a grounded launch rolls.
                    outer.SetNextState(new BikeLaunchState { Direction = direction, Charge = charge, Airborne = !characterMotor.isGrounded, Ballistic = !characterMotor.isGrounded && !charging });
                }
            }
        }
        public override void OnExit()
        {
            // The looping mount and charge sounds are state-owned; release both when replaced by a skill or charge change.
            OriginalSoundMixer.StopOwner(mountSoundOwner); OriginalSoundMixer.StopOwner(chargeSoundOwner); OriginalSoundMixer.StopOwner(gameObject.GetInstanceID()); base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
        /// <summary>
        /// Write order must match OnDeserialize exactly; charge itself is not sent but is derived
        /// from chargeAge on read.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(forward); w.Write(charging); w.Write(rideAgeOffset); w.Write(chargeAge); w.Write(driveSpeed); w.Write(steeringYaw); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); forward = r.ReadVector3(); charging = r.ReadBoolean(); rideAgeOffset = r.ReadSingle(); chargeAge = r.ReadSingle(); driveSpeed = r.ReadSingle(); steeringYaw = r.ReadSingle(); charge = Mathf.Clamp01(chargeAge / 0.75f); }
    }
    /// <summary>
    /// Recovery lasts 0.5 s after an airborne straight launch and 0.36 s otherwise; control returns
    /// at 0.5 s or 0.12 s respectively.
    /// </summary>
    public sealed class BikeLaunchState : BaseSkillState
    {
        public Vector3 Direction; public float Charge;
        public bool Airborne;
        public bool Ballistic;
        public float RecoveryDuration => Airborne && !Ballistic ? 0.5f : 0.36f;
        public bool CanAct => fixedAge >= (Airborne && !Ballistic ? 0.5f : 0.12f);
        /// <summary>
        /// Maps the recovery onto clip time: a ground launch covers 0.4667 over 0.36 s, a ballistic
        /// one 0.5 over 0.36 s, and a straight airborne one 0.5 over 0.5 s.
        /// </summary>
        public float AnimationTime => fixedAge * (Airborne ? 0.5f : 0.4666667f) / RecoveryDuration;
        public override void OnEnter()
        {
            // A near-zero direction falls back to the body's facing, or to world forward when
            // there is no character direction.
            base.OnEnter(); if (Direction.sqrMagnitude < 0.01f) Direction = characterDirection ? characterDirection.forward : Vector3.forward; Direction.Normalize(); Charge = Mathf.Clamp01(Charge);
            if (NetworkServer.active && healthComponent.alive)
            {
                // Initialize runs before Spawn, so skinIndex is already set when the initial state
                // is written for clients.
                GameObject shot = UnityEngine.Object.Instantiate(Plugin.BikeProjectile, characterBody.footPosition + Vector3.up * 0.8f, Quaternion.LookRotation(Direction));
                shot.GetComponent<BikeFlight>().Initialize(characterBody, Direction, Charge, Airborne, Ballistic);
                NetworkServer.Spawn(shot);
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); if (!isAuthority) return;
            // Once CanAct holds, the authority walks at moveSpeedStat with the stick clamped to
            // length 1.
            if (CanAct) { Vector3 move = inputBank.moveVector; move.y = 0f; characterMotor.rootMotion += Vector3.ClampMagnitude(move, 1f) * moveSpeedStat * Time.fixedDeltaTime; }
            if (fixedAge >= RecoveryDuration) outer.SetNextStateToMain();
        }
        /// <summary>
        /// Before CanAct, only PrioritySkill or higher can interrupt; after it, anything can.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => CanAct ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(Direction); w.Write(Charge); w.Write(Airborne); w.Write(Ballistic); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); Direction = r.ReadVector3(); Charge = r.ReadSingle(); Airborne = r.ReadBoolean(); Ballistic = r.ReadBoolean(); }
    }
    // Motorcycle projectile with explicit sphere geometry contact.
    public sealed class BikeFlight : NetworkBehaviour
    {
        /// <summary>
        /// Server-side flight state; skinIndex is the only field sent over the network.
        /// </summary>
        Vector3 direction; GameObject attacker; float damage; float age; TeamIndex team; bool exploded;
        bool airborne;
        bool ballistic;
        float speed = 30f;
        float fallSpeed;
        Vector3 flightVelocity;
        int skinIndex;
        public const float CollisionRadius = 0.65f;
        /// <summary>
        /// A disabled sphere of CollisionRadius, shared across instances and used only as the shape
        /// for ComputePenetration; it is made on first use, hidden, and kept across scene loads.
        /// </summary>
        static SphereCollider overlapProbe;
        static SphereCollider OverlapProbe
        {
            get
            {
                if (!overlapProbe)
                {
                    GameObject probeObject = new GameObject("ObbevanBikeOverlapProbe");
                    probeObject.hideFlags = HideFlags.HideAndDontSave;
                    UnityEngine.Object.DontDestroyOnLoad(probeObject);
                    overlapProbe = probeObject.AddComponent<SphereCollider>();
                    overlapProbe.radius = CollisionRadius;
                    overlapProbe.enabled = false;
                }
                return overlapProbe;
            }
        }
        public static int Launches = 0, Explosions = 0; public static float LastCharge = 0f;
        public bool BallisticFlight => ballistic;
        public bool GroundRolling => !airborne;
        public int SkinIndex => skinIndex;
        /// <summary>
        /// Writes skinIndex on every serialization and always reports data written.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState) { writer.Write(skinIndex); return true; }
        public override void OnDeserialize(NetworkReader reader, bool initialState) { skinIndex = reader.ReadInt32(); }
        /// <summary>
        /// Charge scales damage by 1 to 1.25 and speed from 30 to 45; charge 0.5 gives 1.125× owner
        /// damage and speed 37.5.
        /// </summary>
        public void Initialize(CharacterBody owner, Vector3 dir, float charge = 0f, bool air = false, bool gravityDrop = false)
        {
            skinIndex = (int)owner.skinIndex;
            airborne = air; ballistic = air && gravityDrop; direction = dir.normalized;
            attacker = owner.gameObject; damage = owner.damage * Mathf.Lerp(1f, 1.25f, Mathf.Clamp01(charge));
            speed = Mathf.Lerp(30f, 45f, Mathf.Clamp01(charge));
            // A ballistic shot moves horizontally at speed and starts 4 upward plus the owner's
            // vertical velocity clamped to ±8; an owner falling at 12 gives -4.
            if (ballistic)
            {
                direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
                if (direction.sqrMagnitude < 0.01f) direction = owner.characterDirection.forward;
                flightVelocity = direction * speed + Vector3.up * (4f + Mathf.Clamp(owner.characterMotor ? owner.characterMotor.velocity.y : 0f, -8f, 8f));
            }
            LastCharge = charge; team = owner.teamComponent.teamIndex; GetComponent<TeamFilter>().teamIndex = team; Launches++;
            Debug.Log("OBBEVAN BIKE launch id=" + GetInstanceID() + " count=" + Launches + " position=" + transform.position + " direction=" + direction);
        }
        void Start()
        {
            // Headless builds skip the model; the visual sits 0.3 below the collision sphere's
            // center.
            if (Application.isBatchMode) return;
            GameObject visual = new GameObject("MotorcycleVisual"); visual.transform.SetParent(transform, false); visual.transform.localPosition = Vector3.down * (CollisionRadius - 0.35f);
            OriginalModel.AttachBike(visual.transform, skinIndex);
        }
        void FixedUpdate()
        {
            // Only the server simulates, and the exploded flag stops further steps after
            // destruction is requested.
            if (!NetworkServer.active || exploded) return;
            age += Time.fixedDeltaTime;
            bool landed = false;
            float displacement = speed * Time.fixedDeltaTime;
            Vector3 stepTravel = direction * displacement;
            // Gravity is integrated into flightVelocity; while descending, the nearest walkable
            // hit (normal.y > 0.35) along the step ends the fall, and the step is cut to that
            // contact plus 0.15 along its normal.
            if (ballistic)
            {
                flightVelocity += Physics.gravity * Time.fixedDeltaTime;
                stepTravel = flightVelocity * Time.fixedDeltaTime;
                float landingDistance = stepTravel.magnitude;
                RaycastHit landingHit = default(RaycastHit);
                if (flightVelocity.y <= 0f && landingDistance > 0.00001f)
                {
                    RaycastHit[] landingHits = UnityEngine.Physics.SphereCastAll(transform.position, CollisionRadius, stepTravel.normalized, landingDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore); foreach (RaycastHit landing in landingHits) if (landing.normal.y > 0.35f && landing.distance <= landingDistance) { landingDistance = landing.distance; landingHit = landing; landed = true; }
                }
                if (landed) stepTravel = stepTravel.normalized * landingDistance + landingHit.normal * 0.15f;
                if (flightVelocity.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(flightVelocity.normalized);
            } Vector3 next;
            RaycastHit groundHit;
            // Rolling mode targets the next position and casts down from 1.5 above over 3.5; on
            // walkable ground the height snaps to ground + radius + 0.15 and the model tilts to
            // the slope, otherwise fallSpeed grows by 25 per second. A shot that lands keeps
            // airborne set until the end of this step, so this branch starts on the next one.
            if (!airborne) { next = transform.position + stepTravel; Vector3 origin = next + Vector3.up * 1.5f; if (UnityEngine.Physics.Raycast(origin, Vector3.down, out groundHit, 3.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && groundHit.normal.y > 0.35f) { next.y = groundHit.point.y + CollisionRadius + 0.15f; fallSpeed = 0f; transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(direction, groundHit.normal).normalized, groundHit.normal); } else { fallSpeed += 25f * Time.fixedDeltaTime; next.y -= fallSpeed * Time.fixedDeltaTime; } stepTravel = next - transform.position; }
            // Only straight airborne shots treat floor-like surfaces as walls; rolling and
            // ballistic shots pass over them.
            bool hit = Sweep(transform.position, stepTravel, airborne && !ballistic, team, attacker, out float distance);
            // The shot advances only as far as the sweep allows, so a hit leaves it at the contact
            // point.
            transform.position += stepTravel.sqrMagnitude > 0.00001f ? stepTravel.normalized * distance : Vector3.zero;
            if (hit) { Explode(); return; }
            // After landing the shot becomes a ground roller and age resets, so the 3 s rolling
            // limit starts fresh.
            if (landed) { ballistic = false; airborne = false; fallSpeed = 0f; age = 0f; direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized; }
            // A shot explodes on its own after 8 s in a ballistic arc or 3 s otherwise.
            if (age >= (ballistic ? 8f : 3f)) Explode();
        }

        /// <summary>
        /// Returns the shortest free distance across three checks. Starting overlap with world
        /// geometry sets it to 0, unless the shot is not in air mode and the push-out points mostly
        /// up (ground). Wall casts shorten it, ignoring walkable normals outside air mode. Then
        /// living, non-neutral enemies in the capsule along the path count at 0 when already within
        /// radius at the origin, or else at their cast distance.
        /// </summary>
        public static bool Sweep(Vector3 origin, Vector3 travel, bool air, TeamIndex team, GameObject owner, out float distance)
        {
            distance = travel.magnitude;
            bool hitAny = false;
            Collider[] arrivalCollisions = UnityEngine.Physics.OverlapSphere(origin, CollisionRadius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            foreach (Collider wall in arrivalCollisions)
            {
                Vector3 separation;
                float distanceToSeparate;
                if (!UnityEngine.Physics.ComputePenetration(OverlapProbe, origin, Quaternion.identity, wall, wall.transform.position, wall.transform.rotation, out separation, out distanceToSeparate)) continue;
                if (!air && separation.y > 0.7f) continue;
                distance = 0f; hitAny = true; break;
            }
            if (travel.sqrMagnitude > 0.00001f)
            {
                RaycastHit[] wallHits = UnityEngine.Physics.SphereCastAll(origin, CollisionRadius, travel.normalized, travel.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                foreach (RaycastHit hit in wallHits)
                {
                    if (!air && hit.normal.y > 0.35f) continue;
                    if (hit.distance <= distance) { distance = hit.distance; hitAny = true; }
                }
            }
            Vector3 attackPoint = origin + travel;
            Collider[] candidates = UnityEngine.Physics.OverlapCapsule(origin, attackPoint, CollisionRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            foreach (Collider candidate in candidates)
            {
                HurtBox box = candidate.GetComponent<HurtBox>();
                if (!box || !box.healthComponent || !box.healthComponent.alive) continue;
                CharacterBody body = box.healthComponent.body;
                if (!body || body.gameObject == owner || !body.teamComponent || body.teamComponent.teamIndex == team || body.teamComponent.teamIndex == TeamIndex.Neutral) continue;
                float expectedImpact = 0f;
                if ((candidate.ClosestPoint(origin) - origin).sqrMagnitude > CollisionRadius * CollisionRadius)
                {
                    if (travel.sqrMagnitude < 0.00001f) continue;
                    // Infinity stays when the cast misses this collider, so a capsule-only
                    // candidate never counts as a hit.
                    expectedImpact = Mathf.Infinity;
                    RaycastHit[] trackedHits = UnityEngine.Physics.SphereCastAll(origin, CollisionRadius, travel.normalized, travel.magnitude, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                    foreach (RaycastHit trackedHit in trackedHits) if (trackedHit.collider == candidate) expectedImpact = Mathf.Min(expectedImpact, trackedHit.distance);
                }
                if (expectedImpact <= distance) { distance = expectedImpact; hitAny = true; }
            }
            return hitAny;
        }
        /// <summary>
        /// The guard makes repeat calls do nothing. The blast deals 8× the stored damage with
        /// linear falloff; owner damage 12 at full charge gives 15 × 8 = 120 base damage. The
        /// effect carries the skin index in genericUInt before the object is destroyed on the
        /// network.
        /// </summary>
        void Explode()
        {
            if (exploded) return; exploded = true; Explosions++;
            Debug.Log("OBBEVAN BIKE explosion id=" + GetInstanceID() + " count=" + Explosions + " age=" + age + " position=" + transform.position + " attacker=" + (attacker ? attacker.name : "null"));
            new BlastAttack { attacker = attacker, inflictor = gameObject, teamIndex = team, position = transform.position, radius = BikeBalance.ExplosionRadius, baseDamage = damage*8f, baseForce = 600f, procCoefficient = 1f, crit = false, falloffModel = BlastAttack.FalloffModel.Linear, attackerFiltering = AttackerFiltering.NeverHitSelf }.Fire();
            GameObject effect = ObbevanVfx.Explosion;
            if (effect) RoR2.EffectManager.SpawnEffect(effect, new EffectData { origin = transform.position, scale = 1.6666666f, genericUInt = (uint)skinIndex }, true);
            NetworkServer.Destroy(gameObject);
        }
    }
    // Shows the copied bike models only while the rider is mounted.
    public sealed class BikeVisibility : MonoBehaviour
    {
        /// <summary>
        /// Both references are assigned from outside and must be set before LateUpdate runs.
        /// </summary>
        public OriginalModel model; public EntityStateMachine machine;
        /// <summary>
        /// The charging copy is also a JoyrideState, so the bike stays visible while charging and
        /// hides once BikeLaunchState begins.
        /// </summary>
        void LateUpdate() { bool mounted = machine && machine.state is JoyrideState; foreach (SkinnedMeshRenderer renderer in model.bike) renderer.enabled = mounted; }
    }
    /// <summary>
    /// The first renderer passed supplies the source mesh; both trimmed variants are built from it
    /// once and reused for every later call, whatever mesh that later renderer holds.
    /// </summary>
    static class JudgeForms
    {
        static Mesh source, initial, evolved;
        public static void Apply(SkinnedMeshRenderer renderer, int stage)
        {
            if (source == null) { source = renderer.sharedMesh; initial = Filter(source, "initial-hidden-body-triangles.bin", "JudgeInitialHiddenHorns"); evolved = Filter(source, "evolved-hidden-body-triangles.bin", "JudgeEvolvedHiddenHood"); }
            renderer.sharedMesh = stage == 0 ? initial : evolved;
        }
        internal static Mesh Source => source;
        internal static Mesh Form(int stage) => stage == 0 ? initial : evolved;
        /// <summary>
        /// The file holds an int32 count followed by that many int32 face indices to hide; hiding
        /// face 5 drops triangle entries 15, 16 and 17 from the copied mesh.
        /// </summary>
        static Mesh Filter(Mesh original, string file, string name)
        {
            Mesh mesh = UnityEngine.Object.Instantiate(original); mesh.name = name; int[] oldTriangles = original.triangles;
            bool[] hidden = new bool[oldTriangles.Length / 3];
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(Plugin.Assets, "skins/7/" + file))))
                for (int count = reader.ReadInt32(), i = 0; i < count; i++) hidden[reader.ReadInt32()] = true;
            List<int> kept = new List<int>();
            for (int f = 0; f < hidden.Length; f++) if (!hidden[f]) { kept.Add(oldTriangles[f*3]); kept.Add(oldTriangles[f*3+1]); kept.Add(oldTriangles[f*3+2]); }
            mesh.triangles = kept.ToArray(); return mesh;
        }
        /// <summary>
        /// The set makes each material configure only once. A shader attribute such as
        /// "Toggle(FOO)" on _EnableCutout enables keyword FOO, taken from between the parentheses,
        /// and queue 2450 is Unity's alpha-test queue.
        /// </summary>
        public static void Cutout(Material material)
        {
            if (!configured.Add(material)) return;
            if (material.HasProperty("_EnableCutout")) material.SetFloat("_EnableCutout", 1f);
            Shader shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyName(i) != "_EnableCutout") continue;
                foreach (string attribute in shader.GetPropertyAttributes(i))
                    if (attribute.StartsWith("Toggle(") && attribute.EndsWith(")")) material.EnableKeyword(attribute.Substring(7, attribute.Length - 8));
            }
            material.SetOverrideTag("RenderType", "TransparentCutout");
            material.renderQueue = 2450;
        }
        /// <summary>
        /// Holds a reference to every material configured and is never cleared.
        /// </summary>
        static readonly HashSet<Material> configured = new HashSet<Material>();
    }

    public static class JudgePalette
    {
        public static bool IsJudge(CharacterBody body) => body && body.skinIndex == 7u;
        public static Color Tint(CharacterBody body, Color source) => Tint(IsJudge(body), source);
        /// <summary>
        /// Maps any color to red while keeping alpha: red takes the brightest channel, and green
        /// and blue grow with the dimmest channel. White gives (1, 0.395, 0.315); pure blue gives
        /// (1, 0.035, 0.015).
        /// </summary>
        public static Color Tint(bool red, Color source)
        {
            if (!red) return source;
            float brightness = Mathf.Max(source.r, Mathf.Max(source.g, source.b));
            float desaturation = Mathf.Clamp01(Mathf.Min(source.r, Mathf.Min(source.g, source.b)) * 1.1f);
            return new Color(brightness, brightness * (.035f + .36f*desaturation), brightness * (.015f + .3f*desaturation), source.a);
        }
    }
}
