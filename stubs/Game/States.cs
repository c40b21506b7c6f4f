// Stand-in for the host game (entity states and skills), not its code: state machines that run states, and skills that start them.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        [SerializeField] string typeName;
        public SerializableEntityStateType(Type stateType) { typeName = stateType.AssemblyQualifiedName; }
        public Type stateType => typeName == null ? null : Type.GetType(typeName);
    }

    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge, age;
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected bool isAuthority => RoR2.Util.HasEffectiveAuthority(gameObject);
        protected RoR2.CharacterBody characterBody => outer.GetComponent<RoR2.CharacterBody>();
        protected RoR2.HealthComponent healthComponent => outer.GetComponent<RoR2.HealthComponent>();
        protected RoR2.InputBankTest inputBank => outer.GetComponent<RoR2.InputBankTest>();
        protected RoR2.CharacterMotor characterMotor => outer.GetComponent<RoR2.CharacterMotor>();
        protected RoR2.CharacterDirection characterDirection => outer.GetComponent<RoR2.CharacterDirection>();
        protected RoR2.SkillLocator skillLocator => outer.GetComponent<RoR2.SkillLocator>();
        protected T GetComponent<T>() => outer.GetComponent<T>();
        protected Transform GetModelTransform() => outer.GetComponent<RoR2.ModelLocator>()?.modelTransform;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        /// <summary>The age grows before the state's own FixedUpdate body runs.</summary>
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, moveSpeedStat, critStat;
        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            damageStat = body.damage; attackSpeedStat = body.attackSpeed; moveSpeedStat = body.moveSpeed; critStat = body.crit;
        }
        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
        protected bool RollCrit() => characterBody && characterBody.RollCrit();
        /// <summary>Turns the body to face the aim.</summary>
        protected void StartAimMode(float duration = 2f, bool snap = false)
        {
            // This stub ignores duration and snap and turns the body once to the flattened aim.
            // The game's StartAimMode also keeps the body aiming for the given duration.
            var direction = characterDirection;
            Vector3 aim = GetAimRay().direction; aim.y = 0;
            if (direction && aim.sqrMagnitude > 0.001f) direction.forward = aim.normalized;
        }
    }

    public class BaseSkillState : BaseState { }

    /// <summary>The Body machine's main state: moves by the move input and jumps from the ground.</summary>
    public class CharacterMain : BaseState
    {
        /// <summary>
        /// This stub allows one grounded jump at this fixed speed and no sprinting. The game's main
        /// state takes jump power and jump count from the body and handles sprinting.
        /// </summary>
        public const float JumpSpeed = 15f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var motor = characterMotor; var input = inputBank;
            if (!motor || !input || !isAuthority) return;
            Vector3 move = Vector3.ClampMagnitude(new Vector3(input.moveVector.x, 0, input.moveVector.z), 1f) * characterBody.moveSpeed;
            motor.velocity = new Vector3(move.x, motor.velocity.y, move.z);
            if (characterDirection) characterDirection.moveVector = input.moveVector;
            if (input.jump.justPressed && motor.isGrounded) { motor.Motor.ForceUnground(0.1f); motor.velocity = new Vector3(move.x, JumpSpeed, move.z); }
        }
        public override void OnExit()
        {
            var motor = characterMotor;
            if (motor) motor.velocity = new Vector3(0, motor.velocity.y, 0);
            if (characterDirection) characterDirection.moveVector = Vector3.zero;
            base.OnExit();
        }
    }

    /// <summary>The Weapon machine's main state: nothing.</summary>
    public class Idle : EntityState { }
}

namespace EntityStates.Huntress
{
    // src names this namespace in a using directive; the stand-in game has nothing of it.
    internal static class NamespaceMarker { }
}

namespace RoR2
{
    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        EntityState nextState;
        public EntityState state { get; private set; }

        static EntityState Create(SerializableEntityStateType type) => (EntityState)Activator.CreateInstance(type.stateType ?? typeof(Idle));

        void Awake() => SetState(Create(initialStateType.stateType != null ? initialStateType : mainStateType));

        public void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }
        public void SetNextState(EntityState newState) => nextState = newState;
        public void SetNextStateToMain() => SetNextState(Create(mainStateType));
        /// <summary>Refused when the current (or already queued) state asks a higher priority than the one given.</summary>
        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if ((nextState ?? state).GetMinimumInterruptPriority() > priority) return false;
            SetNextState(newState);
            return true;
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state.FixedUpdate();
        }
        void Update()
        {
            if (nextState != null) SetState(nextState);
            state.Update();
        }
        void OnDestroy() => state?.OnExit();
    }

    public sealed class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    public sealed class GenericSkill : MonoBehaviour
    {
        public string skillName;
        [SerializeField] SkillFamily _skillFamily;
        public int stock;
        public float rechargeStopwatch;

        /// <summary>
        /// This stub always uses the family's first variant. The game uses the variant chosen in
        /// the loadout.
        /// </summary>
        public SkillDef skillDef => _skillFamily && _skillFamily.variants.Length > 0 ? _skillFamily.variants[0].skillDef : null;
        /// <summary>
        /// Stock and interval come from the SkillDef alone in this stub. The game adds bonus stock
        /// and cooldown scaling from the body.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public float finalRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public EntityStateMachine stateMachine => skillDef ? GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == skillDef.activationStateMachineName) : null;
        /// <summary>A skill that begins its cooldown on its end recharges nothing while its state runs.</summary>
        public bool isCooldownBlocked
        {
            get
            {
                var machine = stateMachine;
                return skillDef && skillDef.beginSkillCooldownOnSkillEnd && machine && machine.state?.GetType() == skillDef.activationState.stateType;
            }
        }

        void Awake() { if (skillDef && skillDef.fullRestockOnAssign) stock = maxStock; }
        void FixedUpdate() { if (!isCooldownBlocked) RunRecharge(Time.fixedDeltaTime); }

        public void RunRecharge(float dt)
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch < finalRechargeInterval) return;
            stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
            rechargeStopwatch = stock >= maxStock ? 0f : rechargeStopwatch - finalRechargeInterval;
        }

        /// <summary>Starts the skill's activation state on its machine and spends its stock.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ExecuteIfReady()
        {
            var def = skillDef; var machine = stateMachine;
            if (!def || !machine || stock < def.requiredStock) return false;
            if (!machine.SetInterruptState((EntityState)Activator.CreateInstance(def.activationState.stateType), def.interruptPriority)) return false;
            stock -= def.stockToConsume;
            var body = GetComponent<CharacterBody>();
            if (def.cancelSprintingOnActivation && body) body.isSprinting = false;
            return true;
        }
    }

    public static class ViewablesCatalog
    {
        public sealed class Node
        {
            /// <summary>
            /// isFolder and parent are ignored in this stub, so no tree of nodes is built.
            /// </summary>
            public Node(string name, bool isFolder, Node parent) { this.name = name; }
            public readonly string name;
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public SerializableEntityStateType activationState;
        public int baseMaxStock = 1, requiredStock = 1, stockToConsume = 1, rechargeStock = 1;
        public float baseRechargeInterval;
        public bool fullRestockOnAssign = true, beginSkillCooldownOnSkillEnd, mustKeyPress, isCombatSkill, cancelSprintingOnActivation;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public Sprite icon;
    }

    public sealed class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public RoR2.ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = new Variant[0];
    }
}
