/*
 * Builds a low-poly bird mesh in one of two variants, with the flag switching every shape table
 * and colour. Build drives one Ink accumulator through Hull's elliptical body rings, a
 * four-triangle head, two mirrored wings and a tail fan, then Finish turns the accumulated lists
 * into a Mesh. The first UV channel tags each vertex with a part code (0 body, 1 wing, −1 tail)
 * and an amount.
 */
using System.Collections.Generic;
using UnityEngine;

static class OpeningBirdSculpt {
    static Color32 C(byte r,byte g,byte b){ return new Color32(r,g,b,255);}

    /// <summary>
    /// Each slice is (body z, centre height, half-width, half-height), sampled by a ring of 12
    /// vertices 30 degrees apart. The normal (cos, sin·width/height) matches the ellipse, and the
    /// end rings tilt it toward −z at the first ring and +z at the last. Below sine −0.05 is
    /// breast, the last three rings' lower half and sides are bib, and the non-swift variant greys
    /// the top of the fourth ring from the end.
    /// </summary>
    static void Hull(Ink m, Vector4[] slices, Color32 back, Color32 breast, Color32 bib, bool swift){
        int[] prev=null;
        for(int s=0;s<slices.Length;s++){
            Vector4 z=slices[s];
            int[] cur=new int[12];
            for(int a=0;a<12;a++){
                float ang=a*Mathf.PI*2f/12f;
                float c=Mathf.Cos(ang),q=Mathf.Sin(ang);
                Vector3 n=new Vector3(c,z.w>0?q*z.z/z.w:q,s==0?-.68f:s==slices.Length-1?.85f:0f);
                Color32 paint=q<-.05f?breast:back;
                if(s>=slices.Length-3&&q<.05f)paint=bib;
                if(s==slices.Length-4&&q>.45f&&!swift)paint=C(90,88,96);
                cur[a]=m.V(new Vector3(c*z.z,z.y+q*z.w,z.x),n,paint);
            }
            // The modulo closes the seam between vertex 11 and vertex 0.
            if(prev!=null)for(int a=0;a<12;a++){int b=(a+1)%12;m.Quad(prev[a],prev[b],cur[b],cur[a]);}
            // End rings get a fan cap from vertex 0, where indices 1 to 11 give 10 triangles
            // covering the 12-gon.
            if(s==0||s==slices.Length-1)for(int a=1;a<11;a++)m.Tri(cur[0],cur[a],cur[a+1]);
            prev=cur;
        }
    }

    /// <summary>
    /// Three vertices per span station (leading edge, a raised ridge 49% of the way back, trailing
    /// edge) form two quad strips; side mirrors x, and the three tables must match in length, 8 or
    /// 11 stations.
    /// </summary>
    static void Wing(Ink m,int side,bool swift,Color32 back,Color32 flight){
        float[] x=swift?new float[]{.085f,.2f,.42f,.57f,.72f,.87f,1.01f,1.16f}:
            new float[]{.085f,.22f,.39f,.54f,.66f,.72f,.79f,.85f,.92f,.99f,1.08f};
        float[] flatFront=swift?new float[]{.12f,.17f,.24f,.23f,.17f,.07f,-.065f,-.28f}:
            new float[]{.13f,.22f,.3f,.305f,.28f,.24f,.2f,.16f,.095f,0f,-.11f};
        float[] flatRear=swift?new float[]{-.26f,-.25f,-.19f,-.11f,-.09f,-.13f,-.19f,-.28f}:
            new float[]{-.27f,-.32f,-.31f,-.24f,-.23f,-.155f,-.245f,-.13f,-.205f,-.105f,-.14f};
        int[] prev=null;
        for(int i=0;i<x.Length;i++){
            float t=x[i],u=t/x[x.Length-1];
            // u is the span fraction; at u=0.5 the rumple is .033 − .0115 = .0215, arching
            // mid-span and dropping at the tip.
            float rumple=.033f*Mathf.Sin(u*Mathf.PI)-.023f*u;
            Color32 cover=Color32.Lerp(back,flight,u*.77f);
            int[] row={
                m.V(new Vector3(side*t,.022f+rumple,flatFront[i]),new Vector3(.03f*side,.91f,.17f),cover,1),
                m.V(new Vector3(side*t,.022f+rumple+.03f*(1-u),Mathf.Lerp(flatFront[i],flatRear[i],.49f)),new Vector3(0,1,0),u>.62f?flight:back,1),
                m.V(new Vector3(side*t,.008f+rumple,flatRear[i]),new Vector3(.04f*side,.91f,-.18f),flight,1)
            };
            if(prev!=null){
                m.Quad(prev[0],prev[1],row[1],row[0]);
                m.Quad(prev[1],prev[2],row[2],row[1]);
            }
            prev=row;
        }
    }

