/*
 * Builds a procedural broom from swept tube meshes and runs a scripted photo session over the
 * opening game. Broom returns an inactive root holding a shaft built from OpeningBroomMount data,
 * 32 twigs and three copper bands. OpeningAtelierPhoto warms the simulation up, then either shoots
 * a set of fixed viewpoints or, with -atelier-film, records numbered frame sequences at 24 fps,
 * and quits when done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
public static class OpeningAtelier {
 static Material Mat(string n,Color c){Material m=new Material(Shader.Find("Standard"));m.name=n;m.color=c;m.SetFloat("_Glossiness",.19f);return m;}
 /// <summary>
 /// Extrudes a ring of sides vertices around each point of line, with radius rr[i]; rr must be at
 /// least as long as line. The ring frame is carried forward by projecting the previous side vector
 /// onto each new tangent's plane, which keeps rings from twisting. Consecutive rings are joined by
 /// two triangles per side, with the modulo closing the tube; the ends stay open.
 /// </summary>
 static void Sweep(Transform p,string n,Vector3[] line,float[]rr,Material mat,int sides){
  var verts=new List<Vector3>();var tri=new List<int>();Vector3 prev=Vector3.right;
  for(int i=0;i<line.Length;i++){
   // The tangent uses neighbouring points, falling back to a one-sided difference at either end.
   Vector3 tan=(line[Mathf.Min(i+1,line.Length-1)]-line[Mathf.Max(i-1,0)]).normalized;
   prev=Vector3.ProjectOnPlane(prev,tan).normalized;Vector3 b=Vector3.Cross(tan,prev);
   for(int s=0;s<sides;s++){float a=s*Mathf.PI*2/sides;verts.Add(line[i]+(prev*Mathf.Cos(a)+b*Mathf.Sin(a))*rr[i]);}
   if(i>0)for(int s=0;s<sides;s++){int a=(i-1)*sides+s,b2=(i-1)*sides+(s+1)%sides,c=i*sides+s,d=i*sides+(s+1)%sides;tri.AddRange(new[]{a,b2,c,b2,d,c});}
  }
  Mesh mesh=new Mesh();mesh.SetVertices(verts);mesh.SetTriangles(tri,0);mesh.RecalculateNormals();
  var go=new GameObject(n,typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(p,false);go.GetComponent<MeshFilter>().mesh=mesh;go.GetComponent<MeshRenderer>().sharedMaterial=mat;
 }
 public static GameObject Broom(Transform parent){
  var root=new GameObject("Чистомёт-2026 • лоза и медь");root.transform.SetParent(parent,false);
  var ash=Mat("Морёный ясень",new Color(.33f,.165f,.074f));
  var willow=Mat("Золотая ива",new Color(.61f,.36f,.14f));
  var dark=Mat("Тёмные прутья",new Color(.31f,.18f,.07f));
  var copper=Mat("Медная оплётка",new Color(.86f,.56f,.21f));
  Sweep(root.transform,"Резная рукоять",Array.ConvertAll(OpeningBroomMount.Shaft,(System.Numerics.Vector3 v)=>new Vector3(v.X,v.Y,v.Z)),OpeningBroomMount.Radius,ash,10);
  for(int i=0;i<32;i++){
   // An angle step of about 2.4 rad scatters the 32 twigs evenly around the shaft; spread varies
   // between 0.065 and 0.135.
   float a=i*2.39996f;Vector3 d=new Vector3(Mathf.Cos(a),Mathf.Sin(a),0);float spread=.1f+.035f*Mathf.Sin(i*.8f);
   Sweep(root.transform,"Прут "+i,new[]{d*.037f+Vector3.back*.53f,d*.067f+Vector3.back*.71f,d*spread+Vector3.back*.96f,d*.11f+Vector3.back*(1.05f+.09f*Mathf.Cos(a*6))+Vector3.up*.035f},new[]{.017f,.023f,.016f,.002f},i%3==0?dark:willow,5);
  }
  // Three short bands at z -0.56, -0.607 and -0.654, each 5 mm wider in radius than the last.
  for(int i=0;i<3;i++){float z=-.56f-.047f*i;Sweep(root.transform,"Медная вязь",new[]{new Vector3(0,0,z),new Vector3(0,0,z-.019f)},new[]{.053f+i*.005f,.053f+i*.005f},copper,18);}
  // Returned disabled, so the caller decides when to show it.
  root.SetActive(false);return root;
 }
}
public sealed class OpeningAtelierPhoto:MonoBehaviour{
 OpeningPlay g;string dir;
 public void Begin(OpeningPlay p,string folder){g=p;dir=folder;StartCoroutine(Album());}
 /// <summary>
 /// The value -999 means no separate body yaw, so the body faces the look direction.
 /// </summary>
 void Place(float x,float z,float yaw,float pitch,float bodyYaw=-999){
  Vector3 look=Quaternion.Euler(0,yaw,0)*Vector3.forward;
  Vector3 body=bodyYaw==-999?look:Quaternion.Euler(0,bodyYaw,0)*Vector3.forward;
  g.Hero.Spawn(g.FloorAt(new Vector3(x,15.7f,z)),body);g.Lens.Orient(look,pitch);g.Lens.Frame(g.Hero,null,false,.1f,false);
 }
 void Snap(string name){Texture2D shot=ScreenCapture.CaptureScreenshotAsTexture();if(shot){File.WriteAllBytes(Path.Combine(dir,name+".jpg"),shot.EncodeToJPG(94));Destroy(shot);}}
 IEnumerator Take(float x,float z,float yaw,float pitch,string name){
  Place(x,z,yaw,pitch);
  // 14 steps at 1/30 s, with one frame each, let the camera and scene settle before the capture.
  for(int i=0;i<14;i++){g.Tick(default(OpeningInput),1f/30);yield return null;}
  yield return new WaitForEndOfFrame();Snap(name);
 }
 IEnumerator Album(){
  yield return null;
  // 148 steps, about 4.9 s of game time, run before any shot.
  for(int i=0;i<148;i++)g.Tick(default(OpeningInput),1f/30);
  bool film=Array.IndexOf(Environment.GetCommandLineArgs(),"-atelier-film")>=0;
  // Fixes game time at 24 frames per rendered second so film frames are evenly spaced regardless
  // of render speed.
  Time.captureFramerate=24;
  if(!film){
   yield return Take(73.97f,106f,86,-4,"01-Упаковка-тот-же-ракурс");
   yield return Take(75.5f,104.1f,-12,-6,"02-Упаковочная-линия");
   yield return Take(41.4f,105.85f,9,-3,"03-Варка");
   yield return Take(89.8f,106.55f,11,-3,"04-Маркировка");
   yield return Take(57.4f,106.3f,7,-3,"05-Фасовка");
   yield return Take(105.2f,106.25f,13,-3,"06-Отгрузка");
   yield return Take(121.25f,106.45f,-8,-3,"07-Склад");
   yield return Take(38.8f,89.3f,19,-13,"08-Мануфактура");
  }else{
   yield return Take(5.95f,2.45f,-18,-25,"09-Двор-и-небо");
   for(int i=0;i<144;i++){g.Tick(default(OpeningInput),1f/24);yield return new WaitForEndOfFrame();Snap("bird-"+i.ToString("D3"));}
   Place(6.65f,64.8f,99,4);
   var encounter=g.GetComponent<OpeningSpiderEncounter>();bool snapped=false;Transform first=null;
   for(int i=0;i<132;i++){
    var input=default(OpeningInput);
    if(!first&&encounter&&encounter.Attacker)first=encounter.Attacker;
    // From step 68 the camera is nudged toward the first sphere collider under the attacker, at
    // most 4 yaw and 3 pitch per step.
    if(first&&i>=68){var balls=first.GetComponentsInChildren<SphereCollider>();if(balls.Length!=0){Vector2 look=g.Lens.InputToLook(balls[0].transform.TransformPoint(balls[0].center));input.yaw=Mathf.Clamp(look.x,-4,4);input.pitch=Mathf.Clamp(look.y,-3,3);}}
    // Casts fire on steps 83 and 106 only.
    input.cast=i==83||i==106;
    g.Tick(input,1f/24);yield return new WaitForEndOfFrame();Snap("spider-"+i.ToString("D3"));
    // Saves one extra still the first time the pounce passes 0.3 of its attack.
    if(!snapped&&encounter&&encounter.IsPouncing&&encounter.Attack01>.3f){Snap("10-Прыжок-Тенётника");snapped=true;}
   }
  }
  Debug.Log("ATELIER_PHOTO saved "+dir);Application.Quit(0);
 }
}
