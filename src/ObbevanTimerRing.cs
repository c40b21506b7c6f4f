/*
 * Draws a 3-unit-thick band in 96 segments, bright up to progress and faint beyond. It is either a
 * full circle of radius 34 starting at the top, or a curved 100° arc of radius 83, and SetProgress
 * rebuilds only on a change above 0.001 or a switch of shape.
 */
using UnityEngine;
using UnityEngine.UI;
namespace BravaRio{
public sealed class ObbevanTimerRing:MaskableGraphic{
float progress=1f;
bool arc;
public void SetProgress(float value,bool curved){if(Mathf.Abs(progress-value)>.001f||arc!=curved){progress=value;arc=curved;SetVerticesDirty();}}
protected override void OnPopulateMesh(VertexHelper vh){
vh.Clear();
const int segments=96;
// The circle runs clockwise from 90°; the arc runs from 220° to 320°, since its negative sweep
// increases the angle.
float start=arc?220f:90f,sweep=arc?-100f:360f,inner=arc?83f:34f;
for(int i=0;i<segments;i++){
float a0=(start-i*sweep/segments)*Mathf.Deg2Rad,a1=(start-(i+1)*sweep/segments)*Mathf.Deg2Rad;
// At progress 0.5, segments 0 to 47 are bright.
Color32 c=i/(float)segments<progress?new Color(1,1,1,.95f):new Color(1,1,1,.18f);
int v=vh.currentVertCount;
Vector2[] p={new Vector2(Mathf.Cos(a0),Mathf.Sin(a0))*inner,new Vector2(Mathf.Cos(a0),Mathf.Sin(a0))*(inner+3),new Vector2(Mathf.Cos(a1),Mathf.Sin(a1))*(inner+3),new Vector2(Mathf.Cos(a1),Mathf.Sin(a1))*inner};
for(int k=0;k<4;k++){var vertex=UIVertex.simpleVert;vertex.position=p[k];vertex.color=c;vh.AddVert(vertex);}
vh.AddTriangle(v,v+1,v+2);vh.AddTriangle(v,v+2,v+3);
}}}}