    /// <summary>
    /// Each pair of consecutive tips forms a triangle with the shared root vertex, so 7 tips give 6
    /// triangles; the two outer tips take the upper colour.
    /// </summary>
    static void Tail(Ink m,bool swift,Color32 ink,Color32 upper){
        int paired=m.V(new Vector3(0,-.003f,-.19f),Vector3.up,upper,-1);
        float[] x=swift?new float[]{-.1f,-.23f,-.064f,0,.064f,.23f,.1f}:
            new float[]{-.075f,-.208f,-.15f,-.067f,0,.067f,.15f,.208f,.075f};
        float[] z=swift?new float[]{-.19f,-.72f,-.47f,-.4f,-.47f,-.72f,-.19f}:
            new float[]{-.17f,-.58f,-.62f,-.63f,-.67f,-.63f,-.62f,-.58f,-.17f};
        int prevTip=-1;
        for(int i=0;i<x.Length;i++){
            // Amount runs from 0 at depth −0.19 to 1 at −0.66, clamped: a tip at −0.4 gets
            // 0.21/0.47 ≈ 0.45, and −0.72 clamps to 1.
            int tip=m.V(new Vector3(x[i],-.042f+Mathf.Abs(x[i])*.12f,z[i]),
                new Vector3(0,1,-.12f),i==0||i==x.Length-1?upper:ink,-1,Mathf.InverseLerp(-.19f,-.66f,z[i]));
            if(i>0)m.Tri(paired,prevTip,tip);
            prevTip=tip;
        }
    }

    public static Mesh Build(bool swift){
        Ink m=new Ink();
        Color32 back=swift?C(49,64,77):C(57,59,69), flight=swift?C(42,45,55):C(42,42,50);
        Vector4[] z=swift?new Vector4[]{new Vector4(-.42f,-.013f,.023f,.025f),new Vector4(-.24f,.0f,.09f,.073f),new Vector4(-.055f,.0f,.126f,.105f),new Vector4(.105f,.005f,.13f,.112f),new Vector4(.206f,.038f,.1f,.1f),new Vector4(.27f,.065f,.088f,.08f),new Vector4(.333f,.052f,.046f,.041f)}:
            new Vector4[]{new Vector4(-.42f,-.025f,.028f,.031f),new Vector4(-.25f,-.012f,.116f,.094f),new Vector4(-.07f,0,.169f,.14f),new Vector4(.12f,.011f,.17f,.14f),new Vector4(.21f,.065f,.125f,.12f),new Vector4(.285f,.085f,.117f,.106f),new Vector4(.365f,.069f,.074f,.061f)};
        Hull(m,z,back,swift?C(128,111,95):C(72,68,76),swift?C(156,99,70):C(49,48,58),swift);
        float front=swift?.31f:.34f, eyeZ=swift?.056f:.069f,sx=swift?.043f:.065f;
        int l=m.V(new Vector3(-sx,eyeZ,front),Vector3.left,flight),r=m.V(new Vector3(sx,eyeZ,front),Vector3.right,flight),
            up=m.V(new Vector3(0,eyeZ+sx*.7f,front),Vector3.up,C(96,87,78)),d=m.V(new Vector3(0,eyeZ-sx*.6f,front),Vector3.down,flight),
            nose=m.V(new Vector3(0,eyeZ-.012f,front+(swift?.087f:.18f)),Vector3.forward,flight);
        m.Tri(l,up,nose); m.Tri(up,r,nose); m.Tri(r,d,nose); m.Tri(d,l,nose);
        Wing(m,-1,swift,back,flight); Wing(m,1,swift,back,flight);
        Tail(m,swift,flight,back);
        return m.Finish(swift?"Fork-tailed house martin":"Broad-handed grey-naped jackdaw");
    }

    sealed class Ink {
        readonly List<Vector3>pos=new List<Vector3>();
        readonly List<Vector3>normal=new List<Vector3>();
        readonly List<Color32>paint=new List<Color32>();
        readonly List<Vector2>tag=new List<Vector2>();
        readonly List<int>index=new List<int>();
        public int V(Vector3 p,Vector3 n,Color32 c,float part=0f,float amount=0f){
            int i=pos.Count;pos.Add(p);normal.Add(n.normalized);paint.Add(c);
            tag.Add(new Vector2(part,amount));
            return i;
        }
        public void Tri(int a,int b,int c){index.Add(a);index.Add(b);index.Add(c);}
        /// <summary>
        /// Split along the a–c diagonal, both halves keeping the same winding.
        /// </summary>
        public void Quad(int a,int b,int c,int d){Tri(a,b,c);Tri(a,c,d);}
        public Mesh Finish(string name){
            Mesh mesh=new Mesh{name=name};mesh.SetVertices(pos);mesh.SetNormals(normal);
            mesh.SetColors(paint);mesh.SetUVs(0,tag);
            mesh.SetTriangles(index,0);
            // Bounds are a fixed box around the origin rather than computed from vertices;
            // UploadMeshData(true) frees the CPU copy, so the mesh can't be read or edited
            // afterward.
            mesh.bounds=new Bounds(Vector3.zero,new Vector3(2.9f,2.5f,2.2f));mesh.UploadMeshData(true);return mesh;
        }
    }
}
