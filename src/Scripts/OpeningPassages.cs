/*
 * Turns authored gate meshes into passages that can be switched open or closed. Install finds the
 * castle portal mesh and, when asked, five workshop arch meshes. It splits each mesh's triangles
 * into masonry and two leaves, and wraps the pieces in a Gate. Sync then builds a bit mask from
 * story progress and tells each Gate which state to show, doing nothing while the mask is
 * unchanged. Every mesh the split creates is tracked so it is destroyed with this component, and a
 * separate small class detects a grounded forward crossing of a doorway plane.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class OpeningPassages : MonoBehaviour
{
    internal const float CastleEntryOffset = 2.26f;
    const float WorkshopHalfWidth = 1.63f;
    /// <summary>
    /// World-space boxes given as min corner then max corner; triangles wholly inside one become
    /// leaf geometry. The workshop boxes are relative to an arch's x from WorkshopX, so one pair
    /// serves all five arches.
    /// </summary>
    static readonly Cut CastleCut = new Cut(-.761f, 13.999f, 38.53f, 2.761f, 19.621f, 38.726f);
    static readonly Cut WorkshopLeftCut = new Cut(-1.801f, 15.77f, 104.37f, -.199f, 19.05f, 104.69f);
    static readonly Cut WorkshopRightCut = new Cut(-1.801f, 15.77f, 107.31f, -.199f, 19.05f, 107.63f);
    /// <summary>
    /// World x of each workshop arch, index-matched to the SOL_Archway_0{i} meshes and to workshop
    /// bit 2&lt;&lt;i.
    /// </summary>
    static readonly float[] WorkshopX = { 50f, 66f, 82f, 98f, 114f };
    Gate castle;
    /// <summary>
    /// lastMask starts at -1, which no OpenMask result equals, so the first Sync always applies
    /// every gate.
    /// </summary>
    readonly List<Mesh> owned=new List<Mesh>(); Gate[] workshops=new Gate[5]; int lastMask=-1;
    struct Cut
    {
        readonly Vector3 lo,hi;
        public Cut(float x0,float y0,float z0,float x1,float y1,float z1)
        {
            lo=new Vector3(x0,y0,z0);hi=new Vector3(x1,y1,z1);
        }
        /// <summary>
        /// Inclusive box test after shifting p by x; e.g. with x=66 a vertex at x=65 tests as -1,
        /// inside the workshop cuts' -1.801..-0.199 range.
        /// </summary>
        public bool Has(Vector3 p,float x)
        {
            p.x-=x;return p.x>=lo.x&&p.x<=hi.x&&p.y>=lo.y&&p.y<=hi.y&&p.z>=lo.z&&p.z<=hi.z;
        }
    }
    /// <summary>
    /// Sorts a mesh's triangles, per submesh, into Frame, Left and Right index lists by their
    /// world-space vertex positions. With a second predicate the workshop split runs in the
    /// constructor; the castle form fills the lists only when Castle() is called.
    /// </summary>
    sealed class Split
    {
        readonly MeshFilter source;
        readonly Predicate<Vector3> first,second;
        public readonly List<int>[] Frame,Left,Right;
        public Split(MeshFilter source,Predicate<Vector3> first,Predicate<Vector3> second=null)
        {
            this.source=source;this.first=first;this.second=second;
            int n=source.sharedMesh.subMeshCount;Frame=new List<int>[n];Left=new List<int>[n];Right=new List<int>[n];
            if(second!=null)Run(false);
        }
        public void Castle()
        {
            Run(true);
        }
        /// <summary>
        /// Matches two z planes of the castle cut within 0.0008, picking out the triangles that Run
        /// leaves out of every list.
        /// </summary>
        static bool Backing(float z)
        {
            return Mathf.Abs(z-38.66f)<.0008f||Mathf.Abs(z-38.725f)<.0008f;
        }
        void Run(bool castle)
        {
            Mesh m=source.sharedMesh;
            Vector3[] v=m.vertices;
            // The cut boxes are in world coordinates, so vertices are tested after the filter's
            // transform, while the lists still hold the original indices.
            for(int i=0;i<v.Length;i++)v[i]=source.transform.TransformPoint(v[i]);
            int held=0,right=0,back=0;
            for(int sub=0;sub<m.subMeshCount;sub++)
            {
                var frame=Frame[sub]=new List<int>();
                var left=Left[sub]=new List<int>();
                var other=Right[sub]=new List<int>();
                int[] t=m.GetTriangles(sub);
                for(int i=0;i<t.Length;i+=3)
                {
                    Vector3 a=v[t[i]],b=v[t[i+1]],c=v[t[i+2]];
                    List<int> target=frame;
                    if(first(a)&&first(b)&&first(c))
                    {
                        // Castle triangles lying wholly on a backing plane are counted but kept
                        // out of Frame, Left and Right, so neither the open mesh nor the leaves
                        // contain them.
                        if(castle&&Backing(a.z)&&Backing(b.z)&&Backing(c.z))
                        {
                            back++;continue;
                        }
                        // Castle leaves are divided at x=1, and the side holding all three corners
                        // chooses the leaf; a straddling triangle stops the build. Workshop
                        // triangles inside the first box always go to Left.
                        if(!castle||(a.x<=1f&&b.x<=1f&&c.x<=1f))target=left;
                        else if(a.x>=1f&&b.x>=1f&&c.x>=1f)target=other;
                        else throw new InvalidOperationException("Castle leaves unexpectedly cross the centre seam");
                    }
                    else if(!castle&&second(a)&&second(b)&&second(c))target=other;
                    // Triangles not wholly inside a cut stay in Frame, including ones that only
                    // partly overlap a box.
                    target.Add(t[i]);target.Add(t[i+1]);target.Add(t[i+2]);
                    if(target==left)held++;else if(target==other)right++;
                }
            }
            // No left or right triangles, or no backing triangles for the castle, means the mesh
            // does not match the cut boxes, so the build fails instead of producing empty leaves.
            if(held==0||right==0||(castle&&back==0))
                throw new InvalidOperationException("Authored leaf split did not match: "+source.name);
        }
    }
    sealed class Gate
    {
        readonly MeshFilter filter;readonly MeshCollider physical;
        readonly Mesh closed,open;readonly Transform left,right;readonly BoxCollider lockBox;
        readonly bool showWhenOpen;bool? opened;
        public Gate(MeshFilter filter,MeshCollider physical,Mesh closed,Mesh open,Transform left,Transform right,BoxCollider lockBox,bool showWhenOpen)
        {
            this.filter=filter;this.physical=physical;this.closed=closed;this.open=open;
            this.left=left;this.right=right;this.lockBox=lockBox;this.showWhenOpen=showWhenOpen;
        }
        public void Set(bool value)
        {
            // opened starts null, so the first Set always applies its state; later calls with the
            // same value return at once.
            if(opened==value)return;
            opened=value;Mesh m=value?open:closed;
            filter.sharedMesh=m;
            if(physical.sharedMesh!=m)physical.sharedMesh=m;
            // Leaves are active when the state equals showWhenOpen: the castle shows its swung
            // leaves when open, the workshops show theirs when closed.
            left.gameObject.SetActive(value==showWhenOpen);
            right.gameObject.SetActive(value==showWhenOpen);
            if(lockBox)lockBox.enabled=!value;
        }
    }
    /// <summary>
    /// Bit 0 is the castle and bits 1 to 5 are workshops 0 to 4; workshops 3 and 4 share one
    /// condition. E.g. castle open, phase Complete, packing done, marking not done gives 1|2|4|8 =
    /// 15. Null progress leaves every workshop bit clear.
    /// </summary>
    internal static int OpenMask(bool castleOpen,FacultyProgress05 progress)
    {
        int mask=castleOpen?1:0;
        if(progress==null)return mask;
        if(progress.phase>=FacultyPhase05.FillApproach)mask|=2;
        if(progress.phase>=FacultyPhase05.Complete)
        {
            mask|=4;
            if(progress.packing!=null&&progress.packing.Done)
            {
                mask|=8;
                if(progress.marking!=null&&progress.marking.Done)mask|=16|32;
            }
        }
        return mask;
    }
    internal void Sync(OpeningStory story)
    {
        int mask=OpenMask(story.State.gate,story.Faculty);
        if(mask==lastMask)return;
        castle.Set((mask&1)!=0);
        for(int i=0;i<workshops.Length;i++)
            if(workshops[i]!=null)workshops[i].Set((mask&(2<<i))!=0);
        lastMask=mask;
        // Pushes the toggled leaves and colliders to the physics scene at once, so physics queries
        // before the next simulation step see the new state.
        Physics.SyncTransforms();
    }
    internal static OpeningPassages Install(GameObject environment,bool workshopsEnabled)
    {
        var root=new GameObject("Подвижные створки");
        root.transform.SetParent(environment.transform,false);
        var host=root.AddComponent<OpeningPassages>();
        // Inactive children are included so gate meshes are found even under disabled objects.
        var all=environment.GetComponentsInChildren<MeshFilter>(true);
        host.castle=host.BuildCastle(Find(all,"SOL_Castle_Group_010"));
        if(workshopsEnabled)
        {
            for(int i=0;i<WorkshopX.Length;i++)
                host.workshops[i]=host.BuildWorkshop(
                    Find(all,"SOL_Archway_0"+i.ToString()),WorkshopX[i]);
        }
        return host;
    }
    Gate BuildCastle(MeshFilter source)
    {
        // For the castle, the unchanged source mesh is the closed state and the masonry without
        // leaves or backing is the open state. The leaves carry colliders, pivot near the cut's
        // outer x edges and are turned ±90° about y.
        var split=new Split(source,p=>CastleCut.Has(p,0f));
        split.Castle();
        Mesh closed=source.sharedMesh,frame=MeshPart(closed,split.Frame,"Castle portal masonry");
        var left=Leaf(source,split.Left,new Vector3(-.75f,14f,38.66f),"Левая створка замка",true);
        var right=Leaf(source,split.Right,new Vector3(2.75f,14f,38.66f),"Правая створка замка",true);
        left.rotation=Quaternion.Euler(0,90,0);right.rotation=Quaternion.Euler(0,-90,0);
        var physical=ColliderOf(source);
        return new Gate(source,physical,closed,frame,left,right,null,true);
    }
    Gate BuildWorkshop(MeshFilter source,float x)
    {
        // Workshops pass the leafless frame as the closed mesh and the original mesh as the open
        // one, and the separate turned leaves are shown only while closed.
        var split=new Split(source,p=>WorkshopLeftCut.Has(p,x),p=>WorkshopRightCut.Has(p,x));
        Mesh closed=source.sharedMesh,frame=MeshPart(closed,split.Frame,"Closed workshop arch stone");
        var left=Leaf(source,split.Left,new Vector3(x-.2f,15.7f,104.5f),"Левая створка цеха",false);
        var right=Leaf(source,split.Right,new Vector3(x-.2f,15.7f,107.5f),"Правая створка цеха",false);
        left.rotation=Quaternion.Euler(0,90,0);right.rotation=Quaternion.Euler(0,-90,0);
        // These leaves get no collider; instead this box, enabled while closed, spans z 104.37 to
        // 107.63, the outer edges of the two cut boxes.
        var lockNode=Node(source.name+" • запертый проход",new Vector3(x-.2f,17.68f,106f));
        var box=lockNode.gameObject.AddComponent<BoxCollider>();
        box.size=new Vector3(.18f,4.36f,3.26f);
        return new Gate(source,ColliderOf(source),frame,closed,left,right,box,false);
    }
    /// <summary>
    /// Builds a pivot node at the hinge point and under it an object at the source's world
    /// placement holding only the given triangles, so rotating the pivot swings the leaf about the
    /// hinge. The pivot stays inactive until a Gate shows it.
    /// </summary>
    Transform Leaf(MeshFilter source,List<int>[] indices,Vector3 pivot,string label,bool physical)
    {
        var move=Node(label,pivot);
        var gameObject=new GameObject(label+" • оригинальная геометрия");
        gameObject.layer=source.gameObject.layer;
        gameObject.transform.SetParent(move,false);
        gameObject.transform.SetPositionAndRotation(source.transform.position,source.transform.rotation);
        // lossyScale goes into localScale, which matches the source's world size only while the
        // pivot chain above has unit scale.
        gameObject.transform.localScale=source.transform.lossyScale;
        Mesh mesh=MeshPart(source.sharedMesh,indices,label);
        gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
        var original=source.GetComponent<MeshRenderer>();
        var renderer=gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterials=original.sharedMaterials;
        renderer.shadowCastingMode=original.shadowCastingMode;
        renderer.receiveShadows=original.receiveShadows;
        if(physical)gameObject.AddComponent<MeshCollider>().sharedMesh=mesh;
        move.gameObject.SetActive(false);
        return move;
    }
    Transform Node(string name,Vector3 world)
    {
        var t=new GameObject(name).transform;
        t.SetParent(transform,false);
        t.SetPositionAndRotation(world,Quaternion.identity);
        return t;
    }
    /// <summary>
    /// Clones the whole source mesh, keeping every vertex, and replaces each submesh's triangles
    /// with the given indices. Bounds cover only the referenced vertices in mesh-local space,
    /// starting from the first one as a zero-size box.
    /// </summary>
    Mesh MeshPart(Mesh source,List<int>[] indices,string label)
    {
        Mesh m=UnityEngine.Object.Instantiate(source);
        m.name=label;
        Vector3[] v=source.vertices;
        Bounds bounds=new Bounds();
        bool any=false;
        for(int sub=0;sub<indices.Length;sub++)
        {
            // Bounds are not recalculated here because they are set once after all submeshes are
            // filled.
            m.SetTriangles(indices[sub],sub,false);
            foreach(int index in indices[sub])
            {
                if(any)bounds.Encapsulate(v[index]);
                else{bounds=new Bounds(v[index],Vector3.zero);any=true;}
            }
        }
        if(!any)throw new InvalidOperationException("Empty passage part: "+label);
        m.bounds=bounds;
        owned.Add(m);
        return m;
    }
    /// <summary>
    /// A readable mesh is required because Split reads its vertices and triangles; the first
    /// matching filter wins.
    /// </summary>
    static MeshFilter Find(MeshFilter[] all,string name)
    {
        foreach(var filter in all)
            if(filter.name==name&&filter.sharedMesh&&filter.sharedMesh.isReadable)
                return filter;
        throw new InvalidOperationException("Missing readable gate mesh: "+name);
    }
    /// <summary>
    /// Gate swaps the collider mesh along with the render mesh, so the collider must start on the
    /// same mesh as the filter.
    /// </summary>
    static MeshCollider ColliderOf(MeshFilter source)
    {
        var c=source.GetComponent<MeshCollider>();
        if(c==null||c.sharedMesh!=source.sharedMesh)
            throw new InvalidOperationException("Missing matching gate collider: "+source.name);
        return c;
    }
    void OnDestroy()
    {
        // Destroys only the meshes created by MeshPart, leaving the source meshes alone.
        foreach(var mesh in owned)if(mesh)UnityEngine.Object.Destroy(mesh);
    }
}

/// <summary>
/// Tracks one vertical doorway plane and reports true once per approach when the mover crosses it
/// forward, below sill height and within the half width, while grounded.
/// </summary>
internal sealed class OpeningHallCrossing013
{
    const float SillHeight=.65f;
    const float LandingGrace=.4f;
    bool hasPlane;
    bool spent;
    float pending;
    Vector3 plane;
    Vector3 normal;
    internal void Reset()
    {
        hasPlane=false;spent=false;pending=0f;
    }
    internal bool Step(Vector3 from,Vector3 to,Vector3 wish,Vector3 centre,Vector3 through,
        float halfWidth,bool grounded,float dt)
    {
        through.y=0f;through=through.normalized;
        // Moving the plane or turning its normal by more than 0.01 resets the state, so a new
        // doorway never inherits a spent or pending crossing.
        if(!hasPlane||((plane-centre).sqrMagnitude>.0001f||(normal-through).sqrMagnitude>.0001f))
        {
            Reset();plane=centre;normal=through;hasPlane=true;
        }
        Vector3 across=Vector3.Cross(Vector3.up,through);
        // Signed distances of the old and new positions along the flattened through direction;
        // negative is behind the plane.
        float was=Vector3.Dot(from-centre,through);
        float now=Vector3.Dot(to-centre,through);
        // Stepping more than 0.03 back behind the plane re-arms detection after a success.
        if(now<-.03f)spent=false;
        if(spent)return false;
        pending=Mathf.Max(0f,pending-dt);
        float advance=now-was;
        // A forward crossing this step with the input also pointing through; advance>0 keeps the
        // division finite. E.g. was=-0.1 and now=0.2 put the contact 1/3 of the way from from to
        // to.
        if(was<=0f&&now>=0f&&advance>0f&&Vector3.Dot(wish,through)>.02f)
        {
            Vector3 contact=from+(to-from)*(-was/advance)-centre;
            if(Mathf.Abs(contact.y)<SillHeight&&
                Mathf.Abs(Vector3.Dot(contact,across))<=halfWidth)
            {
                if(grounded){spent=true;pending=0f;return true;}
                // An airborne crossing gets 0.4 s to land rather than firing now.
                pending=LandingGrace;
            }
        }
        // The grace is cancelled once the mover leaves the zone: behind the plane, over 1.5 in
        // front, at sill height or more vertically, or beyond the half width.
        if(now<0f||now>1.5f||Mathf.Abs(to.y-centre.y)>=SillHeight||
            Mathf.Abs(Vector3.Dot(to-centre,across))>halfWidth)pending=0f;
        // A pending crossing fires on the first grounded step still inside the zone.
        if(pending<=0f||!grounded)return false;
        spent=true;pending=0f;
        return true;
    }
}
