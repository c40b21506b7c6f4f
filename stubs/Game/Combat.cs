// Stand-in for the host game (damage, attacks, searches, effects, sounds), not its code: plain rules that hit what the queries find.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags] public enum DamageType : ulong { Generic = 0, FallDamage = 1 }
    public enum DamageColorIndex { Default, Sniper }
    public enum AttackerFiltering { Default, NeverHitSelf }
    public struct ProcChainMask { }

    public sealed class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position, force;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
    }

    public sealed class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody, attackerBody;
        public readonly TeamIndex victimTeamIndex = TeamIndex.None, attackerTeamIndex = TeamIndex.None;
        public readonly float damageDealt, combinedHealthBeforeDamage;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo; this.victim = victim;
            this.damageDealt = damageDealt; this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim.body;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (victimBody && victimBody.teamComponent) victimTeamIndex = victimBody.teamComponent.teamIndex;
            if (attackerBody && attackerBody.teamComponent) attackerTeamIndex = attackerBody.teamComponent.teamIndex;
        }
        public bool isFriendlyFire => attackerTeamIndex != TeamIndex.None && attackerTeamIndex == victimTeamIndex;
    }

    public sealed class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onServerDamageDealt, onCharacterDeathGlobal;
        internal static void RaiseDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void RaiseDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
        void Awake() => instance = this;
        /// <summary>On-hit item effects; the stand-in game has no items with any.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        /// <summary>
        /// OnHitAll does nothing in this stub, while the game's applies its on-hit-all item effects
        /// to whatever the attack struck.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    static class Hits
    {
        /// <summary>The living health component behind a collider, if it is a hurt box.</summary>
        internal static HealthComponent Health(Collider collider)
        {
            var box = collider.GetComponent<HurtBox>();
            return box && box.healthComponent && box.healthComponent.alive ? box.healthComponent : null;
        }
        internal static TeamIndex Team(GameObject go)
        {
            var body = go ? go.GetComponent<CharacterBody>() : null;
            return body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
        }
    }

    public sealed class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet }
        public struct BulletHit
        {
            public HurtBox hitHurtBox;
            public Vector3 point;
            public float distance;
            public bool isSniperHit;
        }
        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);

        public GameObject owner, weapon, tracerEffectPrefab, hitEffectPrefab;
        public Vector3 origin, aimVector;
        public float damage, force, radius, maxDistance = 200f, procCoefficient = 1f;
        public uint bulletCount = 1;
        public bool isCrit, sniper, smartCollision;
        public FalloffModel falloffModel;
        public LayerMask hitMask, stopperMask;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;

        /// <summary>DefaultBullet keeps full damage to 25 m, then falls linearly to half at 60 m.</summary>
        static float Falloff(FalloffModel model, float distance) =>
            model == FalloffModel.DefaultBullet ? Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(25f, 60f, distance)) : 1f;

        /// <summary>Each bullet travels along the aim: the first enemy hurt box takes the damage, world geometry stops it.</summary>
        public void Fire()
        {
            TeamIndex team = Hits.Team(owner);
            for (int bullet = 0; bullet < bulletCount; bullet++)
            {
                var hits = radius > 0
                    ? Physics.SphereCastAll(origin, radius, aimVector, maxDistance, hitMask | stopperMask, QueryTriggerInteraction.Ignore)
                    : Physics.RaycastAll(origin, aimVector, maxDistance, hitMask | stopperMask, QueryTriggerInteraction.Ignore);
                foreach (var hit in hits.OrderBy(h => h.distance))
                {
                    if (owner && hit.collider.transform.IsChildOf(owner.transform)) continue;
                    var box = hit.collider.GetComponent<HurtBox>();
                    var health = Hits.Health(hit.collider);
                    if (box && (!health || Hits.Team(health.gameObject) == team)) continue;
                    Vector3 point = hit.distance > 0 ? hit.point : origin;
                    if (health)
                    {
                        var info = new DamageInfo
                        {
                            attacker = owner, inflictor = weapon, damage = damage * Falloff(falloffModel, hit.distance), crit = isCrit,
                            procCoefficient = procCoefficient, position = point, force = aimVector.normalized * force
                        };
                        var bulletHit = new BulletHit { hitHurtBox = box, point = point, distance = hit.distance, isSniperHit = sniper && box.isSniperTarget };
                        modifyOutgoingDamageCallback?.Invoke(this, ref bulletHit, info);
                        health.TakeDamage(info);
                    }
                    if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = point }, true);
                    break;
                }
            }
        }
    }

    public sealed class BlastAttack
    {
        public enum FalloffModel { None, Linear }
        public struct Result { public int hitCount; }
        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public bool crit;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;

        /// <summary>Every other team's health component within the radius, once; Linear scales by 1 - distance / radius.</summary>
        public Result Fire()
        {
            var result = new Result();
            var done = new HashSet<HealthComponent>();
            foreach (var collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
                         .OrderBy(c => (c.ClosestPoint(position) - position).magnitude))
            {
                var health = Hits.Health(collider);
                if (!health || !done.Add(health)) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && health.gameObject == attacker) continue;
                if (Hits.Team(health.gameObject) == teamIndex) continue;
                float distance = (collider.ClosestPoint(position) - position).magnitude;
                float scale = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / radius) : 1f;
                health.TakeDamage(new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * scale, crit = crit,
                    procCoefficient = procCoefficient, position = collider.ClosestPoint(position)
                });
                result.hitCount++;
            }
            return result;
        }
    }

    public sealed class BullseyeSearch
    {
        public enum SortMode { None, Distance }
        public Vector3 searchOrigin, searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        public bool filterByLoS;
        public TeamMask teamMaskFilter;
        public SortMode sortMode;
        List<HurtBox> candidates = new List<HurtBox>();

        /// <summary>Hurt boxes of the masked teams within the distance and angle.</summary>
        public void RefreshCandidates()
        {
            // filterByLoS is never read here, so targets behind walls stay in the results, unlike
            // the game's search, which drops targets out of line of sight when it is set.
            candidates = UnityEngine.Object.FindObjectsOfType<HurtBox>()
                .Where(box => box.healthComponent && teamMaskFilter.HasTeam(Hits.Team(box.healthComponent.gameObject)))
                .Where(box => (box.transform.position - searchOrigin).magnitude <= maxDistanceFilter)
                .Where(box => maxAngleFilter >= 180f || Vector3.Angle(searchDirection, box.transform.position - searchOrigin) <= maxAngleFilter)
                .ToList();
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(box => (box.transform.position - searchOrigin).sqrMagnitude).ToList();
        }
        public void FilterOutGameObject(GameObject go) => candidates.RemoveAll(box => box.healthComponent.gameObject == go);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    public enum EffectIndex { Invalid = -1 }

    public sealed class EffectDef
    {
        public EffectDef(GameObject prefab) { this.prefab = prefab; }
        public readonly GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public bool shouldPool;
    }

    public sealed class EffectData
    {
        public Vector3 origin, start;
        public float scale = 1f;
        public uint genericUInt;
        GameObject networkedObject;
        public void SetNetworkedObjectReference(GameObject go) => networkedObject = go;
        public GameObject ResolveNetworkedObjectReference() => networkedObject ? networkedObject : null;
    }

    public sealed class EffectComponent : MonoBehaviour
    {
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public bool applyScale;
        public EffectData effectData;
    }

    public sealed class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public VFXPriority vfxPriority;
    }

    public sealed class EffectManagerHelper : MonoBehaviour { }

    public sealed class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        float age;
        void FixedUpdate() { age += Time.fixedDeltaTime; if (age >= duration) Destroy(gameObject); }
    }

    public static class EffectManager
    {
        /// <summary>Every effect spawned, by prefab name, for the host to read.</summary>
        public static readonly List<string> Spawned = new List<string>();
        /// <summary>Instantiates the effect at the data's origin, then hands it the data.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // The transmit argument is ignored in this stub, and the effect is only instantiated
            // locally, unlike the game, which sends the effect to the other clients when transmit
            // is true on the server.
            if (!effectPrefab) return;
            Spawned.Add(effectPrefab.name);
            var effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, Quaternion.identity);
            var component = effect.GetComponent<EffectComponent>();
            if (component) component.effectData = effectData;
        }
    }

    public static class Util
    {
        /// <summary>The game's sound events started, by name.</summary>
        public static readonly List<string> PlayedSounds = new List<string>();
        /// <summary>
        /// In this stub no sound plays, and the returned id is just the number of names recorded so
        /// far, unlike the game, which posts the event to its sound engine and returns that
        /// engine's playing id.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) { PlayedSounds.Add(soundString); return (uint)PlayedSounds.Count; }
        /// <summary>The server owns every object; a client owns only its own player's.</summary>
        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            // In this stub the server has authority over every object, even when the argument is
            // null, unlike the game, which gives the server authority only over objects without
            // local player authority and gives none for a missing object.
            var identity = gameObject ? gameObject.GetComponent<NetworkIdentity>() : null;
            return NetworkServer.active || identity && identity.hasAuthority;
        }
    }
}
