using UnityEngine;
using UnityEngine.UI;
namespace BravaRio{
// Slim vertical charge bar with side rails, end caps and a red fill.
public sealed class ObbevanChargeBar:MaskableGraphic{
public float Progress{get;private set;}
public void SetProgress(float value){
value=Mathf.Clamp01(value);
// The 0.001 threshold avoids rebuilding the mesh every frame for tiny changes; reaching zero
// always applies, so an empty bar draws no fill.
if(Mathf.Abs(Progress-value)>.001f||value==0f&&Progress>0f){Progress=value;SetVerticesDirty();}
}
void Box(VertexHelper vh,float x,float y,float w,float h,Color c){
int v=vh.currentVertCount;
Vector2[] p={new Vector2(x,y),new Vector2(x+w,y),new Vector2(x+w,y+h),new Vector2(x,y+h)};
for(int i=0;i<4;i++){var vertex=UIVertex.simpleVert;vertex.position=p[i];vertex.color=c;vh.AddVert(vertex);}
vh.AddTriangle(v,v+1,v+2);vh.AddTriangle(v,v+2,v+3);
}
protected override void OnPopulateMesh(VertexHelper vh){
vh.Clear();
// Track, end caps and fill.
Box(vh,-6,-128,12,256,new Color(.025f,.035f,.06f,.70f));
Box(vh,-9,-120,2,240,new Color(.80f,.90f,1,.80f));
Box(vh,7,-120,2,240,new Color(.80f,.90f,1,.80f));
Cap(vh,128,1);Cap(vh,-128,-1);
// Fill grows up from -124 over at most 248 units, e.g. progress 0.5 gives 124; the 2-unit
// highlight rides its top edge.
if(Progress>0){float h=248*Progress;Box(vh,-5,-124,10,h,new Color(.80f,.03f,.12f,.90f));Box(vh,-3,-124,4,h,new Color(1.00f,.18f,.27f,1));Box(vh,-5,-124+h-2,10,2,new Color(1.00f,.75f,.78f,1));}
}
/// <summary>
/// Arrowhead cap pointing away from the bar: sign 1 points up at the top, -1 down at the bottom;
/// the fourth point notches the base.
/// </summary>
void Cap(VertexHelper vh,float y,float sign){int v=vh.currentVertCount;Vector2[] p={new Vector2(-9,y-sign*8),new Vector2(0,y),new Vector2(9,y-sign*8),new Vector2(0,y-sign*3)};for(int i=0;i<4;i++){var vertex=UIVertex.simpleVert;vertex.position=p[i];vertex.color=Color.white;vh.AddVert(vertex);}vh.AddTriangle(v,v+1,v+3);vh.AddTriangle(v+1,v+2,v+3);}
}}
