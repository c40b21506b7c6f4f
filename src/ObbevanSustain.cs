/*
 * Turns damage dealt by a body whose name token is OBBEVAN_NAME into recharge time for its special
 * skill, and heals that body while its Body state machine is in JoyrideState. On the server, the
 * static DamageDealt adds seconds to pending, and FixedUpdate moves them into UltimateCredit buff
 * stacks at one stack per hundredth of a second. The server and the copy with effective authority
 * then compare the stack count with accounted, and feed only the new stacks into the special's
 * recharge.
 */
using System.Linq;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace BravaRio {
    /// <summary>Turns damage Obbevan deals into recharge credit for his special skill, and heals
    /// him a share of his max HP while he is riding.</summary>
    public sealed class ObbevanSustain : MonoBehaviour {
        /// <summary>
        /// Worked example: 250 damage adds 2.5 to pending, which becomes 250 stacks.
        /// </summary>
        public const float SecondsPer100Damage = 1f;
        public const float MountHealFraction = 0.05f;
        public const float RideHealPerSecond = 0.02f;
        private CharacterBody body;
        private EntityStateMachine machine;
        private float pending;
        private float healClock;
        /// <summary>
        /// Stack count already turned into recharge on this copy.
        /// </summary>
        private int accounted;

        private void Awake() {
            body = GetComponent<CharacterBody>();
        }

        private bool InSpree() {
            if (!machine) {
                // Pick Body on the custom name, not the component order.
                machine = GetComponents<EntityStateMachine>()
                    .FirstOrDefault(m => m.customName == "Body");
            }
            return machine && machine.state is SpreeState;
        }

        public static void DamageDealt(DamageReport report) {
            if (!NetworkServer.active || report == null || !report.attackerBody
                || !report.victimBody || report.damageInfo.rejected || report.isFriendlyFire
                || report.attackerBody == report.victimBody) {
                return;
            }
            var attacker = report.attackerBody;
            if (attacker.baseNameToken != "OBBEVAN_NAME") {
                return;
            }
            if (!attacker.healthComponent.alive) {
                return;
            }
            var sustain = attacker.GetComponent<ObbevanSustain>();
            if (!sustain) {
                return;
            }
            var special = attacker.skillLocator.special;
            // No credit is earned during SpreeState when the special holds a single stock.
            if (!special || sustain.InSpree() && special.maxStock <= 1) {
                return;
            }
            // Overkill is capped at the victim's combined health before the hit, so 500 damage to
            // a 120 HP victim pays 1.2 seconds.
            float paid = Mathf.Min(Mathf.Max(0f, report.damageDealt),
                Mathf.Max(0f, report.combinedHealthBeforeDamage));
            if (float.IsNaN(paid) || float.IsInfinity(paid)) {
                return;
            }
            sustain.pending += paid * (SecondsPer100Damage / 100f);
        }

        private void FixedUpdate() {
            if (!body || !body.healthComponent || !body.healthComponent.alive) {
                // On death, unbanked credit and partial heal time are discarded.
                pending = healClock = 0f;
                return;
            }
            bool inSpree = InSpree();
            var special = body.skillLocator.special;

            if (NetworkServer.active) {
                if (inSpree && special.maxStock <= 1) {
                    pending = 0f;
                }
                // Keeps the stack count within int.MaxValue. The fraction below a hundredth stays
                // in pending for later ticks.
                int credit = Mathf.Min(Mathf.FloorToInt(pending * 100f),
                    int.MaxValue - body.GetBuffCount(Plugin.UltimateCredit));
                if (credit > 0) {
                    body.SetBuffCount(Plugin.UltimateCredit.buffIndex,
                        body.GetBuffCount(Plugin.UltimateCredit) + credit);
                    pending -= credit / 100f;
                }

                if (machine && machine.state is JoyrideState) {
                    healClock += Time.fixedDeltaTime;
                    // Heals in batches of half a second or more, scaled by the time elapsed. At
                    // 0.5 s this heals 1% of max HP, which is 2% per second overall.
                    if (healClock >= 0.5f) {
                        float t = healClock; healClock = 0f;
                        body.healthComponent.Heal(body.maxHealth * RideHealPerSecond * t, default(ProcChainMask), true);
                    }
                } else {
                    healClock = 0f;
                }
            }

            // The server and the effective-authority copy both apply newly granted credit.
            if (NetworkServer.active || Util.HasEffectiveAuthority(gameObject)) {
                int total = body.GetBuffCount(Plugin.UltimateCredit);
                // If the stack count falls, gained is negative and only accounted resyncs.
                int gained = total - accounted;
                accounted = total;
                if (gained > 0 && special && special.stock < special.maxStock
                    && (!inSpree || special.maxStock > 1)) {
                    if (inSpree) {
                        if (!special.isCooldownBlocked) {
                            // Credit goes straight into the stopwatch, followed by a near-zero
                            // RunRecharge step. While the skill is cooldown-blocked, the credit is
                            // lost because accounted has already advanced.
                            special.rechargeStopwatch += gained / 100f;
                            special.RunRecharge(0.0001f);
                        }
                    } else {
                        special.RunRecharge(gained / 100f);
                    }
                }
            }
        }
    }
}
