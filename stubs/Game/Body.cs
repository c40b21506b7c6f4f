// Stand-in for the host game (bodies, masters, inventory, equipment), not its code: plain components that hold and move a character.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral = 0, Player = 1, Monster = 2 }
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }

    public struct TeamMask
    {
        int mask;
        public bool HasTeam(TeamIndex team) => team >= 0 && (mask & (1 << (int)team)) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex team) => new TeamMask { mask = ~(team >= 0 ? 1 << (int)team : 0) };
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 8 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 9 };
        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }
    }

    public sealed class TeamComponent : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }
    public sealed class TeamFilter : MonoBehaviour { public TeamIndex teamIndex = TeamIndex.None; }

    public sealed class CharacterBody : MonoBehaviour
    {
        public const float HalfHeight = 1f;
        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 100, levelMaxHealth, baseDamage = 12, levelDamage, baseMoveSpeed = 7, baseAttackSpeed = 1, baseCrit;
        public float level = 1;
        public Color bodyColor = Color.white;
        public GameObject defaultCrosshairPrefab;
        public Texture portraitIcon;
        public uint skinIndex;
        public bool isSprinting, isPlayerControlled;
        public CharacterMaster master;
        [SerializeField] List<int> buffs = new List<int>();

        public static event Action<CharacterBody> onBodyStartGlobal;

        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();

        public float maxHealth => baseMaxHealth + levelMaxHealth * (level - 1);
        public float damage => baseDamage + levelDamage * (level - 1);
        public float moveSpeed => baseMoveSpeed;
        public float attackSpeed => baseAttackSpeed;
        public float crit => baseCrit;
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position + Vector3.down * HalfHeight;
        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        public int GetBuffCount(BuffDef buff) => buff ? GetBuffCount(buff.buffIndex) : 0;
        public int GetBuffCount(BuffIndex index) => index >= 0 && (int)index < buffs.Count ? buffs[(int)index] : 0;
        public void SetBuffCount(BuffIndex index, int count)
        {
            if (index < 0) return;
            while (buffs.Count <= (int)index) buffs.Add(0);
            buffs[(int)index] = count;
        }

        void Start() => onBodyStartGlobal?.Invoke(this);
    }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health = -1, barrier;
        bool deathReported;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 100f;
        public float combinedHealth => health + barrier;
        public bool alive => health > 0;

        void Awake() { if (health < 0) health = fullHealth; }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0) return 0;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public void AddBarrier(float value)
        {
            if (alive) barrier = Mathf.Min(fullHealth, barrier + value);
        }

        /// <summary>Barrier first, then health; raises the damage event, and the death event when health reaches 0.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive || damageInfo.rejected) return;
            float damage = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            float before = combinedHealth;
            float absorbed = Mathf.Min(barrier, damage);
            barrier -= absorbed;
            health = Mathf.Max(0f, health - (damage - absorbed));
            var report = new DamageReport(damageInfo, this, damage, before);
            GlobalEventManager.RaiseDamageDealt(report);
            if (!alive && !deathReported) { deathReported = true; GlobalEventManager.RaiseDeath(report); }
        }
    }

    public sealed class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        /// <summary>A weak point: sniper bullets that hit it count as sniper hits.</summary>
        public bool isSniperTarget;
    }

    public sealed class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool value) { wasDown = down; down = value; }
        }
        public Vector3 moveVector;
        [SerializeField] Vector3 aim = Vector3.forward;
        public ButtonState skill1, skill2, skill3, skill4, jump, activateEquipment;
        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
        public Vector3 aimOrigin => transform.position + Vector3.up * 0.5f;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    /// <summary>Moves the body by rootMotion plus velocity each fixed step, with gravity in the air, stopping at walls and grounding on floors.</summary>
    [DefaultExecutionOrder(100)]
    public sealed class CharacterMotor : MonoBehaviour
    {
        const float Radius = 0.45f, Skin = 0.02f;
        public Vector3 velocity, rootMotion;
        public float gravityScale = 1f;
        KinematicCharacterMotor motor;
        internal float ungroundUntil = -1f;
        public bool isGrounded { get; private set; }
        public KinematicCharacterMotor Motor => motor ??= new KinematicCharacterMotor(this);

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (!isGrounded) velocity += Physics.gravity * (gravityScale * dt);
            Vector3 move = rootMotion + velocity * dt;
            rootMotion = Vector3.zero;
            var horizontal = new Vector3(move.x, 0, move.z);
            if (horizontal.sqrMagnitude > 1e-10f)
            {
                float allowed = horizontal.magnitude;
                foreach (float height in new[] { 0.5f, -0.45f })
                    foreach (var hit in Physics.SphereCastAll(transform.position + Vector3.up * height, Radius, horizontal, allowed + Skin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        if (hit.distance > 0 && hit.normal.y < 0.7f) allowed = Mathf.Min(allowed, Mathf.Max(0f, hit.distance - Skin));
                transform.position += horizontal.normalized * allowed;
            }
            bool mayLand = move.y <= 0 && Time.fixedTime >= ungroundUntil;
            Vector3 feet = transform.position + Vector3.down * CharacterBody.HalfHeight;
            float reach = 0.5f + Mathf.Max(0f, -move.y) + (isGrounded ? 0.1f : 0f);
            if (mayLand && Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out var ground, reach, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && ground.normal.y > 0.5f)
            {
                transform.position += Vector3.up * (ground.point.y - feet.y);
                isGrounded = true;
                if (velocity.y < 0) velocity.y = 0;
            }
            else
            {
                isGrounded = false;
                transform.position += Vector3.up * move.y;
            }
        }
    }

    public sealed class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward = Vector3.forward, moveVector;
        public Transform targetTransform;
        void Update()
        {
            var flat = new Vector3(moveVector.x, 0, moveVector.z);
            if (flat.sqrMagnitude > 0.01f) forward = flat.normalized;
            if (targetTransform && forward.sqrMagnitude > 0.001f) targetTransform.rotation = Quaternion.LookRotation(forward);
        }
    }

    public sealed class ModelLocator : MonoBehaviour { public Transform modelTransform; }

    public sealed class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair { public string name; public Transform transform; }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
        public void AddChild(string childName, Transform child) =>
            transformPairs = transformPairs.Append(new NameTransformPair { name = childName, transform = child }).ToArray();
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        CharacterBody body;
        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => body;

        /// <summary>A new body from the body prefab, owned by this master.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var spawned = Object.Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            spawned.master = this;
            spawned.teamComponent.teamIndex = teamIndex;
            return body = spawned;
        }
    }

    public struct EquipmentState
    {
        public EquipmentIndex equipmentIndex;
        public EquipmentState(EquipmentIndex equipmentIndex) { this.equipmentIndex = equipmentIndex; }
    }

    public struct EquipmentLocation
    {
        public uint slot;
        public static EquipmentLocation zero => new EquipmentLocation();
    }

    public sealed class Inventory : MonoBehaviour
    {
        public struct EquipmentLocationQueryArgs
        {
            public static EquipmentLocationQueryArgs defaultPickup => new EquipmentLocationQueryArgs();
        }
        public int equipmentSlotCount = 1;
        [SerializeField] List<EquipmentIndex> slots = new List<EquipmentIndex>();
        [SerializeField] List<int> items = new List<int>();
        public uint activeEquipmentSlot;

        public EquipmentIndex currentEquipmentIndex { get { var l = new EquipmentLocation { slot = activeEquipmentSlot }; return GetEquipmentIndex(ref l); } }
        public EquipmentIndex GetEquipmentIndex(ref EquipmentLocation location) => location.slot < slots.Count ? slots[(int)location.slot] : EquipmentIndex.None;
        public void SetEquipmentIndex(EquipmentIndex index, ref EquipmentLocation location)
        {
            var state = new EquipmentState(index);
            SetEquipment(ref state, ref location);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetEquipment(ref EquipmentState equipmentState, ref EquipmentLocation location)
        {
            while (slots.Count <= location.slot) slots.Add(EquipmentIndex.None);
            slots[(int)location.slot] = equipmentState.equipmentIndex;
        }
        /// <summary>The first empty equipment slot, or the active one when all are taken.</summary>
        public EquipmentLocation FindBestEquipmentLocationOrCurrent(ref EquipmentLocationQueryArgs query)
        {
            for (uint slot = 0; slot < equipmentSlotCount; slot++)
            {
                var location = new EquipmentLocation { slot = slot };
                if (GetEquipmentIndex(ref location) == EquipmentIndex.None) return location;
            }
            return new EquipmentLocation { slot = activeEquipmentSlot };
        }
        public void GiveItem(ItemIndex index, int count = 1)
        {
            while (items.Count <= (int)index) items.Add(0);
            items[(int)index] += count;
        }
        public int GetItemCount(ItemIndex index) => index >= 0 && (int)index < items.Count ? items[(int)index] : 0;
    }

    /// <summary>Fires the held equipment and runs its cooldown.</summary>
    public sealed class EquipmentSlot : MonoBehaviour
    {
        public float cooldownEndTime;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public float cooldownRemaining => Mathf.Max(0f, cooldownEndTime - Time.fixedTime);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ExecuteIfReady()
        {
            var inventory = characterBody ? characterBody.inventory : null;
            var def = inventory ? EquipmentCatalog.GetEquipmentDef(inventory.currentEquipmentIndex) : null;
            if (!def || cooldownRemaining > 0) return false;
            if (!PerformEquipmentAction(def)) return false;
            cooldownEndTime = Time.fixedTime + def.cooldown;
            return true;
        }

        /// <summary>The game's own equipment actions are not rebuilt: they do nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool PerformEquipmentAction(EquipmentDef equipmentDef) => false;
    }

    public static class PickupDef
    {
        public struct GrantContext
        {
            public CharacterBody body;
            public GenericPickupController controller;
            public bool shouldDestroy, shouldNotify;
        }
    }

    /// <summary>A pickup in the world offering one equipment.</summary>
    public sealed class GenericPickupController : MonoBehaviour
    {
        public EquipmentDef equipment;
        public float waitStartTime = -1f;
        public bool Announced { get; private set; }
        public void StartWaitTime() => waitStartTime = Time.fixedTime;

        /// <summary>The body touches the pickup: the grant decides whether it is taken and announced.</summary>
        public void AttemptGrant(CharacterBody body)
        {
            var context = new PickupDef.GrantContext { body = body, controller = this };
            EquipmentDef.AttemptGrant(ref context);
            if (context.shouldNotify) Announced = true;
            if (context.shouldDestroy) Object.Destroy(gameObject);
        }
    }
}

namespace KinematicCharacterController
{
    /// <summary>
    /// A plain object made on first use by CharacterMotor.Motor and tied to that motor, where the
    /// library's KinematicCharacterMotor is a component on the character.
    /// </summary>
    public sealed class KinematicCharacterMotor
    {
        readonly RoR2.CharacterMotor owner;
        internal KinematicCharacterMotor(RoR2.CharacterMotor owner) { this.owner = owner; }
        /// <summary>Keeps the motor from snapping to the ground for the time given.</summary>
        public void ForceUnground(float time = 0.1f) => owner.ungroundUntil = Time.fixedTime + time;
    }
}
