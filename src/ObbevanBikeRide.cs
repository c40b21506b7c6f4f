using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using R2API;
using AK.Wwise;

namespace BravaRio{
// Activating the bike equipment mounts the bike through the body's BikeInput,
// on the server only.
[HarmonyPatch(typeof(EquipmentSlot),"PerformEquipmentAction")]
public static class BikeEquipmentAction{
static bool Prefix(EquipmentSlot __instance,EquipmentDef equipmentDef,ref bool __result){
// Any other equipment runs the normal action.
if(equipmentDef!=Plugin.BikeEquipment)return true;
var input=__instance.characterBody?__instance.characterBody.GetComponent<BikeInput>():null;
// Clients report failure; mounting needs a BikeInput and a successful Mount on the server.
__result=NetworkServer.active && input && input.Mount();
return false;
}
}
// While the bike equipment is held, an accepted release request consumes the
// equipment activation instead of firing it.
[HarmonyPatch(typeof(EquipmentSlot),"ExecuteIfReady")]
public static class BikeEquipmentRelease{
static bool Prefix(EquipmentSlot __instance,ref bool __result){
CharacterBody body=__instance.characterBody;
// Only the server, and only while the bike equipment is current, can turn activation into a
// release.
if(!NetworkServer.active || !body || !body.inventory || body.inventory.currentEquipmentIndex!=Plugin.BikeEquipment.equipmentIndex)return true;
var input=body.GetComponent<BikeInput>();
if(!input || !input.RequestRelease())return true;
// False with the original skipped means no activation and no charge spent.
__result=false;
return false;
}
}
}
