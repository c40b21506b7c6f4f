/*
 * A Harmony prefix and postfix wrap HealthComponent.TakeDamage on the server for the body whose
 * baseNameToken is OBBEVAN_NAME. The prefix stores the incoming damage in __state before changing
 * anything. The postfix writes that value back, so the caller's DamageInfo comes out of the call
 * with its original damage.
 */
using HarmonyLib;
using RoR2;

// Flat 30% damage reduction while riding the Joyride (or the Spree gun state);
// fall damage is ignored while riding.
namespace BravaRio {
    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
    public static class BikeDamageReduction {
        static bool Prefix(HealthComponent __instance, DamageInfo damageInfo, out float __state) {
            __state = damageInfo.damage;
            if (!UnityEngine.Networking.NetworkServer.active) return true;
            var self = __instance.body;
            if (!self || self.baseNameToken != "OBBEVAN_NAME") return true;
            bool riding = false, gun = false;
            foreach (var component in self.GetComponents<EntityStateMachine>()) {
                // Only the first machine named "Body" is checked.
                if (component.customName == "Body") { riding = component.state is JoyrideState; gun = component.state is SpreeState; break; }
            }
            // Returning false skips TakeDamage entirely, so riding fall damage deals nothing.
            if (riding && (ulong)(damageInfo.damageType & DamageType.FallDamage) != 0) return false;
            if (riding || gun) damageInfo.damage *= BikeBalance.DamageMultiplier;
            return true;
        }

        static void Postfix(DamageInfo damageInfo, float __state) => damageInfo.damage = __state;
    }
}
