/*
 * Runs a looping bottle-filling conveyor that is built at runtime over existing scene meshes, and
 * checks it. The constructor finds three scene meshes and removes the triangles that
 * FacultyFillingLayout07.LegacyStock matches, swapping in trimmed copies. It then builds the belt,
 * hoods, pilot lamp, twelve jars and six jets. Tick advances one shared travel distance, and
 * Render derives every bottle and jet pose from it through the layout functions, so the scene is a
 * pure function of travel. Dispose restores the original meshes; FacultyFillingCheck07.Sample,
 * called after each Tick, asserts motion and coverage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stateless layout math shared by the line and the checker; each function maps a belt x or a
/// travel distance to a position, a fill or a test.
/// </summary>
internal static class FacultyFillingLayout07 {
    /// <summary>
    /// BottleCount*Pitch equals Loop (12×0.70=8.40), so slots are evenly spaced around one loop;
    /// End-Start is 7.91, which leaves 0.49 of each loop in which a slot is hidden.
    /// </summary>
    internal const int BottleCount=12,NozzleCount=6;internal const float Start=54.045f,End=61.955f,Deck=16.857f,Radius=0.099f,InletMouth=54.4f,OutletMouth=61.53f,Speed=.78f,Pitch=.70f,Loop=8.40f,NozzleY=17.7625f,NozzleZ=109.07f,Mouth=.116f,JetHalfWidth=.095f;
    /// <summary>
    /// With 8.505, slot 0 has load 0.105 (x 54.15) and slot 11 has load 0.805, so every slot is
    /// already on the belt instead of entering one by one.
    /// </summary>
    internal const float RestartRunning=8.504999f;
    /// <summary>
    /// Nozzles sit at 56.25, 56.95 and so on up to 59.75.
    /// </summary>
    internal static float NozzleX(int i) { return 56.25f+Pitch*i; }
    internal static float Clamp(float u) { return Math.Max(0f,Math.Min(1f,u)); }
    /// <summary>
    /// Smoothstep: 0 for u≤0, 1 for u≥1, 0.5 at u=0.5.
    /// </summary>
    static float Smooth(float u) { u=Clamp(u); return u*u*(3f-2f*u); }
    /// <summary>
    /// The z is 108.925 away from the nozzles and 109.03 beneath them; the offset eases in between
    /// x 55.88 and 56.15 and eases out between 59.88 and 60.13.
    /// </summary>
    internal static float Lane(float x) { return 108.925f+.105f*Smooth((x-55.88f)/.27f)*Smooth((60.13f-x)/.25f); }
    /// <summary>
    /// Each nozzle adds 1/6 while the bottle crosses its jet window, from NozzleX-0.095 to
    /// NozzleX+0.095; at x 56.345 the first term is 1 and the rest 0, giving 0.167, and past 59.845
    /// the fill is 1.
    /// </summary>
    internal static float Fill(float x) { float t=0; for(int i=0;i<NozzleCount;i++) t+=Smooth((x-NozzleX(i)+JetHalfWidth)/.19f); return t/NozzleCount; }
    /// <summary>
    /// The window is 0.19 wide, while nozzles and bottles are 0.70 apart, so a bottle is under at
    /// most one jet and a jet has at most one bottle.
    /// </summary>
    internal static bool BelowJet(float x,int i) { return Math.Abs(x-NozzleX(i))<JetHalfWidth; }
    internal static float Cap(float x) { return Smooth((x-60.64f)/.30f); }
    /// <summary>
    /// True while any part of the bottle lies between the two box mouths, i.e. for a centre x in
    /// (54.301, 61.629).
    /// </summary>
    internal static bool Exposed(float x) { return x+Radius>InletMouth && x-Radius<OutletMouth; }
    /// <summary>
    /// Slot k trails slot 0 by k×Pitch, and a negative load means it has not entered yet. Example:
    /// distance 3.0, slot 2 gives load 1.6 and x 55.645, which is visible. Past load 7.91 it
    /// returns false but still sets x.
    /// </summary>
    internal static bool TryBottle(float distance,int slot,out float x) {
        float load=distance-slot*Pitch; if(load<0){ x=Start; return false; } load%=Loop; x=Start+load; return x<=End;
    }
    /// <summary>
    /// Tests a triangle's world bounding box against twelve stock pieces spaced 0.55 from x 55. The
    /// box centre is rounded to a slot: centre 56.1 gives slot 2 at x 56.1. Group 0 then needs the
    /// box within ±0.121 of it. Group 1 also needs y within 16.905–17.069. Group 2 needs a tight
    /// ±0.027 box, a narrow y band and far z below 108.775.
    /// </summary>
    internal static bool LegacyStock(int group,float left,float right,float low,float high,float near,float far) {
        if(group<0 || group>2 || near<108.771f || far>109.010f || low<16.829f || high>17.411f) return false;
        int slot=(int)Math.Round((((left+right)*.5f)-55f)/.55f);
        if(slot<0 || slot>=BottleCount) return false;
        float x=55f+slot*.55f;
        if(group==2) return left>=x-.027f && right<=x+.027f && low>=16.946f && high<=17.024f && far<108.775f;
        if(left<x-.121f || right>x+.121f) return false;
        return group==0 || (low>=16.905f && high<=17.069f);
    }
}

internal sealed class FacultyFillingLine07 {
    public readonly Transform Root;
    readonly Transform[] bottles=new Transform[FacultyFillingLayout07.BottleCount], jets=new Transform[FacultyFillingLayout07.NozzleCount];
    readonly ProductionJar013.View[] product=new ProductionJar013.View[FacultyFillingLayout07.BottleCount];
    /// <summary>
    /// Indexed by stock group 0..2; uncut holds each filter's mesh from before the swap and is what
    /// Dispose restores, and owned lists everything Dispose destroys.
    /// </summary>
    readonly MeshFilter[] source=new MeshFilter[3]; readonly Mesh[] uncut=new Mesh[3]; readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
    readonly ProductionJar013 jars; readonly Mesh cube,round; readonly Material pilotDark,pilotLive; readonly MeshRenderer pilot;
    /// <summary>
    /// Snapshot of the collider on group 0; the cut never touches it, and LegacyColliderIntact
    /// compares against this snapshot.
    /// </summary>
    readonly MeshCollider originalCollider; readonly Mesh originalColliderMesh; readonly bool originalColliderEnabled;
    /// <summary>
    /// Fed to TryBottle; grows by Speed per second while running and, once wrapped, stays between
    /// Loop and 2×Loop.
    /// </summary>
    float travel;
    public IReadOnlyList<Transform> Bottles { get { return bottles; } }
    public bool Running { get; private set; }
    public int RemovedBaseTriangles { get; }
    public int RemovedWrapTriangles { get; }
    /// <summary>
    /// Re-runs the triangle test on the current meshes, so after the swap it is 0 as long as the
    /// trimmed meshes are still assigned.
    /// </summary>
    public int RemainingLegacyTriangles { get { return CountStock(source[0],0) + CountStock(source[1],1) + CountStock(source[2],2); } }
    public bool LegacyColliderIntact { get { return originalCollider && originalCollider.enabled==originalColliderEnabled && originalCollider.sharedMesh==originalColliderMesh; } }
    public bool OutputLampOn { get { return pilot.enabled && pilot.gameObject.activeInHierarchy && pilot.sharedMaterial==pilotLive; } }
    public int ActiveBottleCount { get { return CountBottles(false,false); } }
    public int VisibleBottleCount { get { return CountBottles(true,false); } }
    public int FilledBottleCount { get { return CountBottles(true,true); } }
    public int ActiveJetCount { get { int c=0; foreach(Transform j in jets) if(j.gameObject.activeInHierarchy && j.GetComponent<MeshRenderer>().enabled) c++; return c; } }
    public IReadOnlyList<Transform> Jets { get { return jets; } }
    /// <summary>
    /// An inactive bottle reports 0 whatever its jar last held.
    /// </summary>
    public float FillLevel(int i) { return bottles[i].gameObject.activeSelf ? product[i].FillLevel : 0f; }
    public bool BottleRendererActive(int i) { return product[i].Shell.enabled && bottles[i].gameObject.activeInHierarchy; }
    /// <summary>
    /// All lookups and cut counts are validated in the first loop before any mesh is assigned, so a
    /// throw there leaves the scene meshes unchanged.
    /// </summary>
    public FacultyFillingLine07(Transform world,Transform parent,Material standard) {
        Material pilotMaterial=Resources.Load<Material>("Opening/FillingLit07");
        if(!pilotMaterial) throw new InvalidOperationException("Missing filling pilot material");
        Transform district=world.Find("OpeningDistrict");
        if(!district) throw new InvalidOperationException("Filling production requires installed OpeningDistrict");
        string[] names={"SOL_Content_filling","Millwork/paper_filling / paper","Millwork/enamel_filling / enamel"};
        int[] expected={1296,240,24};
        var selected=new List<int>[3]; var cutCounts=new int[3];
        for(int s=0;s<names.Length;s++) {
            // Group 0 is a direct child of OpeningDistrict; groups 1 and 2 are direct children of
            // its Millwork node, matched by name without the prefix.
            Transform parentNode=s==0?district:district.Find("Millwork");
            string childName=s==0?names[s]:names[s].Substring("Millwork/".Length);
            if(parentNode) foreach(Transform child in parentNode) if(child.name==childName){ source[s]=child.GetComponent<MeshFilter>(); break; }
            Ready(source[s],childName); uncut[s]=source[s].sharedMesh; selected[s]=Select(source[s],s,out cutCounts[s]);
            // Counts must match exactly, except that a wrap group may also report 0; such a group
            // is skipped by the swap below.
            if(cutCounts[s]!=expected[s] && !(s>0 && cutCounts[s]==0))
                throw new InvalidOperationException("Filling stock layout changed in "+childName+": "+cutCounts[s]+"/"+expected[s]+" faces; no renderer changed");
        }
        originalCollider=source[0].GetComponent<MeshCollider>();
        if(!originalCollider) throw new InvalidOperationException("Missing inherited filling machine collider");
        originalColliderMesh=originalCollider.sharedMesh; originalColliderEnabled=originalCollider.enabled;
        for(int s=0;s<source.Length;s++) if(cutCounts[s]>0) {
            // A copy of the original with only the kept triangles; the original stays in uncut for
            // Dispose.
            Mesh runtime=UnityEngine.Object.Instantiate(uncut[s]); runtime.name=uncut[s].name+" · 07 no conveyor stock";
            runtime.SetTriangles(selected[s],0,true); owned.Add(runtime); source[s].sharedMesh=runtime;
        }
        RemovedBaseTriangles=cutCounts[0]; RemovedWrapTriangles=cutCounts[1]+cutCounts[2];
        Debug.Log("FILLING07 static-stock base="+RemovedBaseTriangles+" wrap="+RemovedWrapTriangles+" remaining="+RemainingLegacyTriangles+" original-collider="+LegacyColliderIntact);
        // Reparenting with world position kept leaves Root at the world origin, so the local
        // coordinates given to its children line up with the world-space layout constants.
        Root=Node(null,"FillingProduction07",Vector3.zero); Root.SetParent(parent,true);
        // A closed unit cylinder along local y: radius 1 from y 0 to 1, with the zero-radius rings
        // forming the bottom and top discs.
        cube=Cube(); round=Lathe("Unit round",new[]{0f,0f,1f,1f},new[]{0f,1f,1f,0f},24);
        var copper=Pigment(standard,"Verdigris enamel",new Color(.19f,.39f,.36f),.26f);
        var iron=Pigment(standard,"Cast iron",new Color(.12f,.165f,.16f),.19f);
        var graphite=Pigment(standard,"Graphite belt",new Color(.19f,.24f,.23f),.16f);
        var edge=Pigment(standard,"Brushed guide edges",new Color(.43f,.51f,.48f),.40f);
        var brass=Pigment(standard,"Brass caps",new Color(.73f,.53f,.265f),.51f);
        var amber=Pigment(pilotMaterial,"Live amber jet",new Color(.91f,.60f,.29f),.43f,new Color(.21f,.095f,.025f));
        pilotDark=Pigment(standard,"Unlit pilot lens",new Color(.115f,.19f,.15f),.48f);
        pilotLive=Pigment(pilotMaterial,"Running pilot lens",new Color(.60f,.88f,.39f),.51f,new Color(.435f,.73f,.21f));
        Block(Root,"Belt tread",58f,FacultyFillingLayout07.Deck-.013f,108.942f,8.12f,.026000977f,.447f,graphite);
        for(int side=-1;side<=1;side+=2) Block(Root,"Edge band",58f,FacultyFillingLayout07.Deck-.014f,108.942f+side*.23f,8.12f,.023f,.027f,edge);
        // Each hood spans from its outer end to a mouth, so bottles at Start (54.045) and End
        // (61.955) sit inside a box.
        Hood("Infeed box",53.91f,FacultyFillingLayout07.InletMouth,false,copper,iron,brass);
        Hood("East dispatch box",FacultyFillingLayout07.OutletMouth,62.09f,true,copper,iron,brass);
        // Render swaps this lamp between pilotDark and pilotLive.
        pilot=Piece(Root,"Output pilot",round,edge,new Vector3(61.79f,17.485f,108.552f),new Vector3(.027f,.018f,.027f),false);
        pilot.transform.localRotation=Quaternion.Euler(-90f,0f,0f);
        Block(Root,"Capper support",60.79f,17.19f,109.29f,.125f,.68f,.105f,iron);
        Block(Root,"Capper arm",60.79f,17.599f,109.105f,.31f,.105f,.54f,copper);
        Piece(Root,"Cap feeder",round,brass,new Vector3(60.79f,17.526f,108.925f),new Vector3(.073f,.047f,.073f),true);
        Label(61.806f,17.21f,108.546f,"МАРКИРОВКА →");
        jars=new ProductionJar013(standard);
        for(int i=0;i<bottles.Length;i++) { product[i]=jars.Create(Root,"Баночка · "+i.ToString("D2"),false); bottles[i]=product[i].Root; }
        // Created at the origin with unit scale; Render sets the real pose of each jet that has a
        // bottle under it.
        for(int i=0;i<jets.Length;i++) jets[i]=Piece(Root,"Jet_"+i,round,amber,Vector3.zero,Vector3.one,false).transform;
        // Leaves the lamp dark, travel at 0 and every bottle and jet hidden.
        Reset(false); }
    /// <summary>
    /// A bottle counts only if its shell renderer is enabled and it is active, and optionally if it
    /// is exposed and filled above 0.999.
    /// </summary>
    int CountBottles(bool exposed,bool full) { int c=0; for(int i=0;i<bottles.Length;i++) if(BottleRendererActive(i) && (!exposed || FacultyFillingLayout07.Exposed(bottles[i].position.x)) && (!full || FillLevel(i)>.999f)) c++; return c; }
    /// <summary>
    /// Reset(true) starts from a full belt (RestartRunning), Reset(false) from an empty one.
    /// </summary>
    public void Reset(bool running) { Running=running; travel=running?FacultyFillingLayout07.RestartRunning:0f; Render(); }
    /// <summary>
    /// A real change always restarts travel at 0, so slots enter one by one; repeating the current
    /// state does nothing.
    /// </summary>
    public void SetRunning(bool running) { if(running==Running) return; Running=running; travel=0f; Render(); }
    /// <summary>
    /// Subtracting one Loop keeps every slot's load at 0.7 or more and leaves its x unchanged, so
    /// bottles neither vanish nor jump at the wrap.
    /// </summary>
    public void Tick(float dt) { if(!Running) return; travel+=dt*FacultyFillingLayout07.Speed; if(travel>=FacultyFillingLayout07.Loop*2f) travel-=FacultyFillingLayout07.Loop; Render(); }
    void Render() {
        pilot.sharedMaterial=Running?pilotLive:pilotDark;
        int jetMask=0;
        for(int i=0;i<bottles.Length;i++) {
            // x keeps the value written by TryBottle; the bottle is shown only while running and
            // inside the visible part of its slot's loop.
            float x=FacultyFillingLayout07.Start; bool visible=Running && FacultyFillingLayout07.TryBottle(travel,i,out x); Show(bottles[i],visible);
            if(!visible) continue;
            float z=FacultyFillingLayout07.Lane(x); float fill=FacultyFillingLayout07.Fill(x);
            bottles[i].position=new Vector3(x,FacultyFillingLayout07.Deck,z);
            // The second argument turns true at x 60.64; the last falls from 0.37 to 0 as Cap
            // rises between x 60.64 and 60.94.
            product[i].State(fill,x>=60.64f,false,(1f-FacultyFillingLayout07.Cap(x))*.37f);
            for(int n=0;n<jets.Length;n++) if(FacultyFillingLayout07.BelowJet(x,n)) {
                // The jet runs from the nozzle to a point 0.094 above the deck at the bottle's
                // position.
                Vector3 finish=new Vector3(x,FacultyFillingLayout07.Deck+.094f,z),start=new Vector3(FacultyFillingLayout07.NozzleX(n),FacultyFillingLayout07.NozzleY,FacultyFillingLayout07.NozzleZ),delta=finish-start;
                // The round mesh runs along local y, so rotating up onto delta and scaling y by
                // its length stretches it from nozzle to bottle; the 0.013 x and z scale sets its
                // radius.
                Transform jet=jets[n]; jet.position=start; jet.rotation=Quaternion.FromToRotation(Vector3.up,delta); jet.localScale=new Vector3(.013f,delta.magnitude,.013f); jetMask|=1<<n;
            }
        }
        // Jets with no bottle under them in this pass are hidden.
        for(int n=0;n<jets.Length;n++) Show(jets[n],(jetMask&(1<<n))!=0);
    }
    /// <summary>
    /// Select reads vertices and triangles of submesh 0, so the mesh must be readable and have
    /// exactly one submesh.
    /// </summary>
    static void Ready(MeshFilter mf,string name) { if(!mf || !mf.sharedMesh || !mf.sharedMesh.isReadable || mf.sharedMesh.subMeshCount!=1) throw new InvalidOperationException("Expected a readable, single-submesh filling packet: "+name); }
    static int CountStock(MeshFilter f,int group) { int cut; Select(f,group,out cut); return cut; }
    static List<int> Select(MeshFilter f,int group,out int cut) {
        var verts=f.sharedMesh.vertices; var tri=f.sharedMesh.GetTriangles(0); var keep=new List<int>(tri.Length);
        // Mesh.vertices returns a copy, so converting it to world space in place leaves the mesh
        // untouched.
        Matrix4x4 toWorld=f.transform.localToWorldMatrix; for(int i=0;i<verts.Length;i++) verts[i]=toWorld.MultiplyPoint3x4(verts[i]); cut=0;
        for(int i=0;i<tri.Length;i+=3) {
            Vector3 a=verts[tri[i]],b=verts[tri[i+1]],c=verts[tri[i+2]],low=Vector3.Min(a,Vector3.Min(b,c)),high=Vector3.Max(a,Vector3.Max(b,c));
            if(FacultyFillingLayout07.LegacyStock(group,low.x,high.x,low.y,high.y,low.z,high.z)) cut++;
            else {keep.Add(tri[i]); keep.Add(tri[i+1]); keep.Add(tri[i+2]);}
        }
        return keep;
    }
    /// <summary>
    /// Builds an open box from x a to b: two side sheets with brass lines, a roof, a rail at the
    /// mouth end and a panel that closes the outer end.
    /// </summary>
    void Hood(string name,float a,float b,bool east,Material shell,Material rail,Material line) {
        Transform h=Node(Root,name); float cx=(a+b)*.5f,len=b-a;
        for(int s=-1;s<=1;s+=2){ float z=108.935f+s*.365f; Block(h,"Sheet side",cx,17.18f,z,len,.645f,.044f,shell); Block(h,"Brass line",cx,17.337f,z+s*.022f,len-.031f,.017f,.008f,line); }
        // The east box has its mouth at a and the west box at b, so the roof edge sits on the
        // mouth and the end panel on the far side.
        Block(h,"Roof",cx,17.514f,108.935f,len,.081f,.78f,shell); Block(h,"Roof edge",east?a:b,17.483f,108.935f,.038f,.087f,.79f,rail); Block(h,"End panel",east?b-.016f:a+.016f,17.18f,108.935f,.031f,.645f,.70f,rail);
    }
    void Label(float x,float y,float z,string label) {
        TextMesh text=Node(Root,"Packing dispatch sign",new Vector3(x,y,z)).gameObject.AddComponent<TextMesh>();
        text.font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); text.GetComponent<MeshRenderer>().sharedMaterial=text.font.material;
        text.anchor=TextAnchor.MiddleCenter; text.alignment=TextAlignment.Center; text.fontSize=54; text.characterSize=.038f;
        text.color=new Color(.88f,.80f,.60f); text.text=label; }
    /// <summary>
    /// Copies src so the shared material is not modified; emission is enabled only when a
    /// non-default colour is passed.
    /// </summary>
    Material Pigment(Material src,string name,Color color,float smooth,Color emission=default(Color)) { Material m=new Material(src); m.name=name; m.color=color; m.SetFloat("_Glossiness",smooth); if(emission!=default(Color)){m.EnableKeyword("_EMISSION");m.SetColor("_EmissionColor",emission);} owned.Add(m); return m; }
    static Transform Node(Transform parent,string name,Vector3 p=default(Vector3)) { Transform t=new GameObject(name).transform; t.SetParent(parent,false); t.localPosition=p; return t; }
    /// <summary>
    /// Calls SetActive only on a real change.
    /// </summary>
    static void Show(Transform t,bool on) { if(t.gameObject.activeSelf!=on) t.gameObject.SetActive(on); }
    void Block(Transform p,string n,float x,float y,float z,float w,float h,float d,Material m) { Piece(p,n,cube,m,new Vector3(x,y,z),new Vector3(w,h,d)); }
    /// <summary>
    /// Shadow casting is optional, but every piece receives shadows.
    /// </summary>
    static MeshRenderer Piece(Transform p,string n,Mesh mesh,Material mat,Vector3 at,Vector3 scale,bool shadow=true) { Transform t=Node(p,n,at); t.localScale=scale; t.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh; var r=t.gameObject.AddComponent<MeshRenderer>(); r.sharedMaterial=mat; r.shadowCastingMode=shadow?UnityEngine.Rendering.ShadowCastingMode.On:UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows=true; return r; }
    Mesh Finish(string n,List<Vector3> verts,List<int> tri) { Mesh m=new Mesh(); m.name=n; m.SetVertices(verts); m.SetTriangles(tri,0); m.RecalculateNormals(); m.RecalculateBounds(); owned.Add(m); return m; }
    Mesh Cube() {
        var v=new List<Vector3>(); var tri=new List<int>();
        Vector3[] normals={Vector3.right,Vector3.left,Vector3.up,Vector3.down,Vector3.forward,Vector3.back};
        foreach(Vector3 n in normals) {
            // u and t are half-size axes in the face plane; crossing with forward for the up and
            // down faces avoids a zero cross product.
            Vector3 u=Vector3.Cross(Mathf.Abs(n.y)>.5f?Vector3.forward:Vector3.up,n)*.5f,t=Vector3.Cross(n,u),c=n*.5f; int b=v.Count;
            v.Add(c-u-t);v.Add(c+u-t);v.Add(c+u+t);v.Add(c-u+t);tri.AddRange(new[]{b,b+1,b+2,b,b+2,b+3});
        }
        return Finish("Filling machine plate",v,tri);
    }
    Mesh Lathe(string n,float[] y,float[] r,int sides=24,bool rib=false) {
        var v=new List<Vector3>();var tri=new List<int>();
        // For each pair of neighbouring profile points it adds two rings of sides vertices; with
        // rib, even vertices shrink to 94% of the radius.
        for(int g=1;g<y.Length;g++){int b=v.Count;for(int cut=g-1;cut<=g;cut++)for(int s=0;s<sides;s++){float a=2f*Mathf.PI*s/sides,rr=r[cut]*(rib&&s%2==0?.94f:1f);v.Add(new Vector3(Mathf.Cos(a)*rr,y[cut],Mathf.Sin(a)*rr));}
            // Each side joins the two rings with two triangles, wrapping the last index back to 0.
            for(int s=0;s<sides;s++){int a=b+s,c=b+(s+1)%sides;tri.AddRange(new[]{a,c+sides,c,a,a+sides,c+sides});}}
        return Finish(n,v,tri);
    }
    /// <summary>
    /// Meshes are restored before owned objects are destroyed, so no filter is left holding a
    /// destroyed mesh.
    /// </summary>
    public void Dispose() {
        if(Root) Root.gameObject.SetActive(false);
        for(int i=0;i<source.Length;i++) if(source[i]) source[i].sharedMesh=uncut[i];
        jars.Dispose();
        foreach(UnityEngine.Object o in owned) if(o) UnityEngine.Object.Destroy(o);
    }
}

internal sealed class FacultyFillingCheck07 {
    /// <summary>
    /// Accumulated over Sample calls and checked by Finish: bitmasks of jets seen and bottles
    /// moved, peak exposed count and longest passage.
    /// </summary>
    readonly FacultyFillingLine07 line; int steps,movedMask,jetMask,peak,filledFrames; float longest,maxStep;
    /// <summary>
    /// Per-bottle state from the previous Sample, used to check step size, entry and exit.
    /// </summary>
    readonly bool[] wasVisible=new bool[FacultyFillingLayout07.BottleCount]; readonly float[] previous=new float[FacultyFillingLayout07.BottleCount],passageStart=new float[FacultyFillingLayout07.BottleCount];
    public FacultyFillingCheck07(FacultyFillingLine07 line) { this.line=line; Stock(line); }
    static void Need(bool valid,string reason) { if(!valid) throw new InvalidOperationException("FILLING07: "+reason); }
    /// <summary>
    /// 264 is 240 paper plus 24 enamel triangles, so both wrap groups must have been cut.
    /// </summary>
    static void Stock(FacultyFillingLine07 l) { Need(l.RemovedBaseTriangles==1296 && l.RemovedWrapTriangles==264 && l.RemainingLegacyTriangles==0 && l.LegacyColliderIntact,"stock cut or original collider mismatch"); }
    /// <summary>
    /// Checks the dark state before the line starts running.
    /// </summary>
    public static string Cold(FacultyFillingLine07 l) { Stock(l); Need(!l.Running && !l.OutputLampOn && l.ActiveBottleCount==0 && l.ActiveJetCount==0,"pre-lever line is not dark and empty"); return "cold: bottles=0 jets=0 lamp=off; fixed stock=0, original collider intact"; }
    /// <summary>
    /// Must be called once after each Tick with the same dt, since every step is compared with
    /// Speed*dt.
    /// </summary>
    public void Sample(float dt) {
        Need(line.Running && line.OutputLampOn,"live dispenser or emittance missing"); steps++; peak=Mathf.Max(peak,line.VisibleBottleCount); if(line.FilledBottleCount>0) filledFrames++;
        for(int j=0;j<line.Jets.Count;j++) if(line.Jets[j].gameObject.activeInHierarchy) jetMask|=1<<j;
        for(int i=0;i<line.Bottles.Count;i++) {
            // Visibility here uses exposure at the mouths, not the active flag alone, so bottles
            // inside the hoods do not count.
            Vector3 p=line.Bottles[i].position; bool visible=line.BottleRendererActive(i) && FacultyFillingLayout07.Exposed(p.x);
            if(visible) {
                Need(Mathf.Abs(p.y-FacultyFillingLayout07.Deck)<.003f && Mathf.Abs(p.z-FacultyFillingLayout07.Lane(p.x))<.005f,"exposed bottle floated or left the deck");
                // Each step must be positive and within 0.003 of Speed*dt; the wrap in Tick keeps
                // steps continuous.
                if(wasVisible[i]) { float step=p.x-previous[i]; Need(step>0f && Mathf.Abs(step-FacultyFillingLayout07.Speed*dt)<.003f,"visible bottle stopped, jumped, or reversed"); maxStep=Mathf.Max(maxStep,step); movedMask|=1<<i; longest=Mathf.Max(longest,p.x-passageStart[i]); }
                else { if(steps>1) Need(p.x<FacultyFillingLayout07.InletMouth+FacultyFillingLayout07.Speed*dt+.02f,"bottle appeared after the infeed"); passageStart[i]=p.x; }
            } else if(wasVisible[i]) Need(previous[i]>FacultyFillingLayout07.OutletMouth+FacultyFillingLayout07.Radius-FacultyFillingLayout07.Speed*dt-.02f,"bottle vanished before dispatch");
            wasVisible[i]=visible; previous[i]=p.x;
        }
    }
    /// <summary>
    /// The exposed span of 7.328 holds 10.47 pitches, so 10 or 11 bottles show at once. A jet mask
    /// of 63 means all six jets fired, and the moved mask requires all twelve bottles to have
    /// moved.
    /// </summary>
    public string Finish() { Need(peak>=10 && peak<=11 && filledFrames>0 && jetMask==63 && movedMask==(1<<FacultyFillingLayout07.BottleCount)-1 && longest>5f,string.Format("incomplete live samples: steps={0} peak={1} jets={2} moving={3} longest={4:F2}",steps,peak,jetMask,movedMask,longest)); Stock(line); return string.Format("live: samples={0} peak bottles={1} moving={2} jet mask={3} filled frames={4} longest={5:F3}m max step={6:F3}m, fixed stock=0",steps,peak,movedMask,jetMask,filledFrames,longest,maxStep); }
}
