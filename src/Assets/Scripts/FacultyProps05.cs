/*
 * Builds the props for two workshop rooms under one root object and keeps handles to the pieces
 * that play logic moves or toggles: ingredient sources, loose gears and dispenser slots, two
 * levers, four shade enemies with trigger colliders, an optional cat and a shield cage, plus boil
 * and filling effects owned by helper classes. Simple parts come from Unity primitives whose
 * colliders are removed and whose color is set through one shared material and one reused property
 * block. Custom shapes are appended to a Skin016 vertex and index buffer, then turned into a mesh
 * by Mount016, or built directly by Loft. Every generated mesh is kept in a list so Dispose can
 * destroy it after the root hierarchy, and the colliders registered with the magic view in the
 * constructor are unregistered there.
 */
using System.Collections.Generic;
using UnityEngine;

internal sealed class FacultyProps05
{
    static readonly Color brass=new Color(.72f,.51f,.19f);
    static readonly Color bronze=new Color(.43f,.24f,.14f);
    static readonly Color wood=new Color(.31f,.21f,.12f);
    static readonly Color iron=new Color(.12f,.18f,.18f);
    static readonly Color sage=new Color(.31f,.5f,.4f);
    static readonly Color glow=new Color(.94f,.76f,.34f);
    static readonly Color linen=new Color(.69f,.59f,.43f);
    /// <summary>
    /// Array sizes match the constructor loops: four sources and shades, three loose gears and
    /// three dispenser slots, two levers. fire has no initializer and is created in the constructor
    /// before being handed to the boil effect together with steam.
    /// </summary>
    public readonly Transform root,shield,cat,carried;public readonly Transform[] source=new Transform[4],gear=new Transform[3],slots=new Transform[3],lever=new Transform[2],fire,foe=new Transform[4];public readonly FacultyFillingLine07 filling;
    /// <summary>
    /// controls holds the lever objects that SetLever drives. targets[i] is the trigger collider of
    /// foe[i], so DefeatShade uses one index for both.
    /// </summary>
    readonly WorkshopControls014.Control[] controls=new WorkshopControls014.Control[2];public readonly SphereCollider[] targets=new SphereCollider[4];public readonly Vector3[] sourceHome=new Vector3[4],spawn=new Vector3[4];public readonly Transform[] steam=new Transform[2];public readonly Vector3[] burner={W(37.1f,.75f,110.4f),W(43f,.75f,110.95f)};public readonly FacultyBoilFX07 boil;
    /// <summary>
    /// meshes collects every mesh made by Loft and Mount016 so Dispose can free them. paint is one
    /// property block reused for every tint and cleared before each use, so no color carries over
    /// from the previous renderer.
    /// </summary>
    readonly Material standard;readonly List<Mesh> meshes=new List<Mesh>();readonly MaterialPropertyBlock paint=new MaterialPropertyBlock();
    /// <summary>
    /// Lifts a floor-relative height onto the workshop floor at y 15.729, e.g.
    /// W(36.5f,.35f,102.43f) gives (36.5, 16.079, 102.43). Some calls below pass the raw level
    /// instead, such as 15.729 for the crates.
    /// </summary>
    public static Vector3 W(float x,float y,float z)=>new Vector3(x,15.729f+y,z);
    /// <summary>
    /// A null parent makes the new object a scene root.
    /// </summary>
    static Transform N(Transform parent,string name,Vector3 p){var t=new GameObject(name).transform;t.SetParent(parent,false);t.localPosition=p;return t;}
    /// <summary>
    /// Builds a primitive, removes its collider so the part adds no physics or raycast hits, and
    /// paints it. The collider is disabled first because Object.Destroy only takes effect at the
    /// end of the frame.
    /// </summary>
    Transform Part(Transform parent,PrimitiveType kind,Vector3 p,Vector3 scale,Color c)
    {var o=GameObject.CreatePrimitive(kind);var col=o.GetComponent<Collider>();if(col){col.enabled=false;Object.Destroy(col);}var t=o.transform;t.SetParent(parent,false);t.localPosition=p;t.localScale=scale;Tint(o.GetComponent<Renderer>(),c);return t;}
    /// <summary>
    /// The color goes into a property block on top of the shared material, so every prop uses one
    /// material instead of a per-renderer copy.
    /// </summary>
    void Tint(Renderer r,Color c){r.sharedMaterial=standard;paint.Clear();paint.SetColor("_Color",c);r.SetPropertyBlock(paint);}
    Transform Box(Transform p,float x,float y,float z,float a,float b,float d,Color c)=>Part(p,PrimitiveType.Cube,new Vector3(x,y,z),new Vector3(a,b,d),c);
    Transform Ball(Transform p,float x,float y,float z,float a,float b,float d,Color c)=>Part(p,PrimitiveType.Sphere,new Vector3(x,y,z),new Vector3(a,b,d),c);
    /// <summary>
    /// Unity's cylinder primitive is 1 unit wide and 2 units tall, hence diameter radius*2 and
    /// height/2: radius .5 and height 1 give scale (1, .5, 1).
    /// </summary>
    Transform Drum(Transform p,float x,float y,float z,float radius,float height,Color c)=>Part(p,PrimitiveType.Cylinder,new Vector3(x,y,z),new Vector3(radius*2f,height/2f,radius*2f),c);
    /// <summary>
    /// Builds an open tube of rings with no end caps. Ring k sits at height h[k] with radius
    /// rad[k], so both arrays need the same length. depth squashes z, and rag makes every odd side
    /// 14% narrower and jitters the heights of the bottom ring.
    /// </summary>
    Transform Loft(Transform parent,string name,Vector3 p,float[] h,float[] rad,Color c,float depth=1f,int sides=13,bool rag=false)
    {
        var root=N(parent,name,p);var v=new List<Vector3>();var tri=new List<int>();
        for(int ring=0;ring<h.Length;ring++)for(int side=0;side<sides;side++)
        {
            float a=side*2f*Mathf.PI/sides;float r=rad[ring]*(rag&&side%2==1?.86f:1f);
            v.Add(new Vector3(Mathf.Sin(a)*r,h[ring]+(rag&&ring==0?.13f*Mathf.Sin(side*5.4f):0f),Mathf.Cos(a)*r*depth));
            // Each side is joined to the ring below by two triangles, and the modulo wraps the
            // last side back to side 0. With sides=3, ring 1, side 2: lower=2 and upper=0, giving
            // triangles (2,0,3) and (2,3,5).
            if(ring==0)continue;int lower=(ring-1)*sides+side,upper=(ring-1)*sides+(side+1)%sides;
            tri.AddRange(new[]{lower,upper,upper+sides,lower,upper+sides,lower+sides});
        }
        // Ring vertices are shared by neighbouring triangles, so the recomputed normals shade the
        // tube smoothly around its sides.
        var m=new Mesh{name=name};m.SetVertices(v);m.SetTriangles(tri,0);m.RecalculateNormals();m.RecalculateBounds();meshes.Add(m);
        root.gameObject.AddComponent<MeshFilter>().sharedMesh=m;Tint(root.gameObject.AddComponent<MeshRenderer>(),c);return root;
    }
    void Cog(Transform t,float scale)
    {
        // Единый mesh: 56 зубьев и симметричные обода не конкурируют с механическим Z-fighting.
        SculptCog016(t,scale);
    }
    void Crate(Transform p,float x,float y,float z)
    {
        DrawCrate016(p,x,y,z);
    }
    static readonly Color Canvas016=new Color(.64f,.51f,.33f);
    static readonly Color Thread016=new Color(.43f,.31f,.18f);
    static readonly Color Oak016=new Color(.36f,.225f,.105f);
    static readonly Color EndGrain016=new Color(.48f,.319f,.151f);
    static readonly Color Joint016=new Color(.095f,.125f,.133f);
    static readonly Color Rim016=new Color(.7f,.47f,.2f);
    static readonly Color Bottle016=new Color(.19f,.43f,.34f);
    static readonly Color BottleRim016=new Color(.3f,.58f,.46f);
    static readonly Color Copper016=new Color(.48f,.25f,.132f);
    static readonly Color Paper016=new Color(.82f,.72f,.51f);
    static readonly Color Stamp016=new Color(.27f,.25f,.18f);
    /// <summary>
    /// Vertex and index lists that several shapes append to before Mount016 turns them into one
    /// mesh. Each shape offsets its indices by the vertex count at its start, so any mix of shapes
    /// can share one skin.
    /// </summary>
    sealed class Skin016
    {
        public readonly List<Vector3> v=new List<Vector3>();public readonly List<int> indices=new List<int>();
        /// <summary>
        /// Quad a-b-c-d is split into triangles a-b-c and a-c-d, so the corners must be given in
        /// order around the quad.
        /// </summary>
        public void Quad(int a,int b,int c,int d){indices.Add(a);indices.Add(b);indices.Add(c);indices.Add(a);indices.Add(c);indices.Add(d);}
        /// <summary>
        /// Each face gets four vertices of its own, so RecalculateNormals keeps the faces flat and
        /// the edges sharp. One box adds 24 vertices and 36 indices.
        /// </summary>
        public void Box(Vector3 p,Vector3 s,Quaternion q)
        {
            var h=s*.5f;
            foreach(var n in new[]{Vector3.right,Vector3.left,Vector3.up,Vector3.down,Vector3.forward,Vector3.back})
            {
                // Top and bottom faces take their tangent from forward, because crossing up with a
                // vertical normal gives a zero vector.
                var axis=Vector3.Cross(Mathf.Abs(n.y)>.9f?Vector3.forward:Vector3.up,n);var up=Vector3.Cross(n,axis);int first=v.Count;
                // The corners n±axis±up lie on a cube of half-size 1, so scaling by h gives the
                // face of an s-sized box before rotation q and offset p.
                foreach(var c in new[]{n-axis-up,n+axis-up,n+axis+up,n-axis+up})v.Add(p+q*Vector3.Scale(c,h));
                Quad(first,first+1,first+2,first+3);
            }
        }
        /// <summary>
        /// Appends heights.Length rings of n vertices around the local y axis and joins
        /// neighbouring rings with quads, leaving both ends open. sculpt(ring, angle) multiplies
        /// the radius, depth squashes z, turn rotates the shape about p, and shift moves the
        /// starting angle.
        /// </summary>
        public void Radial(Vector3 p,int n,float[] heights,float[] radii,float depth=1f,System.Func<int,float,float> sculpt=null,Quaternion? turn=null,float shift=0f)
        {
            Quaternion q=turn??Quaternion.identity;int first=v.Count;
            for(int h=0;h<heights.Length;h++)for(int i=0;i<n;i++)
            {
                float a=2*Mathf.PI*i/n+shift,r=radii[h]*(sculpt==null?1f:sculpt(h,a));
                v.Add(p+q*new Vector3(Mathf.Cos(a)*r,heights[h],Mathf.Sin(a)*r*depth));
            }
            for(int h=0;h<heights.Length-1;h++)for(int i=0;i<n;i++)
            {
                // Vertices i and i+1 of ring h are joined to the same pair on ring h+1, and
                // (i+1)%n closes the seam.
                int a=first+h*n+i,b=first+h*n+(i+1)%n;Quad(a,a+n,b+n,b);
            }
        }
        /// <summary>
        /// Adds a flat cap at each end of a cylinder centred on p: a centre vertex fanned to n new
        /// rim vertices. The rim is not shared with Radial's rings, so the cap edge stays sharp.
        /// </summary>
        public void Ends(Vector3 p,int n,float radius,float height,Quaternion q,float depth=1f)
        {
            for(int side=-1;side<=1;side+=2)
            {
                int center=v.Count;v.Add(p+q*(Vector3.up*side*height*.5f));
                for(int i=0;i<n;i++){float a=2*Mathf.PI*i/n;v.Add(p+q*new Vector3(Mathf.Cos(a)*radius,side*height*.5f,Mathf.Sin(a)*radius*depth));}
                // The vertex order is swapped for the top cap, so the bottom cap faces -y and the
                // top cap faces +y.
                for(int i=0;i<n;i++){int a=center+1+i,b=center+1+(i+1)%n;indices.Add(center);indices.Add(side>0?b:a);indices.Add(side>0?a:b);}
            }
        }
    }
    /// <summary>
    /// Mounts the skin as a mesh on a new child at p's origin. The default 16-bit index format
    /// limits one skin to 65,536 vertices.
    /// </summary>
    void Mount016(Transform p,string name,Color c,Skin016 skin)
    {
        var root=N(p,name,Vector3.zero);var m=new Mesh{name=name};
        m.SetVertices(skin.v);m.SetTriangles(skin.indices,0);m.RecalculateNormals();m.RecalculateBounds();meshes.Add(m);
        root.gameObject.AddComponent<MeshFilter>().sharedMesh=m;Tint(root.gameObject.AddComponent<MeshRenderer>(),c);
    }
    /// <summary>
    /// A closed cylinder centred on at: a two-ring wall from -h/2 to h/2 plus both caps.
    /// </summary>
    void Cup016(Transform p,string n,Vector3 at,float r,float h,Color c,int sides=32,float depth=1f)
    {
        var s=new Skin016();s.Radial(at,sides,new[]{-h*.5f,h*.5f},new[]{r,r},depth);
        s.Ends(at,sides,r,h,Quaternion.identity,depth);Mount016(p,n,c,s);
    }
    /// <summary>
    /// Kind 0 draws a sack, 1 a barrel, 2 a flask, and any other value a copper tin. The
    /// constructor passes the source index, so sources 0 to 3 get these shapes in that order.
    /// </summary>
    void DrawIngredient(Transform t,int kind)
    {
        if(kind==0)
        {
            // Единый мешок: нижнее дно, наклонённый цилиндр и овальная горловина не
            // образуют несколько перекрывающихся полусфер и разреженных швов.
            var big=new Skin016();
            // Nine rings swell to .274, pinch to .072 at the neck and flare again at the mouth,
            // with depth .8 flattening the section. The folds deepen with ring j: at j=0 and a=0
            // the factor is 1+0+.031, so the bottom radius there is .100*1.031=.1031.
            big.Radial(Vector3.zero,48,
                new[]{-.350f,-.328f,-.230f,-.050f,.120f,.235f,.278f,.314f,.365f},
                new[]{.100f,.215f,.274f,.265f,.210f,.096f,.072f,.095f,.129f},.8f,
                (j,a)=>1f+(.042f+.011f*j)*Mathf.Sin(a*7f+j*.39f)+.031f*Mathf.Cos(a*11f-j*.46f));
            Mount016(t,"Мешковина с продольными складками",Canvas016,big);
            // The dark disc spans .341 to .355, just under the last ring at .365, closing the open
            // top.
            Cup016(t,"Тёмная горловина мешка",new Vector3(0,.348f,0),.096f,.014f,Thread016,32,.8f);
            // Four thin bands .009 apart from .241, each bulging from .085 to .093 around the
            // neck. Two tilted boxes added below hang off as the rope ends.
            var tie=new Skin016();for(int i=0;i<4;i++)tie.Radial(new Vector3(0,.241f+i*.009f,0),32,new[]{-.004f,0,.004f},new[]{.085f,.093f,.085f},.86f);
            tie.Box(new Vector3(.075f,.210f,.053f),new Vector3(.025f,.099f,.021f),Quaternion.Euler(0,0,23));
            tie.Box(new Vector3(.103f,.218f,.049f),new Vector3(.021f,.086f,.021f),Quaternion.Euler(0,0,39));
            Mount016(t,"Верёвочная обвязка",Thread016,tie);
            // Sixteen stitches climb .027 apart from -.274. Their z follows a parabola: .156 at
            // i=8, falling to .111 at i=0.
            var seam=new Skin016();for(int i=0;i<16;i++)seam.Box(new Vector3(.153f,-.274f+i*.027f,.156f-.045f*Mathf.Pow((i-8)/8f,2)),new Vector3(.019f,.007f,.009f),Quaternion.Euler(0,24,24));
            Mount016(t,"Шов мешка",Paper016,seam);return;
        }
        if(kind==1)
        {
            // Бочка: 16 стоячих клёпок.
            for(int i=0;i<16;i++)
            {
                // Each stave is its own mesh so it can get its own shade. It is a single strip of
                // quads two vertices wide that follows the barrel profile.
                float a=360f*i/16f;var staves=new Skin016();
                float[] y={-.416f,-.370f,-.180f,.080f,.245f,.383f,.427f};
                float[] radius={.224f,.253f,.284f,.293f,.274f,.238f,.222f};
                for(int h=0;h<y.Length;h++)for(int e=0;e<2;e++)
                {
                    // Edges sit 10.9° either side of the stave centre, which steps by 22.5°, so
                    // each stave covers 21.8° and leaves a 0.7° gap.
                    float g=(a+(e==0?-10.9f:10.9f))*Mathf.PI/180f;
                    staves.v.Add(new Vector3(Mathf.Cos(g)*radius[h],y[h],Mathf.Sin(g)*radius[h]));
                }
                // Vertices 2h and 2h+1 are the two edges at height h, and each quad joins them to
                // the pair above.
                for(int h=0;h<y.Length-1;h++){int q=h*2;staves.Quad(q,q+2,q+3,q+1);}
                // The shade is (i*7%11)/14. i=0 gives pure Oak016; i=3 gives 21%11=10, so
                // 10/14≈.71 of the way to EndGrain016. The value peaks at 10/14, so the lerp never
                // reaches 1.
                Mount016(t,"Деревянные клёпки",Color.Lerp(Oak016,EndGrain016,(i*7%11)/14f),staves);
            }
            var rivets=new Skin016();
            // Two hoops, each with 12 rivets every 30°. The -i*30 turn about y points each rivet's
            // x axis outward along its angle. All 24 rivets form one mesh, mounted after the loop.
            foreach(float y in new[]{-.291f,.285f})
            {
                Cup016(t,"Стальной обруч бочки",new Vector3(0,y,0),.285f,.060f,Joint016);
                for(int i=0;i<12;i++){float a=i*Mathf.PI/6f;
                    rivets.Box(new Vector3(.285f*Mathf.Cos(a),y,.285f*Mathf.Sin(a)),new Vector3(.018f,.018f,.017f),Quaternion.Euler(0,-i*30,0));
                }
            }
            Cup016(t,"Дубовое днище",new Vector3(0,-.418f,0),.224f,.027f,Oak016);
            Cup016(t,"Дубовая крышка",new Vector3(0,.419f,0),.224f,.032f,EndGrain016);
            Cup016(t,"Пробка патоки",new Vector3(.071f,.442f,.061f),.038f,.025f,Rim016);
            Mount016(t,"Клёпка обруча",Rim016,rivets);return;
        }
        if(kind==2)
        {
            // Фляга: прерывистый профиль складывается в одну закрытую оболочку.
            var c=new[]{-.365f,-.341f,-.315f,-.235f,.031f,.086f,.137f,.173f,.229f,.238f};
            // With depth .82 the section is oval, widest along x. A thin Ends disc closes the
            // bottom, and the cork cylinder spanning .232 to .276 covers the open top ring at
            // .238.
            var r=new[]{.073f,.128f,.147f,.152f,.149f,.133f,.103f,.064f,.062f,.068f};
            var bottle=new Skin016();bottle.Radial(Vector3.zero,36,c,r,.82f);
            bottle.Ends(new Vector3(0,-.363f,0),36,.073f,.004f,Quaternion.identity,.82f);
            Mount016(t,"Плечо фляги",Bottle016,bottle);
            Cup016(t,"Литой обод фляги",new Vector3(0,-.309f,0),.149f,.024f,BottleRim016,36,.82f);
            Cup016(t,"Корковая пробка в оправе",new Vector3(0,.254f,0),.077f,.044f,Rim016,28);
            // The front extent of the flask is about .152*.82≈.125, so the label at z .123 sits on
            // the surface.
            Label016(t,0f,.123f,.136f,.120f,new Color(.33f,.49f,.31f));return;
        }
        // The tin wall runs straight up to .020, then narrows to .126 at .127. The lid cylinder
        // spans .094 to .162 with radius .160, so it closes the top.
        var copperHeights=new[]{-.371f,-.347f,-.321f,-.291f,.020f,.055f,.095f,.127f};
        var copRadius=new[]{.139f,.175f,.183f,.180f,.181f,.168f,.138f,.126f};
        var metal=new Skin016();metal.Radial(Vector3.zero,36,copperHeights,copRadius);
        metal.Ends(new Vector3(0,-.370f,0),36,.140f,.003f,Quaternion.identity);
        Mount016(t,"Медная банка ароматов",Copper016,metal);
        Cup016(t,"Крышка с насечкой",new Vector3(0,.128f,0),.160f,.068f,Rim016,36);
        var nick=new Skin016();
        // 24 knurl boxes every 15° at radius .16. Each is turned by -15*i so it stays aligned with
        // its radius.
        for(int i=0;i<24;i++){float a=i*2f*Mathf.PI/24;nick.Box(new Vector3(.16f*Mathf.Cos(a),.124f,.16f*Mathf.Sin(a)),new Vector3(.004f,.041f,.008f),Quaternion.Euler(0,-15*i,0));}
        Mount016(t,"Мелкая насечка крышки",Joint016,nick);
        Label016(t,-.10f,.180f,.145f,.114f,new Color(.51f,.27f,.19f));
    }
    /// <summary>
    /// Draws a paper plate centred at (0,y,z), then an ink header bar and three lines .005 in front
    /// of it, clear of the paper's front face at z+.004. Line i shifts left by .044*width*i,
    /// narrows by .09*width and drops .13*height; for i=2 it is .53*width wide, centred at
    /// x=-.088*width and y-.30*height.
    /// </summary>
    void Label016(Transform t,float y,float z,float width,float height,Color ink)
    {
        var etched=new Skin016();
        etched.Box(new Vector3(0,y,z),new Vector3(width,height,.008f),Quaternion.identity);
        Mount016(t,"Бумажная этикетка ингредиента",Paper016,etched);
        var stamp=new Skin016();
        stamp.Box(new Vector3(0,y+height*.19f,z+.005f),new Vector3(width*.7f,height*.14f,.005f),Quaternion.identity);
        for(int i=0;i<3;i++)stamp.Box(new Vector3(-width*.044f*i,y-height*(.04f+.13f*i),z+.005f),new Vector3(width*(.71f-.09f*i),height*.043f,.004f),Quaternion.identity);
        Mount016(t,"Тиснение этикетки",ink,stamp);
    }
    /// <summary>
    /// Builds one gear from six rings of 56 vertices. Rings 0 and 1 form the bore at z ±.067, and
    /// rings 2 to 5 form the toothed rim at z -.065, -.047, .047 and .065. Vertices with i%4 of 1
    /// or 2 lie at tooth radius .273 and the rest at root radius .220, giving 14 teeth. Rings 2 and
    /// 5 are .012 smaller, which bevels the tooth faces.
    /// </summary>
    void SculptCog016(Transform t,float scale)
    {
        var body=new Skin016();
        for(int c=0;c<6;c++)
        {
            for(int i=0;i<56;i++)
            {
                float a=2f*Mathf.PI*i/56,r=i%4==1||i%4==2?.273f:.220f;
                // The bore widens from .050 to .070 on a short arc near +y, covering i=12 to 16.
                // At i=14 (90°) sin is 1 and cos is 0; at i=11 cos is about .33, so the radius
                // stays .050.
                float shoulder=Mathf.Sin(a)>.91f&&Mathf.Abs(Mathf.Cos(a))<.27f?.070f:.050f;
                float w=c>=2?r-(c==2||c==5?.012f:0f):shoulder;
                float z=new[]{-.067f,.067f,-.065f,-.047f,.047f,.065f}[c];
                body.v.Add(new Vector3(Mathf.Cos(a)*w,Mathf.Sin(a)*w,z));
            }
        }
        for(int i=0;i<56;i++)
        {
            int n=(i+1)%56;
            // For column i this adds the bore wall between rings 0 and 1, the back face from ring
            // 0 out to ring 2, and the front face from ring 1 out to ring 5.
            body.Quad(i,56+i,56+n,n);body.Quad(i,n,112+n,112+i);
            body.Quad(56+i,280+i,280+n,56+n);
            // The rim is built in three bands: bevel from ring 2 to 3, flat from 3 to 4, bevel
            // from 4 to 5.
            for(int c=2;c<5;c++){int a=c*56+i,b=c*56+n;body.Quad(a,b,b+56,a+56);}
        }
        // All gear meshes hang under this scaled child, so the requested scale applies without
        // changing t itself.
        var detail=N(t,"Детализация шестерни",Vector3.zero);detail.localScale=Vector3.one*scale;
        Mount016(detail,"Зубчатый венец",Rim016,body);
        var ear=new Skin016();var turned=Quaternion.Euler(90,0,0);
        for(int s=-1;s<=1;s+=2)
        {
            var earAt=new Vector3(0,0,.07f*s);
            // The 90° turn about x makes the profile heights run along z. The closed five-ring
            // loop becomes a washer .016 thick, from radius .078 to .105, on each face of the
            // gear.
            ear.Radial(earAt,56,new[]{-.008f,-.008f,.008f,.008f,-.008f},new[]{.078f,.105f,.105f,.079f,.078f},turn:turned);
            // Six bolts every 60° at radius .153, pushed .012 outward on side s.
            for(int g=0;g<6;g++){float a=g*Mathf.PI/3;ear.Box(earAt+new Vector3(.153f*Mathf.Cos(a),.153f*Mathf.Sin(a),.012f*s),new Vector3(.034f,.028f,.020f),Quaternion.Euler(0,0,g*60));}
        }
        Mount016(detail,"Сквозное шпоночное отверстие",Joint016,ear);
    }
    void DrawCrate016(Transform p,float x,float y,float z)
    {
        // The crate origin is at floor level. Boards stack .137 apart but are .131 tall, leaving
        // .006 gaps between them.
        var t=N(p,"Дощатый ящик у фасовки",new Vector3(x,y,z));
        var wood=new Skin016();
        for(int i=0;i<5;i++)
        {
            float bottom=.071f+.137f*i;
            wood.Box(new Vector3(0,bottom,0),new Vector3(.798f,.131f,.700f),Quaternion.identity);
        }
        var frame=new Skin016();
        for(int s=-1;s<=1;s+=2)
        {
            // Posts stand in pairs on the front and back faces at x ±.341 and on the sides at z
            // ±.264. All are .700 tall, matching the board stack.
            foreach(float z0 in new[]{-.365f,.365f})frame.Box(new Vector3(s*.341f,.350f,z0),new Vector3(.092f,.700f,.038f),Quaternion.identity);
            foreach(float x0 in new[]{-.419f,.419f})frame.Box(new Vector3(x0,.350f,s*.264f),new Vector3(.036f,.700f,.093f),Quaternion.identity);
        }
        // У одного торца — диагональный брус.
        frame.Box(new Vector3(0,.350f,.376f),new Vector3(.074f,.765f,.037f),Quaternion.Euler(0,0,-43));
        Mount016(t,"Диагональная доска",EndGrain016,frame);
        var nails=new Skin016();
        // Eight nail heads on the front face, four up each side .192 apart, turned 45° about z.
        for(int s=-1;s<=1;s+=2)for(int i=0;i<4;i++)nails.Box(new Vector3(s*.342f,.063f+.192f*i,.388f),new Vector3(.021f,.020f,.009f),Quaternion.Euler(0,0,45));
        Mount016(t,"Доски стенок",Oak016,wood);Mount016(t,"Кованые гвозди",Joint016,nails);
    }
    /// <summary>
    /// The lever is set to off as soon as it is created, so both levers start off. controls[index]
    /// has to be filled before SetLever can be called.
    /// </summary>
    Transform MakeLever(string name,Vector3 w,int index)
    {controls[index]=WorkshopControls014.Lever(root,name,w,.8f,.49f,0f,false);SetLever(index,false);return controls[index].Handle;}
    /// <summary>
    /// SetPower gets 37 as its second argument when switching on and -32 when switching off.
    /// </summary>
    internal void SetLever(int index,bool on)=>controls[index].SetPower(on,on?37:-32);
    /// <summary>
    /// Eight balls on a spiral stepping 2.4 radians per ball; ball 0 sits at (0,.23,.32) before
    /// scaling. The cluster is a child of root, so Dispose also destroys it.
    /// </summary>
    public Transform Puff(Vector3 where,float size,Color tint)
    {
        var t=N(root,"",where);
        for(int i=0;i<8;i++){float a=i*2.4f;Ball(t,Mathf.Sin(a)*.32f,Mathf.Cos(a*.7f)*.23f,Mathf.Cos(a)*.32f,.48f,.39f,.53f,tint);}
        t.localScale=Vector3.one*size;return t;
    }
    /// <summary>
    /// The trigger is disabled first so the shade stops receiving sparks. The dissolve starts
    /// before the shade object is hidden. index is shared by targets and foe.
    /// </summary>
    internal void DefeatShade(int index)
    {
        targets[index].enabled=false;
        PresnomortShadeDissolve.Play(foe[index]);
        foe[index].gameObject.SetActive(false);
    }
    internal void ResetShadeVisuals()
    {
        // Runs for all four shades, defeated or not.
        foreach(var f in foe)PresnomortShadeDissolve.Hide(f);
    }
    public FacultyProps05(Transform world,OpeningMagicView magic,bool buildCat)
    {
        // Attached with worldPositionStays true, so root keeps its origin world pose instead of
        // taking world's. Coordinates built with W therefore act as world positions.
        root=N(null,"Цеха I–II • игровые механизмы",Vector3.zero);root.SetParent(world,true);
        // Every Tint below depends on this material, so construction stops here with an exception
        // if it cannot be loaded.
        standard=Resources.Load<Material>("Opening/Tone_Standard");if(standard==null)throw new System.InvalidOperationException("Missing built-in workshop material");
        // When the cat is skipped, the cat field stays null.
        if(buildCat)
        {
            var sack=N(root,"Мешки у котла",W(36.55f,0,109.15f));Ball(sack,0,.22f,0,.87f,.45f,.62f,linen);Ball(sack,-.19f,.43f,.02f,.6f,.38f,.51f,linen);
            cat=N(sack,"Кошка",new Vector3(-.07f,.57f,0));
            var fur=new Color(.32f,.31f,.29f);
            Ball(cat,0,.22f,.03f,.24f,.42f,.30f,fur);Ball(cat,0,.46f,-.055f,.25f,.22f,.22f,fur);
            for(int s=-1;s<=1;s+=2)
            {
                // A three-sided loft tapering from radius .070 to .003 with depth .66 forms a
                // flattened pyramid for each ear, mirrored by s.
                Loft(cat,"Ухо",new Vector3(s*.079f,.50f,-.045f),new[]{0f,.15f},new[]{.070f,.003f},fur,.66f,3);
                Ball(cat,s*.057f,.474f,-.155f,.032f,.023f,.016f,glow);
                Ball(cat,s*.077f,.05f,-.071f,.075f,.09f,.14f,fur);
            }
            Ball(cat,.142f,.1f,.045f,.095f,.15f,.36f,fur).localRotation=Quaternion.Euler(-28,0,10);
        }
        shield=N(root,"Щит дозатора",W(58.00f,1.6f,109.08f));
        for(int i=0;i<3;i++)
        {
            // Three looped circles of radius 2.7: one flat, two tilted 65° about x and turned 60°
            // and 120° about y, together forming a cage around the shield point.
            var contour=N(shield,"Контур щита",Vector3.zero);contour.localRotation=Quaternion.Euler(i==0?0:65,i*60,0);
            // Local-space points make the rings follow the shield transform. Tint accepts the line
            // because LineRenderer is a Renderer.
            var line=contour.gameObject.AddComponent<LineRenderer>();line.sharedMaterial=standard;line.useWorldSpace=false;line.loop=true;
            line.startWidth=line.endWidth=.019f;line.positionCount=48;Tint(line,new Color(.36f,.70f,.65f));
            // 48 points 7.5° apart cover the full circle, and loop closes it.
            for(int p=0;p<48;p++){float a=p*Mathf.PI/24f;line.SetPosition(p,new Vector3(Mathf.Cos(a)*2.7f,0,Mathf.Sin(a)*2.7f));}
        }
        fire=new Transform[2];steam=new Transform[2];boil=new FacultyBoilFX07(root,world,standard,fire,steam);
        // Четыре ингредиента рецепта у стены.
        sourceHome[0]=W(36.50f,.35f,102.43f);
        // Sources 2 and 3 sit 1.41 above the floor, on the stands built below.
        sourceHome[1]=W(39.05f,.45f,102.5f);
        sourceHome[2]=W(45.380f,1.41f,102.53f);
        sourceHome[3]=W(47.470f,1.41f,102.51f);
        // Source i gets ingredient kind i, in the same order as the recipe board text.
        for(int i=0;i<4;i++)
        {
            source[i]=N(root,"Ингредиент: "+i,sourceHome[i]);
            var o=source[i];
            // The stand's raw y of 16.249 is floor level plus .52, so at 1.04 tall it reaches 1.04
            // above the floor.
            if(i>=2)
            {
                // Дощатая подставка под ингредиент.
                Box(root,sourceHome[i].x,16.249f,102.53f,.72f,1.04f,.56f,wood);
            }
            DrawIngredient(o,i);
        }
        // The 180° turn about y makes the board's -z side, which holds the iron panel and the
        // text, face world +z.
        var board=N(root,"Доска рецепта",W(44.15f,2.13f,102.21f));board.localRotation=Quaternion.Euler(0,180,0);
        // Two legs extend 2.12 down from the board centre.
        for(int s=-1;s<=1;s+=2)Box(board,s*.68f,-1.06f,.04f,.09f,2.12f,.09f,wood);
        Box(board,0,0,0,1.62f,.93f,.10f,wood);Box(board,0,0,-.063f,1.51f,.82f,.04f,iron);
        // The text at -.092 sits in front of the iron panel, whose front face is at -.083.
        var text=N(board,"Рецепт",new Vector3(0,0,-.092f)).gameObject.AddComponent<TextMesh>();
        // TextMesh shows its glyphs only with the font's own material on the renderer.
        text.font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");text.GetComponent<MeshRenderer>().sharedMaterial=text.font.material;
        text.fontSize=48;text.characterSize=.048f;text.anchor=TextAnchor.MiddleCenter;text.alignment=TextAlignment.Center;
        text.color=new Color(.90f,.84f,.67f);
        text.text="РЕЦЕПТ\n1. табачный лист     2. патока\n3. глицерин     4. аромат";
        // Iron bench top, with its two legs at x 44.10 and 46.92, centred .21 above the floor.
        Box(root,45.51f,16.219f,111.18f,3.36f,.14f,.52f,iron);
        for(int s=0;s<2;s++)Box(root,44.10f+2.82f*s,15.939f,111.18f,.10f,.43f,.47f,iron);
        lever[0]=MakeLever("Рычаг варки",W(45.65f,0f,109.25f),0);
        lever[1]=MakeLever("Рычаг фасовки",W(61.74f,0f,107.67f),1);
        // Crates take the raw floor level 15.729 rather than going through W.
        Crate(root,52.14f,15.729f,102.50f);Crate(root,52.91f,15.729f,102.54f);
        var shelf=N(root,"Полка шестерни",W(63.11f,0,102.72f));
        for(int s=-1;s<=1;s+=2)Box(shelf,s*.6f,1.2f,0,.09f,2.4f,.35f,wood);Box(shelf,0,2.1f,0,1.32f,.09f,.58f,wood);
        gear[0]=N(root,"Шестерня у ящиков",W(52.45f,.32f,103.20f));gear[1]=N(root,"Шестерня на полке",W(63.11f,2.45f,102.72f));
        gear[2]=N(root,"Выпавшая шестерня",W(56.40f,.36f,105.70f));
        // Three loose gears at scale 1.13 and three dispenser slots stacked .39 apart at scale
        // .76. Each gets its own cog meshes.
        for(int i=0;i<3;i++)
        {
            Cog(gear[i],1.13f);
            slots[i]=N(root,"Шестерня в дозаторе",W(60.29f,1.47f+.39f*i,108.43f));Cog(slots[i],.76f);
        }
        var shades=new FacultyShade06.Set(root);
        for(int i=0;i<4;i++)
        {
            // Shade 3 is the one carrying a gear, and each shade joins the shared set with its
            // index.
            foe[i]=N(root,i!=3?"Безвкусник "+(i+1):"Безвкусник • шестерня",Vector3.zero);shades.Add(foe[i],root,i,true);
            var col=foe[i].gameObject.AddComponent<SphereCollider>();
            col.center=new Vector3(0,.04f,0);col.radius=.53f;col.isTrigger=true;
            // The trigger is registered with the magic view but starts disabled, and the shade
            // starts hidden.
            col.enabled=false;magic.AddSparkReceiver(col);targets[i]=col;
            foe[i].gameObject.SetActive(false);
        }
        // The stolen gear is a child of shade 3, so it moves and hides with that shade.
        carried=N(foe[3],"Украденная шестерня",new Vector3(.26f,.05f,.32f));Cog(carried,.74f);
        filling=new FacultyFillingLine07(world,root,standard);
    }
    public void Dispose(OpeningMagicView magic)
    {
        // The spark receivers are removed only if the magic view still exists, using Unity's null
        // check for destroyed objects.
        filling.Dispose();
        if(magic){foreach(var t in targets)magic.RemoveSparkReceiver(t);}
        // Destroying root removes every child object, but meshes made with new Mesh are separate
        // objects, so they are destroyed from the list. boil is disposed last.
        if(root)Object.Destroy(root.gameObject);foreach(var m in meshes)if(m)Object.Destroy(m);boil.Dispose();
    }
}
