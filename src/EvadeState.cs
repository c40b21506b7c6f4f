/*
 * Dash skill state: the authority picks a flat, normalized direction from move input, or from the
 * aim ray when input is under 0.1 long, and pushes the body along it each tick. Only the server
 * adds the barrier, and OnSerialize carries the direction to other peers.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BravaRio
{
    public sealed class EvadeState : BaseSkillState
    {
        Vector3 direction;
        public float AnimationTime => fixedAge;
        public Vector3 Direction => direction;
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority)
            {
                direction = inputBank.moveVector;
                if (direction.sqrMagnitude < .01f) direction = GetAimRay().direction;
                // If the aim ray is vertical, flattening leaves a zero vector, normalized stays
                // zero and the dash does not move.
                direction.y = 0;
                direction = direction.normalized;
            }
            if (NetworkServer.active && healthComponent) healthComponent.AddBarrier(characterBody.maxHealth * .3f);
            characterBody.isSprinting = false;
            if (!OriginalSoundMixer.Skill(2, transform.position)) Util.PlaySound("Play_commando_shift", gameObject);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            // 20 units per second over the 0.4 s before SetNextStateToMain gives the 8 m dash.
            characterMotor.rootMotion += direction * (20f * Time.fixedDeltaTime);
            if (fixedAge >= .4f) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(direction); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); direction = r.ReadVector3(); }
    }
}
