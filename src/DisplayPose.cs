/*
 * Poses the model from the intro clip once Initialize has run; until then LateUpdate does nothing.
 * Initialize caches the bones by name, snapshots their rest pose and finds the clip's final
 * facing. Each LateUpdate advances elapsed, following the sound mixer's preview time or else the
 * unscaled clock, then Apply turns the model toward the camera, restores the rest pose, samples
 * the clip and the braids. OnEnable resets the timing so re-enabling restarts the pose and polls
 * for the sound again.
 */
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using System.Linq;
using R2API;
using System.IO;
using AK.Wwise;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using RoR2.UI;

namespace BravaRio{
// Replay the original intro clip from its first key, with the bike hidden
// and the weapons shown, timed to the entrance sound when it plays.
public sealed class DisplayPose:MonoBehaviour{
public int Samples{get;private set;}
OriginalModel model;
OriginalAnimation intro;
System.Collections.Generic.Dictionary<string,Transform> bones;
/// <summary>
/// Rest pose, index-aligned with model.bones; Apply restores it before every sample so the clip
/// lands on the rest pose, not the previous frame's pose.
/// </summary>
Vector3[] positions;Vector3[] scales;Quaternion[] rotations;
float elapsed,lastPoseTime=-1f;
bool entranceSound,audioFallback;float audioWait;
Vector3 finalForward;
SelectionBraids braids;
public float PoseTime{get{return Mathf.Min(elapsed,intro.Duration);}}
public void Initialize(OriginalModel value){
model=value;
bones=System.Linq.Enumerable.ToDictionary(model.bones,b=>b.name,b=>b);
positions=System.Linq.Enumerable.Select(model.bones,b=>b.localPosition).ToArray();
rotations=System.Linq.Enumerable.Select(model.bones,b=>b.localRotation).ToArray();
scales=System.Linq.Enumerable.Select(model.bones,b=>b.localScale).ToArray();
intro=OriginalAnimation.Load(Path.Combine(Plugin.Assets,"animations/00000001A9B2.owanimclip"));
foreach(var renderer in model.bike)renderer.enabled=false;
foreach(var renderer in model.weapons)renderer.enabled=true;
braids=new SelectionBraids(bones,null);
// Sample the final frame to find the direction the clip ends facing.
intro.Sample(bones,intro.Duration,1,false);
// A horizontal line across the two bones, crossed with up, gives the facing; it is moved into
// model space, then flattened and normalized.
finalForward=model.transform.InverseTransformDirection(Vector3.Cross(bones["bone_000D"].position-bones["bone_0036"].position,Vector3.up));
finalForward.y=0;finalForward.Normalize();
Apply();
}
void Apply(){
// The clip's final frame establishes its overall yaw. Turn that direction
// toward the main camera, so the handoff does not jump.
var camera=Camera.main;
if(camera){
var toCamera=camera.transform.position-model.transform.position;toCamera.y=0;
// Both thresholds keep LookRotation off near-zero vectors; the rotation maps finalForward onto the
// camera direction, plus a 10° yaw.
if(toCamera.sqrMagnitude>.01f && finalForward.sqrMagnitude>.1f)
model.transform.rotation=Quaternion.AngleAxis(10,Vector3.up)*Quaternion.LookRotation(toCamera)*Quaternion.Inverse(Quaternion.LookRotation(finalForward));
}
// Repeated times skip resampling, but the camera turn above still runs every frame.
float t=Mathf.Min(elapsed,intro.Duration);if(t==lastPoseTime)return;lastPoseTime=t;
for(int i=0;i<model.bones.Length;i++){
var bone=model.bones[i];bone.localPosition=positions[i];bone.localRotation=rotations[i];bone.localScale=scales[i];
}
// Past the clip's end the pose holds on its last frame.
if(elapsed<intro.Duration)intro.Sample(bones,elapsed,1,false);
else intro.Sample(bones,intro.Duration,1,false);
Samples++;
braids.Sample(t);
}
static int Depth(Transform t){int n=0;while(t.parent){n++;t=t.parent;}return n;}
void LateUpdate(){
if(intro==null)return;
// Preview is polled each frame until it reports the sound; after one second of unscaled time
// without it, the unscaled clock takes over, so elapsed stays 0 for about that second.
if(!entranceSound&&!audioFallback){
entranceSound=OriginalSoundMixer.Preview(this);
audioWait+=Time.unscaledDeltaTime;
if(!entranceSound&&audioWait>1)audioFallback=true;
}
float audioTime;
if(entranceSound&&OriginalSoundMixer.PreviewTime(this,out audioTime))elapsed=audioTime;
else if(audioFallback||entranceSound)elapsed+=Time.unscaledDeltaTime;
Apply();
}
/// <summary>
/// Cleared so a re-enabled pose starts from zero and waits for the sound again.
/// </summary>
void OnEnable(){elapsed=0;lastPoseTime=-1;audioWait=0;entranceSound=false;audioFallback=false;}
void OnDisable(){OriginalSoundMixer.StopPreview(this);}
void OnDestroy(){OriginalSoundMixer.StopPreview(this);}
}
}
