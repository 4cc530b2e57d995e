/*
 * Builds a hidden dawn meadow that copies the arena at a far offset: a graded terrain mesh with
 * its collider, 25 grass chunks and a spare directional light. SetActive(true) saves the global
 * RenderSettings in a Lighting snapshot and then applies the dawn lighting. SetActive(false)
 * restores that snapshot. SetDawn blends between two lighting looks, and ToWorld and ToScene move
 * points between arena and plain coordinates. Dispose destroys the root and every mesh and
 * material the class created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class PresnomortPlain:IDisposable
{
    /// <summary>
    /// The root sits at ArenaCenter+WorldOffset, so the arena point ArenaCenter maps to (2119,
    /// 15.86, 2089.6).
    /// </summary>
    public static readonly Vector3 ArenaCenter=new(119f,15.86f,89.6f),WorldOffset=new(2000f,0f,2000f);
    const string Resource="Opening/PresnomortFinale/Plain/";
    readonly PresnomortPlainGeometry geometry=new PresnomortPlainGeometry();
    readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
    readonly Material sky,meadow,grass;
    readonly Light localSun;
    /// <summary>
    /// Holds a value only while active; SetActive sets it and clears it.
    /// </summary>
    Lighting original;
    bool active,disposed;
    /// <summary>
    /// At 1 the lighting uses the warm dawn values, and at 0 the cool pre-dawn ones.
    /// </summary>
    float dawn=1;
    public Transform Root{get;}public Vector3 Center=>Root.position;public MeshCollider Ground{get;}public bool Active=>active;

    public PresnomortPlain(Transform owner=null)
    {
        Root=new GameObject("Presnomort • dawn plain").transform;
        // Passing true keeps the world position while parenting, so the offset holds under any
        // owner.
        Root.SetParent(owner,true);Root.position=ArenaCenter+WorldOffset;Root.gameObject.SetActive(false);
        meadow=MaterialFor("Meadow","Standard",new Color(.54f,.56f,.31f));
        grass=MaterialFor("Blades",null,Color.white);
        sky=MaterialFor("Dawn","Skybox/Procedural",Color.white);
        if(meadow&&meadow.HasProperty("_PlainOrigin")) meadow.SetVector("_PlainOrigin",Center);
        var root=Child("WLK_PresnomortPlain");
        int n=geometry.Axis.Length;
        // The grid is stored row by row at index z*n+x, with positions relative to the root.
        var vertices=new Vector3[n*n];for(int z=0;z<n;z++)for(int x=0;x<n;x++){int i=z*n+x;vertices[i]=new Vector3(geometry.Axis[x],geometry.Heights[i],geometry.Axis[z]);}
        var mesh=Own(new Mesh{name="Plain • continuous graded relief"});mesh.vertices=vertices;mesh.triangles=geometry.Triangles;mesh.RecalculateNormals();mesh.RecalculateBounds();
        // The collider uses the same mesh that is drawn, so physics matches what is on screen.
        Draw(root,mesh,meadow);Ground=root.gameObject.AddComponent<MeshCollider>();Ground.sharedMesh=mesh;
        // The blade shader has no fallback, so grass is built only when that shader loaded.
        if(grass) BuildGrass();
        // Stays off until ApplyLighting finds no active sun in the scene.
        localSun=Child("Plain • reserve dawn sun").gameObject.AddComponent<Light>();localSun.type=LightType.Directional;localSun.enabled=false;localSun.shadows=LightShadows.Soft;localSun.shadowStrength=.7f;localSun.shadowBias=.045f;localSun.shadowNormalBias=.18f;
    }
    /// <summary>
    /// Example: the arena point (120, 15.86, 90) becomes Center+(1, 0, .4).
    /// </summary>
    public Vector3 ToWorld(Vector3 scenePoint)=>Center+(scenePoint-ArenaCenter);
    public Vector3 ToScene(Vector3 worldPoint)=>ArenaCenter+(worldPoint-Center);
    public bool TryGround(Vector3 worldPoint,out Vector3 grounded)
    {
        grounded=worldPoint;
        // Heights are relative to Center; off the terrain it returns false and leaves the point
        // unchanged.
        if(!geometry.TryHeight(worldPoint.x-Center.x,worldPoint.z-Center.z,out var h))return false;
        grounded.y=Center.y+h;return true;
    }
    public Vector3 GroundAt(Vector3 worldPoint)=>TryGround(worldPoint,out var p)?p:worldPoint;
    public void SetActive(bool value)
    {
        if(disposed||active==value)return;
        // The snapshot has to be taken before ApplyLighting writes over RenderSettings, or Restore
        // would bring back the dawn values.
        if(value){original=new Lighting();active=true;Root.gameObject.SetActive(true);ApplyLighting();}
        else{active=false;if(localSun)localSun.enabled=false;original.Restore();original=null;if(Root)Root.gameObject.SetActive(false);}
        // Pushes the changed transforms and the activation to physics at once, so queries against
        // Ground see them.
        Physics.SyncTransforms();
    }
    /// <summary>
    /// While inactive, the value is only stored and takes effect on the next activation.
    /// </summary>
    public void SetDawn(float amount){dawn=Mathf.Clamp01(amount);if(active)ApplyLighting();}
    public void Reset(){SetActive(false);dawn=1;}
    /// <summary>
    /// Reset restores the scene lighting before the objects are destroyed.
    /// </summary>
    public void Dispose(){if(disposed)return;Reset();disposed=true;if(Root)UnityEngine.Object.Destroy(Root.gameObject);foreach(var asset in owned)if(asset)UnityEngine.Object.Destroy(asset);owned.Clear();}
    void ApplyLighting()
    {
        // The sun's height goes from .075 to .15; at dawn .5 it is .1125 before normalizing.
        var dir=new Vector3(.66f,Mathf.Lerp(.075f,.15f,dawn),.75f).normalized;
        var haze=Color.Lerp(new Color(.5f,.55f,.64f),new Color(.78f,.69f,.56f),dawn);
        // An active scene sun is reused, otherwise the local one; Restore later resets the scene
        // sun's rotation, color and intensity.
        var sceneSun=original.sun&&original.sun.isActiveAndEnabled;
        localSun.enabled=!sceneSun;
        // The light faces along -dir, so dir points toward the sun, as the sky shader expects.
        var sun=sceneSun?original.sun:localSun;sun.transform.rotation=Quaternion.LookRotation(-dir,Vector3.up);
        sun.color=Color.Lerp(new Color(.67f,.72f,.87f),new Color(1,.77f,.48f),dawn);sun.intensity=Mathf.Lerp(.64f,1.31f,dawn);
        // Sky parameters are set only when the custom shader was found, but the skybox is assigned
        // either way.
        if(sky){if(sky.HasProperty("_PlainSunDir")){sky.SetVector("_PlainSunDir",dir);sky.SetFloat("_Dawn",dawn);sky.SetColor("_Horizon",haze);}RenderSettings.skybox=sky;}
        RenderSettings.sun=sun;RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Trilight;
        RenderSettings.ambientSkyColor=Color.Lerp(new Color(.36f,.42f,.53f),new Color(.6f,.61f,.66f),dawn);
        RenderSettings.ambientEquatorColor=Color.Lerp(new Color(.31f,.33f,.42f),new Color(.55f,.49f,.41f),dawn);
        RenderSettings.ambientGroundColor=Color.Lerp(new Color(.18f,.18f,.24f),new Color(.3f,.29f,.22f),dawn);
        RenderSettings.fog=true;RenderSettings.fogMode=FogMode.Linear;RenderSettings.fogStartDistance=48;RenderSettings.fogEndDistance=566;RenderSettings.fogColor=haze;
    }
    T Own<T>(T asset)where T:UnityEngine.Object{owned.Add(asset);return asset;}
    Material MaterialFor(string name,string fallback,Color tint)
    {
        var shader=Resources.Load<Shader>(Resource+name);
        // Without a fallback name, a missing custom shader gives no material at all.
        if(!shader||!shader.isSupported){Debug.LogWarning("PresnomortPlain: unsupported or missing shader "+Resource+name);shader=fallback==null?null:Shader.Find(fallback);}
        if(!shader)return null;var m=Own(new Material(shader){name="Presnomort plain / "+name});
        if(m.HasProperty("_Color"))m.color=tint;if(m.HasProperty("_Glossiness"))m.SetFloat("_Glossiness",.0f);
        return m;
    }
    Transform Child(string name){var t=new GameObject(name).transform;t.SetParent(Root,false);return t;}
    static MeshRenderer Draw(Transform target,Mesh mesh,Material mat)
    {
        target.gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;var r=target.gameObject.AddComponent<MeshRenderer>();r.sharedMaterial=mat;
        r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;
        r.motionVectorGenerationMode=MotionVectorGenerationMode.ForceNoMotion;return r;
    }
    void BuildGrass()
    {
        // A 5×5 grid of 32-unit chunks covers 160×160 around the root.
        for(int cz=-2;cz<=2;cz++)for(int cx=-2;cx<=2;cx++)
        {
            var chunk=Child("Meadow blades "+cx+","+cz);chunk.localPosition=new Vector3(cx*32,0,cz*32);
            // The capacity 2304 is 256 blades × 3 tufts × 3 vertices.
            var vertices=new List<Vector3>(2304);var normals=new List<Vector3>(2304);var uvs=new List<Vector2>(2304);var tris=new List<int>(2304);
            // Each chunk has a fixed seed, so the grass looks the same on every build.
            uint seed=(uint)(4171+(cx+2)*3217+(cz+2)*9199);
            for(int blade=0;blade<256;blade++)
            {
                // x and z fall within ±16 of the chunk centre; wx and wz are relative to the root
                // and drive the density.
                float x=(Next(ref seed)-.5f)*32,z=(Next(ref seed)-.5f)*32,wx=x+cx*32,wz=z+cz*32;
                // The product of the two sines lies in [-1,1], so density lies between .35 and
                // .81, which is the chance a blade is kept.
                float density=.58f+.23f*Mathf.Sin(wx*.19f+Mathf.Sin(wz*.11f)*1.8f)*Mathf.Sin(wz*.16f-wx*.06f);
                if(Next(ref seed)>density)continue;
                float gradient=Next(ref seed);
                for(int point=0;point<3;point++)
                {
                    // Each tuft is moved up to ±.12 and placed .018 below the terrain height.
                    float ox=x+(Next(ref seed)-.5f)*.24f,oz=z+(Next(ref seed)-.5f)*.24f;geometry.TryHeight(ox+cx*32,oz+cz*32,out float h);float ang=Next(ref seed)*Mathf.PI*2;
                    float bladeHeight=.13f+.27f*Next(ref seed),width=.022f+.028f*Next(ref seed);
                    Vector3 c=new Vector3(ox,h-.018f,oz),b=new Vector3(Mathf.Cos(ang),0,Mathf.Sin(ang))*width;
                    // One triangle per tuft; its tip leans toward +x and +z.
                    int index=vertices.Count;vertices.Add(c-b);vertices.Add(c+b);vertices.Add(c+new Vector3(bladeHeight*.36f,bladeHeight,bladeHeight*.23f));
                    // uv.x is 0 at the base and 1 at the tip; uv.y holds a value shared by all
                    // three tufts of one blade.
                    for(int v=0;v<3;v++){normals.Add(Vector3.up);uvs.Add(new Vector2(v==2?1:0,gradient));tris.Add(index+v);}
                }
            }
            var mesh=Own(new Mesh{name="Plain • clustered fescue"});mesh.SetVertices(vertices);mesh.SetNormals(normals);mesh.SetUVs(0,uvs);mesh.SetTriangles(tris,0);mesh.RecalculateBounds();
            var bounds=mesh.bounds;bounds.Expand(.55f);mesh.bounds=bounds;var r=Draw(chunk,mesh,grass);r.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;
        }
    }
    /// <summary>
    /// A linear congruential step; the top 24 bits are scaled into [0,1).
    /// </summary>
    static float Next(ref uint state){state=unchecked(state*1664525u+1013904223u);return (state>>8)*(1f/16777216f);}
    /// <summary>
    /// The field initializers read RenderSettings when the object is created, so creating it takes
    /// the snapshot.
    /// </summary>
    sealed class Lighting
    {
        public readonly Light sun=RenderSettings.sun;readonly Quaternion rotation;readonly Color sunColor;readonly float intensity;
        readonly Material sky=RenderSettings.skybox;readonly UnityEngine.Rendering.AmbientMode ambient=RenderSettings.ambientMode;
        readonly Color skyCol=RenderSettings.ambientSkyColor,eqCol=RenderSettings.ambientEquatorColor,groundCol=RenderSettings.ambientGroundColor,fogCol=RenderSettings.fogColor;
        readonly bool fog=RenderSettings.fog;readonly FogMode mode=RenderSettings.fogMode;readonly float start=RenderSettings.fogStartDistance,end=RenderSettings.fogEndDistance;
        public Lighting(){if(sun){rotation=sun.transform.rotation;sunColor=sun.color;intensity=sun.intensity;}}
        /// <summary>
        /// The sun's transform and color are written back only if there was a scene sun when the
        /// snapshot was taken.
        /// </summary>
        public void Restore(){if(sun){sun.transform.rotation=rotation;sun.color=sunColor;sun.intensity=intensity;}RenderSettings.sun=sun;RenderSettings.skybox=sky;RenderSettings.ambientMode=ambient;RenderSettings.ambientSkyColor=skyCol;RenderSettings.ambientEquatorColor=eqCol;RenderSettings.ambientGroundColor=groundCol;RenderSettings.fog=fog;RenderSettings.fogMode=mode;RenderSettings.fogColor=fogCol;RenderSettings.fogStartDistance=start;RenderSettings.fogEndDistance=end;}
    }
}
