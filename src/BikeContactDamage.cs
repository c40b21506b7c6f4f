/*
 * On the server only, this deals contact damage while the body's "Body" state machine is in
 * JoyrideState. Awake caches the body and that machine. Each FixedUpdate sweeps a capsule from
 * last step's foot point to this step's. Every enemy hurtbox the capsule touches is checked for
 * team, cooldown and a clear world line, then damaged, and the global hit events are fired. The
 * riding flag tracks the previous step's ride state, so the first riding step starts the sweep in
 * place and leaving the ride clears all cooldowns.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

// Server-authoritative continuous damage along the rider's swept capsule, with
// per-enemy cooldowns.
namespace BravaRio {
    public sealed class BikeContactDamage : MonoBehaviour {
        CharacterBody body;
        EntityStateMachine machine;
        Vector3 previous;
        bool riding;
        /// <summary>
        /// Maps each victim's HealthComponent to the Time.fixedTime before which it cannot be hit
        /// again. It is emptied when a ride ends, so every new ride starts with no cooldowns.
        /// </summary>
        readonly Dictionary<HealthComponent, float> nextHits = new Dictionary<HealthComponent, float>();

        void Awake() {
            body = GetComponent<CharacterBody>();
            // If more than one machine is named "Body", the last one wins. If none is, machine
            // stays null and Riding is false.
            foreach (var component in GetComponents<EntityStateMachine>()) if (component.customName == "Body") machine = component;
        }

        public bool Riding => machine && machine.state is JoyrideState;

        void FixedUpdate() {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            if (!Riding) {
                if (riding) nextHits.Clear();
                riding = false;
                return;
            }
            // The sample point sits 0.8 units above the feet, so the capsule runs through the
            // rider's lower body rather than along the ground.
            Vector3 feet = body.footPosition + Vector3.up * 0.8f;
            // On the first riding step previous equals feet, so the capsule collapses to a sphere
            // and never sweeps from a position left over from an earlier ride.
            if (!riding) { previous = feet; riding = true; }
            foreach (var collider in Physics.OverlapCapsule(previous, feet, BikeBalance.ContactRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                var hurtBox = collider.GetComponent<HurtBox>();
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                var health = hurtBox.healthComponent;
                var victim = health.body;
                // Skips the rider itself, allies and the Neutral team.
                if (!victim || victim == body || !victim.teamComponent || victim.teamComponent.teamIndex == body.teamComponent.teamIndex || victim.teamComponent.teamIndex == TeamIndex.Neutral) continue;
                if (nextHits.TryGetValue(health, out float next) && Time.fixedTime < next) continue;
                Vector3 delta = feet - previous;
                // Projects the collider's bounds centre onto the sweep segment and clamps it to
                // 0..1. For example, with previous (0,0,0), feet (4,0,0) and centre (1,0,2): dot 4
                // / 16 gives t 0.25, so startPoint is (1,0,0). A near-zero sweep uses t 0.
                float t = delta.sqrMagnitude > 0.00001f ? Mathf.Clamp01(Vector3.Dot(collider.bounds.center - previous, delta) / delta.sqrMagnitude) : 0f;
                Vector3 startPoint = previous + delta * t;
                Vector3 contact = collider.ClosestPoint(startPoint);
                // A world-layer hit between the sweep and the contact point blocks damage through
                // walls. No cooldown is set, so the enemy can still be hit on a later step.
                if (Physics.Linecast(startPoint, contact, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // The cooldown is stored before TakeDamage, so this victim is skipped until the
                // interval passes even if it shows up twice in this overlap.
                nextHits[health] = Time.fixedTime + BikeBalance.ContactInterval;
                // Scales with the body's damage stat, rolls crit from the body and applies no
                // knockback.
                var info = new DamageInfo { attacker = gameObject, inflictor = gameObject, damage = body.damage * BikeBalance.ContactDamage, position = contact, procCoefficient = 0.5f, crit = body.RollCrit(), force = Vector3.zero };
                health.TakeDamage(info);
                GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                GlobalEventManager.instance.OnHitAll(info, health.gameObject);
            }
            // Advancing previous only at the end keeps each step's capsule covering exactly the
            // ground travelled since the last step.
            previous = feet;
        }
    }
}
