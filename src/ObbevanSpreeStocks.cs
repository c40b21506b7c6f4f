/*
 * Draws three stars left to right; the first count are bright, the rest dim, and SetCount rebuilds
 * the mesh only when count changes.
 */
using UnityEngine;
using UnityEngine.UI;
namespace BravaRio{
// Three six-pointed stars: filled while stocks remain, dimmed once spent.
public sealed class ObbevanSpreeStocks:MaskableGraphic{
int count=3;
public void SetCount(int value){if(count!=value){count=value;SetVerticesDirty();}}
protected override void OnPopulateMesh(VertexHelper vh){
vh.Clear();
for(int i=0;i<3;i++){
// Centers sit at x -23, 0 and 23, the middle one 2 lower.
Vector2 center=new Vector2((i-1)*23,i==1?-2:0);
Color32 fill=i<count?new Color(1,1,1,.98f):new Color(.33f,.36f,.41f,.65f);
float offset=(i-1)*12+15;
int c=vh.currentVertCount;var v=UIVertex.simpleVert;v.position=center;v.color=fill;vh.AddVert(v);
for(int j=0;j<12;j++){
// Twelve points 30° apart alternate radius 8 and 3.2, giving six tips; offsets 3°, 15° and 27°
// turn each star differently.
float a=(offset+j*30)*Mathf.Deg2Rad,r=j%2==0?8:3.2f;
v.position=center+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*r;vh.AddVert(v);
}
// The modulo closes the fan back to the first rim point.
for(int j=0;j<12;j++)vh.AddTriangle(c,c+1+j,c+1+(j+1)%12);
}}}}
