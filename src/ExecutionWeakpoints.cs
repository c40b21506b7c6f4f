using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;
namespace BravaRio{
// Show the vanilla sniper weakpoint markers on any HUD that watches this body
// while the execution volley is charged and not yet fired.
public sealed class ExecutionWeakpoints:MonoBehaviour{
readonly Dictionary<HUD,GameObject> displays=new Dictionary<HUD,GameObject>();
EntityStateMachine weapon;
static GameObject visualizer;
public static void ModifyDamage(RoR2.BulletAttack attack,ref RoR2.BulletAttack.BulletHit hit,DamageInfo info){
// Non-weakpoint hits are left unchanged.
if(!hit.isSniperHit)return;
// Weakpoint hits keep the attack's crit roll, deal 150% damage and proc,
// and use the sniper damage color.
info.crit=attack.isCrit;
info.damage*=1.5f;info.procCoefficient*=1.5f;
info.damageColorIndex=DamageColorIndex.Sniper;
}
void Start(){
// First throws if the body has no state machine named Weapon.
weapon=GetComponents<EntityStateMachine>().First(m=>m.customName=="Weapon");
// The clone is built once and shared by every instance.
if(!visualizer){
var light=Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/Railgunner/RailgunnerSniperTargetVisualizerLight.prefab").WaitForCompletion();
visualizer=PrefabAPI.InstantiateClone(light,"ObbevanCleanWeakpointVisualizer",false);
// Hide the faded center ring and keep the markers from catching clicks.
foreach(var image in visualizer.GetComponentsInChildren<UnityEngine.UI.Image>(true)){
if(image.sprite && image.sprite.name=="texUIHologramFaded")image.enabled=false;
image.raycastTarget=false;
}
}
}
void LateUpdate(){
var volley=weapon?weapon.state as ExecutionVolley:null;
// Markers show only while the volley is charged, unfired and the owner alive.
bool visible=volley!=null && !volley.Fired && GetComponent<CharacterBody>().healthComponent.alive;
foreach(var hud in HUD.readOnlyInstanceList){
bool active=visible && hud.targetBodyObject==gameObject;
// Each HUD gets its own display, built lazily the first time it should show.
if(!displays.TryGetValue(hud,out GameObject display) && active && visualizer){
// Parent it as a root-canvas child, like vanilla's PointViewers,
// so prefab trackers cannot shift their RectTransform anchors.
display=new GameObject("ObbevanExecutionWeakpoints",typeof(RectTransform));
// Kept inactive until set up, then shown or hidden with the volley.
display.SetActive(false);
var rect=(RectTransform)display.transform;
rect.SetParent(hud.mainContainer.transform,false);
// Stretch to fill the container.
rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=rect.offsetMax=Vector2.zero;
display.AddComponent<PointViewer>();
display.AddComponent<SniperTargetViewer>().visualizerPrefab=visualizer;
displays.Add(hud,display);
}
if(display)display.SetActive(active);
}
}
/// <summary>
/// Hidden when disabled; destroyed only with this component.
/// </summary>
void OnDisable(){foreach(var d in displays.Values)if(d)d.SetActive(false);}
void OnDestroy(){foreach(var d in displays.Values)if(d)Destroy(d);displays.Clear();}
}
}
