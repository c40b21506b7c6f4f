/*
 * Shows a glow overlay on the weapon renderers and lightning arcs at two muzzle bones while the
 * Weapon state machine holds an unfired ExecutionVolley and the body lives. Binding to the model
 * waits in LateUpdate until it exists. A charge ratio ramping over 0.9 seconds brightens glow and
 * arcs; disabling hides everything and destruction frees the material.
 */
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;

namespace BravaRio{
/// <summary>
/// Order 12040 runs this LateUpdate after scripts with lower order values.
/// </summary>
[DefaultExecutionOrder(12040)]
public sealed class GunChargeEnergy:MonoBehaviour{
readonly List<SkinnedMeshRenderer> skins=new List<SkinnedMeshRenderer>();
readonly List<LineRenderer> arcs=new List<LineRenderer>();
/// <summary>
/// Entry 0 is bone_0931 and 1 is bone_0932; arcs come three per muzzle, so arc i uses muzzles[i/3].
/// </summary>
Transform[] muzzles=new Transform[2];
CharacterBody body;
EntityStateMachine weapon;OriginalModel model;Material glow;bool bound;
void Start(){
body=GetComponent<CharacterBody>();
weapon=GetComponents<EntityStateMachine>().First(m=>m.customName=="Weapon");
glow=new Material(ObbevanVfx.TrailMaterial){mainTexture=Texture2D.whiteTexture,name="ObbevanChargedGuns"};
}
void LateUpdate(){
// Retried each frame; bound is set only after overlays and arcs are built, so they are built once.
if(!bound){if(!body.modelLocator||!body.modelLocator.modelTransform)return;
model=body.modelLocator.modelTransform.GetComponentInChildren<OriginalModel>();if(!model)return;
foreach(var weaponRenderer in model.weapons)skins.Add(SurfaceEnergy.Overlay(weaponRenderer,glow,"ExecutionGunGlow"));
for(int g=0;g<2;g++){string boneName=g==0?"bone_0931":"bone_0932";
// With no matching bone this is null, and those three arcs stay disabled.
muzzles[g]=System.Array.Find(model.bones,t=>t.name==boneName);
for(int i=0;i<3;i++){var line=BlueGunVfx.Line(transform,"ExecutionGunLightning",.018f);line.positionCount=9;arcs.Add(line);}}
bound=true;}
var volley=weapon.state as ExecutionVolley;
bool active=volley!=null && !volley.Fired && GetComponent<CharacterBody>().healthComponent.alive;
// ChargeAge 0.45 gives r 0.5 and glow alpha 0.225; from 0.9 on, r is 1 and alpha 0.3.
float r=active?Mathf.Clamp01(volley.ChargeAge/.90f):0f;
glow.SetColor("_TintColor",JudgePalette.Tint(body,new Color(.015f,.09f,.20f,.15f+.15f*r)));
foreach(var renderer in skins)renderer.enabled=active;
for(int i=0;i<arcs.Count;i++){var line=arcs[i];Transform muzzle=muzzles[i/3];line.enabled=active && muzzle;if(!line.enabled)continue;
// Draw a flickering fog of short arcs at each gun's muzzle, brightening
// as the volley charges.
line.startColor=JudgePalette.Tint(body,new Color(.4f,.85f,1,.45f+.5f*r));line.endColor=JudgePalette.Tint(body,new Color(.02f,.3f,1f,.15f));
// The shape changes twelve times a second, so arcs jump rather than drift.
int tick=Mathf.FloorToInt(Time.time*12f);
// Nine points spiral along the muzzle's local z from about -0.323 to 0.057, at radius 0.03 to
// 0.08.
for(int j=0;j<9;j++){float a=j/8f,angle=i*2.1f+a*7f+tick*.37f,radius=.055f+.025f*Mathf.Sin(j*13+tick*7+i);
line.SetPosition(j,muzzle.TransformPoint(new Vector3(Mathf.Cos(angle)*radius,Mathf.Sin(angle)*radius,(a-.85f)*.38f)));}
}
}
void OnDisable(){foreach(var renderer in skins)if(renderer)renderer.enabled=false;foreach(var line in arcs)if(line)line.enabled=false;}
void OnDestroy(){if(glow)Object.Destroy(glow);}
}}
