using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
namespace BravaRio{
// Harmony postfix: tag Obbevan's skin loadout row with the compact layout.
[HarmonyPatch]
internal static class CompactSkinRowPatch{
/// <summary>
/// Row is a nested type of LoadoutPanelController, so the target is found by name at runtime.
/// </summary>
static System.Reflection.MethodBase TargetMethod(){
return AccessTools.Method(AccessTools.Inner(typeof(LoadoutPanelController),"Row"),"FromSkin");
}
static void Postfix(object __result,BodyIndex bodyIndex){
// Only Obbevan's row is changed, and a null result from the original is left alone.
if(bodyIndex!=BodyCatalog.FindBodyIndex("ObbevanBody") || __result==null)return;
RectTransform container=AccessTools.Field(__result.GetType(),"buttonContainerTransform").GetValue(__result) as RectTransform;
// The check keeps a second component off a row that is built again.
if(container && !container.GetComponent<CompactSkinRow>()){
var row=container.gameObject.AddComponent<CompactSkinRow>();
row.highlight=AccessTools.Field(__result.GetType(),"choiceHighlightRect").GetValue(__result) as RectTransform;
}
}
}
// Keep each skin button square and size it so the buttons fit the row's
// width, between 18 and 36 units, with the highlight following along.
public sealed class CompactSkinRow:MonoBehaviour{
public RectTransform highlight;
float last=-1f;
void LateUpdate(){
var row=(RectTransform)transform;float width=row.rect.width;
// Runs only when the width is known and has changed by 0.1 or more since the last applied layout.
if(width<=0f || Mathf.Abs(width-last)<.1f)return;
var buttons=GetComponentsInChildren<MPButton>(true);
if(buttons.Length<2)return;
last=width;
// Width minus 4-unit gaps and 8 units of padding, split evenly; e.g. width 200 with 5 buttons
// gives (200-16-8)/5 = 35.2, clamped to 18..36.
float size=Mathf.Clamp((width-4*(buttons.Length-1)-8)/buttons.Length,18,36);
// The highlight frame is 4 units larger so it surrounds the selected button.
if(highlight)highlight.sizeDelta=new Vector2(size+4,size+4);
var grid=GetComponent<GridLayoutGroup>();
if(grid){grid.cellSize=new Vector2(size,size);grid.spacing=new Vector2(4,4);}
var layout=GetComponent<HorizontalLayoutGroup>();
if(layout){layout.spacing=4;layout.childForceExpandWidth=false;layout.childForceExpandHeight=false;layout.childControlWidth=true;layout.childControlHeight=true;}
foreach(var button in buttons){
var t=(RectTransform)button.transform;t.localScale=Vector3.one;
t.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,size);
t.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,size);
// Layout groups read LayoutElement sizes, so one is set on each button as well as its rect.
var le=button.GetComponent<LayoutElement>()??button.gameObject.AddComponent<LayoutElement>();
le.minWidth=le.preferredWidth=size;le.minHeight=le.preferredHeight=size;le.flexibleWidth=le.flexibleHeight=0;
}
LayoutRebuilder.MarkLayoutForRebuild(row);
}
}}
