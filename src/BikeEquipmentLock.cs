/*
 * Keeps equipment slot 0 fixed to the bike equipment for the OBBEVAN_NAME survivor. Locked looks
 * at the inventory's master: first its live body, then its body prefab, so the lock also applies
 * before the body spawns. One patch rejects any SetEquipment write to slot 0 whose equipment is
 * not the bike. The other stops a pickup grant that would land in slot 0, leaving the pickup in
 * the world.
 */
using HarmonyLib;
using RoR2;
using System.Reflection;

// For this survivor, equipment slot 0 is locked to the bike equipment and
// pickups that would land in that slot are refused.
namespace BravaRio {
    internal static class BikeEquipmentLock {
        internal static bool IsObbevan(CharacterBody body) => body && body.baseNameToken == "OBBEVAN_NAME";
        internal static bool Locked(Inventory inventory) {
            var master = inventory.GetComponent<CharacterMaster>();
            return master && (IsObbevan(master.GetBody()) || (master.bodyPrefab && IsObbevan(master.bodyPrefab.GetComponent<CharacterBody>())));
        }
    }

    [HarmonyPatch]
    internal static class BikeInventoryLockPatch {
        /// <summary>
        /// Targets the SetEquipment overload that takes EquipmentState and EquipmentLocation by
        /// reference.
        /// </summary>
        static MethodBase TargetMethod() => AccessTools.Method(typeof(Inventory), nameof(Inventory.SetEquipment), new[] { typeof(EquipmentState).MakeByRefType(), typeof(EquipmentLocation).MakeByRefType() });

        /// <summary>
        /// The write goes through if the bike equipment is not loaded, the slot is not 0, the
        /// inventory is not locked, or the equipment is the bike itself.
        /// </summary>
        static bool Prefix(Inventory __instance, ref EquipmentState equipmentState, ref EquipmentLocation location) =>
            !Plugin.BikeEquipment || location.slot != 0 || !BikeEquipmentLock.Locked(__instance) || equipmentState.equipmentIndex == Plugin.BikeEquipment.equipmentIndex;
    }

    [HarmonyPatch(typeof(EquipmentDef), nameof(EquipmentDef.AttemptGrant))]
    internal static class BikePickupLockPatch {
        static bool Prefix(ref PickupDef.GrantContext context) {
            if (!BikeEquipmentLock.IsObbevan(context.body) || !context.body.inventory) return true;
            var query = Inventory.EquipmentLocationQueryArgs.defaultPickup;
            // Uses the default pickup query to find where the pickup would land. Any slot other
            // than 0 lets the grant proceed.
            if (context.body.inventory.FindBestEquipmentLocationOrCurrent(ref query).slot != 0) return true;
            context.shouldDestroy = false;
            context.shouldNotify = false;
            // Restarting the controller's wait time delays the next pickup attempt.
            if (context.controller) context.controller.StartWaitTime();
            return false;
        }
    }
}
