/*
 * Holds the shared firing logic for the character's gun skills, plus two concrete skill states
 * built on it. Bullet fires one hitscan round on the authority, optionally moving the origin to a
 * hand bone and re-aiming so the round still reaches the point under the crosshair. It then
 * records shot diagnostics on CombatController and sends the shot visual through ShotPresentation.
 * FireSpreePulse sends eight visual-only rays plus one shot at each visible enemy nearby.
 * KiraBurst fires while the primary is held, paced by the controller's cadence and switching hands
 * every three shots. ExecutionVolley charges while the secondary is held, then replaces itself
 * with a fired instance that emits a 13-ray pattern.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace BravaRio
{
    public abstract class GunState : BaseSkillState
    {
        protected CombatController controller;

        public override void OnEnter()
        {
            base.OnEnter();
            controller = GetComponent<CombatController>();
            // CombatController carries data across states, such as hand choice, charge and shot
            // counters, so it is added on first use if absent.
            if (!controller) controller = gameObject.AddComponent<CombatController>();
            StartAimMode(2f, false);
        }

        /// <summary>
        /// When firingLeft is given, it picks the hand and enables the muzzle path. Otherwise only
        /// KiraBurst takes the muzzle path, using its FiringLeft. Any other state fires from the
        /// aim ray origin and sends left as false.
        /// </summary>
        protected void Bullet(Vector3 direction, float coefficient, float radius,
                              bool? firingLeft = null, bool muzzleFlash = true)
        {
            // Hit logic, counters and visuals run only where this peer has authority.
            if (!isAuthority) return;

            var ray = GetAimRay();
            var origin = ray.origin;
            // Records why the origin was moved and is reset on every shot.
            controller.lastOriginCorrection = "none";

            var burst = this as KiraBurst;
            bool left = firingLeft ?? (burst != null && burst.FiringLeft);
            if (burst != null || firingLeft.HasValue)
            {
                var model = GetModelTransform().GetComponentInChildren<OriginalModel>();
                if (model)
                {
                    string bone = left ? "bone_0932" : "bone_0931";
                    var muzzle = Array.Find(model.bones, b => b.name == bone);
                    if (muzzle)
                    {
                        // SpreeState aims from the body core instead of the aim ray origin.
                        var aim = new Ray(this is SpreeState ? characterBody.corePosition : ray.origin, direction);
                        var point = aim.GetPoint(100f);
                        float range = 100f;
                        // Finds the nearest hit along the aim within 100 units, skipping the
                        // shooter's own hurtboxes, children and body. With no hit, the point stays
                        // 100 units out.
                        foreach (var hit in Physics.RaycastAll(aim, 100f, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
                        {
                            var hurt = hit.collider.GetComponent<HurtBox>();
                            if (hurt && hurt.healthComponent == healthComponent) continue;
                            if (hit.collider.transform.IsChildOf(transform)) continue;
                            if (hit.collider.GetComponentInParent<CharacterBody>() == characterBody) continue;
                            if (hit.distance < range) { range = hit.distance; point = hit.point; }
                        }

                        origin = muzzle.position;
                        var toPoint = point - origin;
                        // Re-aims from the muzzle toward that point so an offset hand still
                        // converges on the crosshair. If the point is not ahead of the muzzle
                        // along the aim, for example a hit nearer than the muzzle offset, the
                        // muzzle direction would point backward, so the plain aim direction is
                        // kept.
                        if (Vector3.Dot(toPoint, aim.direction) > 0.05f)
                        {
                            direction = toPoint.normalized;
                        }
                        else
                        {
                            direction = aim.direction;
                            controller.lastOriginCorrection = "target behind muzzle: forward only";
                        }

                        var offset = origin - aim.origin;
                        // If world geometry lies between the aim origin and the muzzle, the shot
                        // falls back to the aim origin so it cannot start on the far side of
                        // cover. Offsets under about 0.03 units skip this check.
                        if (offset.sqrMagnitude > 0.001f)
                        {
                            foreach (var hit in Physics.RaycastAll(aim.origin, offset.normalized, offset.magnitude,
                                         LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                            {
                                var hurt = hit.collider.GetComponent<HurtBox>();
                                if (hurt && hurt.healthComponent == healthComponent) continue;
                                if (hit.collider.transform.IsChildOf(transform)) continue;
                                if (hit.collider.GetComponentInParent<CharacterBody>() == characterBody) continue;
                                origin = aim.origin;
                                controller.lastOriginCorrection = "cover: " + hit.collider.name;
                                break;
                            }
                        }

                        controller.lastMuzzle = bone;
                        if (left) controller.leftMuzzleShots++; else controller.rightMuzzleShots++;
                    }
                }
            }
            controller.lastShotOrigin = origin;
            controller.lastShotDirection = direction;
            // Tracks the smallest cosine between any fired direction and the aim direction,
            // showing how far muzzle correction has bent shots.
            controller.minimumForwardDot = Mathf.Min(controller.minimumForwardDot,
                Vector3.Dot(direction, ray.direction.normalized));
            var attack = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = origin,
                aimVector = direction,
                damage = damageStat * coefficient,
                force = 10f,
                radius = radius,
                maxDistance = 100f,
                bulletCount = 1,
                procCoefficient = 1f,
                isCrit = RollCrit(),
                falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.CommonMasks.bullet,
                smartCollision = true,
                tracerEffectPrefab = null,
                hitEffectPrefab = JudgePalette.IsJudge(characterBody)
                    ? ObbevanVfx.JudgeHitEffect : ObbevanVfx.HitEffect
            };
            // Only volley rounds act as sniper shots and route damage through ExecutionWeakpoints.
            if (this is ExecutionVolley)
            {
                attack.sniper = true;
                attack.modifyOutgoingDamageCallback = ExecutionWeakpoints.ModifyDamage;
            }
            attack.Fire();

            // This separate cast only places the end of the shot visual, at the nearest non-self
            // hit or 100 units out; it does not affect damage.
            var end = origin + direction * 100f;
            float endRange = 100f;
            foreach (var h in Physics.RaycastAll(origin, direction, 100f, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                var hurt = h.collider.GetComponent<HurtBox>();
                if (hurt && hurt.healthComponent == healthComponent) continue;
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (h.distance < endRange) { endRange = h.distance; end = h.point; }
            }
            ShotPresentation.Send(gameObject, origin, end, left, muzzleFlash, this is ExecutionVolley);
            controller.shotsFired++;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        protected void FireSpreePulse(int pulse)
        {
            if (!isAuthority) return;
            var origin = characterBody.corePosition;
            var forward = GetAimRay().direction.normalized;
            // Crossing with up degenerates when aiming nearly straight up or down (|y| above
            // 0.98), so forward is used as the seed there. right and up then form a basis around
            // the aim.
            Vector3 seed = Mathf.Abs(forward.y) > 0.98f ? Vector3.forward : Vector3.up;
            var right = Vector3.Cross(seed, forward).normalized;
            var up = Vector3.Cross(forward, right).normalized;
            for (int i = 0; i < 8; i++)
            {
                // Eight rays sit 45 degrees apart and turn 13 degrees further each pulse: for
                // pulse 2, ray 3 sits at 135 + 26 = 161 degrees. The small forward term tilts the
                // fan ahead of the body.
                float angle = (i * 45 + pulse * 13) * Mathf.Deg2Rad;
                var direction = (right * Mathf.Cos(angle) + up * Mathf.Sin(angle) + forward * 0.18f).normalized;
                float castLength = 18f;
                // Each ray stops at the first world hit within 18 units. Odd rays use the left
                // flag, and only the first two request a muzzle flash. These rays deal no damage.
                ShotPresentation.Send(gameObject, origin,
                    Physics.Raycast(origin, direction, out var pulseGround, castLength, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        ? pulseGround.point : origin + direction * castLength,
                    (i & 1) != 0, i < 2, true);
            }
            // A 180 degree angle filter accepts every direction, so this is a sphere search around
            // the core, nearest first. Line of sight is checked later by a world linecast.
            var search = new BullseyeSearch
            {
                searchOrigin = origin,
                searchDirection = Vector3.forward,
                maxDistanceFilter = SpreeState.SearchRadius,
                maxAngleFilter = 180f,
                filterByLoS = false,
                teamMaskFilter = TeamMask.GetEnemyTeams(characterBody.teamComponent.teamIndex),
                sortMode = BullseyeSearch.SortMode.Distance
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            var shotTargets = new HashSet<HealthComponent>();
            var targets = new List<Vector3>();
            foreach (var result in search.GetResults())
            {
                if (!result || !result.healthComponent || !result.healthComponent.alive) continue;
                // Several hurtboxes can share one health component, and the set ensures each enemy
                // receives one shot per pulse.
                if (shotTargets.Contains(result.healthComponent)) continue;
                Vector3 target = result.transform.position;
                Vector3 offset = target - origin;
                // The search radius is rechecked against the transform position, which the search
                // itself does not measure.
                if (offset.sqrMagnitude > SpreeState.SearchRadius * SpreeState.SearchRadius) continue;
                if (Physics.Linecast(origin, target, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                shotTargets.Add(result.healthComponent);
                targets.Add(target);
            }

            for (int i = 0; i < targets.Count; i++)
            {
                Vector3 ray = targets[i] - origin;
                float distance = ray.magnitude;
                // A target at the origin has no direction and is skipped.
                if (distance < 0.001f) continue;
                Vector3 direction = ray / distance;
                Vector3 endpoint = targets[i];
                float range = distance;
                // The visual end stops at the first hit that is neither the shooter nor a
                // teammate; the bullet itself still uses the full distance.
                foreach (var hit in Physics.RaycastAll(origin, direction, distance,
                             LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
                {
                    var hurt = hit.collider.GetComponent<HurtBox>();
                    if (hurt && hurt.healthComponent == healthComponent) continue;
                    bool ownerAlly = hurt && hurt.healthComponent &&
                                     hurt.healthComponent.body &&
                                     hurt.healthComponent.body.teamComponent.teamIndex == characterBody.teamComponent.teamIndex;
                    if (hit.collider.transform.IsChildOf(transform) || ownerAlly) continue;
                    if (hit.distance < range) { range = hit.distance; endpoint = hit.point; }
                }
                // A maxDistance of distance plus 0.1 reaches the chosen target without carrying on
                // far past it. FalloffModel.None keeps damage unchanged with range.
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = origin,
                    aimVector = direction,
                    maxDistance = distance + 0.1f,
                    radius = 0f,
                    bulletCount = 1,
                    damage = damageStat * SpreeState.PulseDamageCoefficient,
                    force = 3f,
                    procCoefficient = SpreeState.PulseProcCoefficient,
                    isCrit = RollCrit(),
                    falloffModel = BulletAttack.FalloffModel.None,
                    hitMask = LayerIndex.CommonMasks.bullet,
                    stopperMask = LayerIndex.CommonMasks.bullet,
                    smartCollision = true,
                    tracerEffectPrefab = null,
                    hitEffectPrefab = JudgePalette.IsJudge(characterBody)
                        ? ObbevanVfx.JudgeSpreeHitEffect : ObbevanVfx.SpreeHitEffect
                }.Fire();
                // Because + binds tighter than &, this is (i + pulse) & 1, which alternates hands
                // and shifts the pattern each pulse.
                ShotPresentation.Send(gameObject, origin, endpoint, (i + pulse & 1) != 0, i < 2, true);
                controller.shotsFired++;
            }
        }
    }

    public sealed class KiraBurst : GunState
    {
        public const float ShotInterval = 0.24f;
        public const float BurstDuration = 0.72f;
        public const float FirstShotDelay = 0f;
        /// <summary>
        /// Runs from 0 to 1 over one ShotInterval after the last shot, faster with attack speed.
        /// poseClock resets on each shot.
        /// </summary>
        public float PoseProgress => Mathf.Clamp01(poseClock / ShotInterval);
        private float poseClock;
        private OriginalAudio originalAudio;

        public bool FiringLeft;

        /// <summary>
        /// Higher than GunState's Skill, so fewer states can interrupt the burst.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        public override void OnEnter()
        {
            base.OnEnter();
            originalAudio = GetComponent<OriginalAudio>();
            if (!originalAudio) originalAudio = gameObject.AddComponent<OriginalAudio>();
            // Only the authority reads the controller's hand; other peers get FiringLeft through
            // OnDeserialize.
            if (isAuthority) FiringLeft = controller.leftHand;
            TryFireShot();
        }

        private void TryFireShot()
        {
            // The shared cadence decides whether a shot is due, so calling this on entry and every
            // tick never fires faster than the cadence allows.
            if (!controller.primaryCadence.TryShot(Time.fixedTime, attackSpeedStat)) return;
            // Hands swap before every fourth shot. With leftHand false, shots 1 to 3 fire right,
            // then the counter resets and shots 4 to 6 fire left. The counter lives on the
            // controller, so a new burst continues the current group.
            if (controller.primaryHandShots >= 3)
            {
                controller.leftHand = !controller.leftHand;
                controller.primaryHandShots = 0;
            }
            FiringLeft = controller.leftHand;
            Bullet(GetAimRay().direction, 1f, 0.12f);
            poseClock = 0f;
            if (OriginalAudio.Ready) originalAudio.Shot(FiringLeft);
            else Util.PlaySound("Play_commando_M1", gameObject);
            controller.primaryHandShots++;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The 0.1 floor keeps the pose advancing even at a tiny attack speed.
            poseClock += Time.fixedDeltaTime * Mathf.Max(0.1f, attackSpeedStat);
            // Releasing the primary ends the burst on the authority.
            if (isAuthority && !inputBank.skill1.down) { outer.SetNextStateToMain(); return; }
            TryFireShot();
        }

        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(FiringLeft); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); FiringLeft = r.ReadBoolean(); }
    }

    public sealed class ExecutionVolley : GunState
    {
        public const float VolleyInterval = 0.025f;
        /// <summary>
        /// Starts far in the past so the first emission passes the fixedAge &gt; lastEmission
        /// check.
        /// </summary>
        private float lastEmission = -10f;

        private bool fired;
        private float firedAt;
        private int emitted;
        /// <summary>
        /// Thirteen slots: the center ray plus three rings of four diagonal rays each. hands marks
        /// which hand fires each ray.
        /// </summary>
        private readonly Vector3[] rays = new Vector3[13];
        private readonly bool[] hands = new bool[13];
        private Vector3 releaseDirection;

        public int Emitted => emitted;
        /// <summary>
        /// Freezes at the release time once fired, so the HUD countdown stops there.
        /// </summary>
        public float ChargeAge => fired ? firedAt : fixedAge;
        public bool Fired => fired;
        public float ReleaseAge => fired ? fixedAge : 0f;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!GetComponent<ExecutionWeakpoints>())
                gameObject.AddComponent<ExecutionWeakpoints>();
            // Only the fired instance builds the pattern; its fields come from the object
            // initializer or from OnDeserialize.
            if (!fired) return;
            // Charge is recomputed from the release time because the charging instance's OnExit
            // zeroed it. Releasing at 0.45s gives 0.5.
            controller.charge = Mathf.Clamp01(firedAt / 0.9f);
            var dir = releaseDirection.normalized;
            var u = Vector3.Cross(Vector3.up, dir).normalized;
            // Aiming straight up or down makes the cross product zero, and normalizing keeps it
            // zero, so right is used instead.
            if (u.sqrMagnitude < 0.1f) u = Vector3.right;
            var v = Vector3.Cross(dir, u).normalized;
            // Spread shrinks as charge grows: charge 0.5 gives 0.071, and full charge gives 0.012.
            float spread = Mathf.Lerp(0.13f, 0.012f, controller.charge);
            rays[0] = dir;
            int slot = 1;
            for (int ring = 1; ring <= 3; ring++)
                for (int a = -1; a <= 1; a += 2)
                    for (int b = -1; b <= 1; b += 2)
                    {
                        // Ring r sits r times spread along a diagonal of u and v. hands is true
                        // where a and b differ in sign, which covers two opposite corners of each
                        // ring.
                        rays[slot] = (dir + spread * ring * (a * u + b * v)).normalized;
                        hands[slot++] = a * b < 0;
                    }
            if (!OriginalAudio.Ready) Util.PlaySound("Play_commando_M2", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired) controller.charge = Mathf.Clamp01(fixedAge / 0.9f);
            // A hold shorter than 0.04s does not count as a release, and at 1.5s the volley fires
            // regardless. The charging state then replaces itself with a fired copy carrying the
            // release time and aim.
            if (isAuthority && !fired && fixedAge >= 0.04f &&
                (!inputBank.skill2.down || fixedAge >= 1.5f))
            {
                outer.SetNextState(new ExecutionVolley
                {
                    fired = true,
                    firedAt = fixedAge,
                    releaseDirection = GetAimRay().direction
                });
                return;
            }
            // Emits at most one ray per tick, and ray n no earlier than n × 0.025s after release,
            // so ray 4 waits until 0.1s. When ticks are slower than the interval, the schedule
            // falls behind rather than emitting several rays in one tick.
            if (isAuthority && fired && emitted < rays.Length &&
                ReleaseAge >= emitted * VolleyInterval && fixedAge > lastEmission)
            {
                // Rotating each ray from the release aim to the current aim makes the pattern
                // follow the camera during the volley.
                Bullet(Quaternion.FromToRotation(releaseDirection.normalized, GetAimRay().direction.normalized) * rays[emitted], 1.5f, 0.16f, hands[emitted]);
                OriginalSoundMixer.Secondary(hands[emitted], transform.position);
                emitted++;
                lastEmission = fixedAge;
            }
            // After the last ray, the state holds for 0.12s before returning to main.
            if (isAuthority && fired && emitted == rays.Length && fixedAge - lastEmission >= 0.12f)
                outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // Sends only the values OnEnter needs to build the pattern, and the read order in
            // OnDeserialize must match.
            w.Write(fired); w.Write(firedAt); w.Write(releaseDirection);
        }
        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            fired = r.ReadBoolean(); firedAt = r.ReadSingle(); releaseDirection = r.ReadVector3();
        }

        public override void OnExit()
        {
            // Cleared so the HUD charge bar does not keep the last value after the state ends.
            controller.charge = 0f;
            base.OnExit();
        }
    }
}
