/*
 * Animates fire and steam for two boilers. The constructor fills the caller's fire and steam
 * arrays with hidden nodes built from sphere pieces. SetState turns a burner bitmask and the brew
 * flag into a target steam strength per boiler. Tick eases each output toward its target and moves
 * the pieces. Flames follow the mask directly, while steam size and visibility follow the eased
 * output. Materials made here are recorded so Dispose can destroy them.
 */
using System.Collections.Generic;
using UnityEngine;

// Топки и пар двух котлов варки. Огонь горит в зажжённой топке; пар набирает силу,
// пока котёл только греется (0.56), и идёт полным ходом, когда линия варки запущена.
internal sealed class FacultyBoilFX07
{
    const int Tongues=3,Puffs=6;const float Heating=.56f,Rise=.8f;
    /// <summary>
    /// Index 0 and 1 match bit 0 and bit 1 of the burner mask; output is the current steam strength
    /// and target is the value it eases toward.
    /// </summary>
    readonly Transform[] fire,steam;readonly float[] output=new float[2],target=new float[2];
    readonly List<Object> owned=new List<Object>();float clock;
    public FacultyBoilFX07(Transform root,Transform world,Material standard,Transform[] fire,Transform[] steam)
    {
        this.fire=fire;this.steam=steam;
        var flame=Paint(standard,"Пламя топки",new Color(1f,.55f,.16f),new Color(1f,.42f,.08f));
        var vapour=Paint(standard,"Пар котла",new Color(.86f,.87f,.84f,.45f),default(Color));
        for(int i=0;i<2;i++)
        {
            // Те же точки, что FacultyProps05.burner: устье топки под котлом.
            Vector3 mouth=i==0?FacultyProps05.W(37.1f,.75f,110.4f):FacultyProps05.W(43f,.75f,110.95f);
            fire[i]=OpeningHallView.Node(root,"Топка "+(i+1),mouth);
            for(int t=0;t<Tongues;t++)Piece(fire[i],new Vector3((t-1)*.09f,.06f,0),new Vector3(.08f,.2f,.08f),flame);
            steam[i]=OpeningHallView.Node(root,"Пар котла "+(i+1),mouth+Vector3.up*1.5f);
            for(int p=0;p<Puffs;p++)Piece(steam[i],Vector3.zero,Vector3.zero,vapour);
            // Both nodes start hidden; SetState and Tick switch them on.
            fire[i].gameObject.SetActive(false);steam[i].gameObject.SetActive(false);
        }
    }
    public void SetState(int burnerMask,bool brewRunning,bool restoreHeat)
    {
        for(int i=0;i<2;i++)
        {
            bool lit=(burnerMask&(1<<i))!=0;
            // A lit burner aims for 0.56 while only heating and for 1 while the brew runs; an
            // unlit one aims for 0. Example: mask 2 with the brew running gives targets 0 and 1.
            target[i]=lit?(brewRunning?1f:Heating):0f;
            // Jumping straight to the target skips the easing, so restored steam shows at full
            // strength in the same frame.
            if(restoreHeat)output[i]=target[i];
            Show(fire[i],lit);
        }
        // Tick(0) applies the new visibility and piece sizes at once without advancing the clock.
        Tick(0);
    }
    public void Tick(float dt)
    {
        clock+=dt;
        for(int i=0;i<2;i++)
        {
            // Eases at 0.8 per second: from 0, full steam takes 1.25 s and heating strength 0.56
            // takes 0.7 s.
            output[i]=Mathf.MoveTowards(output[i],target[i],dt*Rise);
            if(fire[i].gameObject.activeSelf)
                for(int t=0;t<Tongues;t++)fire[i].GetChild(t).localScale=new Vector3(.08f,.2f+.06f*Mathf.Sin(clock*17f+t*2.1f+i*1.3f),.08f);
            // Steam hides below 0.01, just before the output reaches 0.
            Show(steam[i],output[i]>.01f);
            if(!steam[i].gameObject.activeSelf)continue;
            for(int p=0;p<Puffs;p++)
            {
                // Клуб поднимается на 1.3 м, раздувается и тает к верху.
                float u=Mathf.Repeat(clock*.45f+p/(float)Puffs+i*.37f,1f);var puff=steam[i].GetChild(p);
                puff.localPosition=new Vector3(Mathf.Sin(u*5f+p)*.08f,u*1.3f,Mathf.Cos(u*4f+p)*.06f);
                // The (1-.5u) factor offsets growth near the top: scale is .16 at u=0 and .27 at
                // u=1, times the output.
                puff.localScale=Vector3.one*((.16f+.38f*u)*(1f-.5f*u)*output[i]);
            }
        }
    }
    public bool FireVisible(int index,Camera camera)
    {
        Vector3 v=camera.WorldToViewportPoint(fire[index].position);
        // True only while the burner is active in the hierarchy and its position is in front of
        // the camera (z>0) and strictly inside the viewport.
        return fire[index].gameObject.activeInHierarchy&&v.z>0&&v.x>0&&v.x<1&&v.y>0&&v.y<1;
    }
    public float SteamOutput(int index)=>output[index];
    public void Dispose(){foreach(var o in owned)if(o)Object.Destroy(o);}
    Material Paint(Material source,string name,Color c,Color emission)
    {
        var m=new Material(source){name=name,color=c};
        if(emission!=default(Color)){m.EnableKeyword("_EMISSION");m.SetColor("_EmissionColor",emission);}
        owned.Add(m);return m;
    }
    static void Piece(Transform parent,Vector3 p,Vector3 s,Material m)
    {
        // The collider is disabled right away because Destroy only takes effect at the end of the
        // frame.
        var o=GameObject.CreatePrimitive(PrimitiveType.Sphere);var col=o.GetComponent<Collider>();col.enabled=false;Object.Destroy(col);
        var t=o.transform;t.SetParent(parent,false);t.localPosition=p;t.localScale=s;o.GetComponent<Renderer>().sharedMaterial=m;
    }
    static void Show(Transform t,bool on){if(t.gameObject.activeSelf!=on)t.gameObject.SetActive(on);}
}
