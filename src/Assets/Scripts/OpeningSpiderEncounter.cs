/*
 * Runs a forest ambush in which up to six spider actors stalk the hero, lunge and bite, can be
 * struck by sparks, and drive a small health HUD; plain serializable story and save classes
 * follow. Create attaches the component once to the play object, finds the actors and subscribes
 * OnSpark to the spark event. Each Update resets everything when the story state object changes,
 * advances defeat animations, then gates all behaviour on Allowed before stepping each actor
 * through attack, landing, recoil or stalking. Only one actor may hold the attacker slot at a
 * time, and the rhythm, protection, hitFlash and resetAfterHit timers are shared by every actor.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

[DisallowMultipleComponent, DefaultExecutionOrder(65)]
public sealed class OpeningSpiderEncounter : MonoBehaviour{
internal const float FlightTime=.59f;
/// <summary>
/// Leash and Acquisition are squared before comparison, because D2 returns squared horizontal
/// distances.
/// </summary>
const float TellTime=.84f,LockTime=.63f,Leash=14.5f,Acquisition=8.8f,ChaseSpeed=5.2f,LungeRange=9.6f;
const int FullHealth=3;
/// <summary>
/// Tried in order when the direct step is blocked; odd Ids mirror the signs so neighbouring actors
/// detour to opposite sides.
/// </summary>
static readonly float[] DetourAngles={32,-32,59,-59,80,-80};
OpeningPlay play;GameObject world;OpeningSave session;Transform safeMark,nextMark;OpeningSpiderActor attacker;
/// <summary>
/// Only the first count slots are filled; remainingForScore drops by one per kill and is restored
/// on a session reset.
/// </summary>
readonly OpeningSpiderActor[] swarm=new OpeningSpiderActor[6];int count;int remainingForScore;bool scoreStarted;float rhythm,protection,hitFlash,hudTime,messageTime,flinchSide;
Vector3 lastFeet;bool sampledFeet,armed,resetAfterHit;string status;AudioClip rattle,landing;Material corpsePaint;GUIStyle label;
readonly RaycastHit[] groundHits=new RaycastHit[24];readonly Dictionary<Collider,bool> walkable=new Dictionary<Collider,bool>(24);
public int Health{get;private set;}=FullHealth;
public Transform Attacker=>attacker==null?null:attacker.Root;
public bool IsPouncing=>attacker!=null&&attacker.State==OpeningSpiderActor.Move.Pounce;
/// <summary>
/// Normalized pounce progress, for example Age .295 gives .295/.59 = .5; it is 0 whenever no pounce
/// is under way.
/// </summary>
public float Attack01=>IsPouncing?Mathf.Clamp01(attacker.Age/FlightTime):0;
bool inRange;
internal bool ThreatActive=>Allowed()&&!play.Hero.Broom&&!resetAfterHit&&(attacker!=null||inRange);
/// <summary>
/// Besides a started fight with survivors, this requires the hero outdoors at z of 40 or more and
/// outside any district area.
/// </summary>
internal bool ScoreCombat=>scoreStarted&&remainingForScore>0&&isActiveAndEnabled&&play&&!play.IsInside&&play.Hero!=null&&play.Hero.Pos.z>=40&&OpeningDistrictGuide.Area(play.Hero.Pos)==null;
/// <summary>
/// Returns null when a precondition fails or no actor qualifies, and returns the existing component
/// on repeated calls instead of adding a second one.
/// </summary>
public static OpeningSpiderEncounter Create(OpeningPlay g,GameObject env){
if(!g||!g.Ready||g.Magic==null||!env||g.gameObject.scene!=env.scene)return null;
var a=g.GetComponent<OpeningSpiderEncounter>();if(a)return a;
var fig=env.transform.Find("ForestFigures");if(!fig)return null;
a=g.gameObject.AddComponent<OpeningSpiderEncounter>();a.play=g;a.world=env;a.session=g.Story.State;
for(int i=0;i<6;i++){
var sp=fig.Find("Тенётник "+(i+1));
// A child qualifies only with exactly nine children and a MeshFilter on the first, and slots fill
// contiguously so indices below count are always valid.
if(sp&&sp.childCount==9&&sp.GetChild(0).GetComponent<MeshFilter>())a.swarm[a.count++]=new OpeningSpiderActor(i,sp,g.Magic);
}
if(a.count==0){Destroy(a);return null;}
a.remainingForScore=a.count;
var paint=Resources.Load<Shader>("Opening/ForestCorpse07");
// Without a supported shader corpsePaint stays null, and AdvanceDefeat receives null.
if(paint&&paint.isSupported){
a.corpsePaint=new Material(paint){name="Forest corpse • shared palette cutoff"};
var source=a.swarm[0].SourceMaterial;
a.corpsePaint.SetFloat("_Fill",source.GetFloat("_Fill"));
a.corpsePaint.SetFloat("_Direct",source.GetFloat("_Direct"));
}else Debug.LogError("FOREST_CORPSE07: missing or unsupported dissolve shader");
foreach(var m in g.Forest){if(m.name=="MARK_Forest_21")a.safeMark=m;else if(m.name=="MARK_Forest_22")a.nextMark=m;}
a.rattle=MakeCue(true);a.landing=MakeCue(false);
// Unsubscribed in OnDestroy together with the removal of each actor's spark receivers.
g.Magic.SparkContact+=a.OnSpark;
return a;
}
/// <summary>
/// Every condition must hold, including exactly one loaded scene that is the environment's scene
/// and a fully lifted curtain.
/// </summary>
bool Allowed()=>isActiveAndEnabled&&play&&play.isActiveAndEnabled&&play.Ready&&play.Story!=null&&play.Hero!=null&&world&&world.activeInHierarchy&&UnityEngine.SceneManagement.SceneManager.sceneCount==1&&UnityEngine.SceneManagement.SceneManager.GetActiveScene()==world.scene&&!play.IsInside&&!play.Paused&&!play.Journal&&!play.Map&&!play.Story.Talking&&play.Intro<=0&&play.Curtain<=.001f&&OpeningDistrictGuide.Area(play.Hero.Pos)==null;
/// <summary>
/// Skips when the state is unchanged, so calling it every frame does not re-toggle the actors.
/// </summary>
void Arm(bool on){if(armed==on)return;armed=on;for(int i=0;i<count;i++)swarm[i].Hittable(on);}
void OnDisable(){Arm(false);sampledFeet=false;inRange=false;}
void OnDestroy(){
if(play&&play.Magic){play.Magic.SparkContact-=OnSpark;for(int i=0;i<count;i++){play.Magic.RemoveSparkReceiver(swarm[i].Thorax);play.Magic.RemoveSparkReceiver(swarm[i].Abdomen);}}
if(rattle)Destroy(rattle);if(landing)Destroy(landing);if(corpsePaint)Destroy(corpsePaint);
}
static Vector3 Flat(Vector3 v)=>new Vector3(v.x,0,v.z);
static float D2(Vector3 a,Vector3 b)=>Flat(a-b).sqrMagnitude;
/// <summary>
/// The ray starts 2.65 above near and runs 5.3 down, covering 2.65 either way; steep hits with
/// normal y below .47 and non-walkable colliders are skipped, the hit closest in height wins and
/// near-ties within .002 prefer the higher surface. Returns false with p left at near when nothing
/// qualifies.
/// </summary>
bool Floor(Vector3 near,out Vector3 p){
p=near;float best=float.PositiveInfinity;
int n=Physics.RaycastNonAlloc(near+Vector3.up*2.65f,Vector3.down,groundHits,5.3f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
for(int i=0;i<n;i++){var h=groundHits[i];if(h.normal.y<.47f)continue;bool isWalkable;
 // The walkable verdict is cached per collider, so each collider's name is checked only once.
 if(!walkable.TryGetValue(h.collider,out isWalkable))walkable.Add(h.collider,isWalkable=h.collider.name.StartsWith("WLK_",StringComparison.Ordinal));
 float d=Mathf.Abs(h.point.y-near.y);
 if(isWalkable&&(d<best-.002f||d<=best+.002f&&h.point.y>p.y)){best=d;p=h.point;}}
return!float.IsInfinity(best);
}
/// <summary>
/// Segments shorter than .02 count as clear, which also avoids dividing by a near-zero length.
/// </summary>
static bool Clear(Vector3 a,Vector3 b,float radius){
var d=b-a;float l=d.magnitude;RaycastHit h;
return l<.02f||!Physics.SphereCast(a,radius,d/l,out h,l,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
}
void Update(){
if(!play||play.Story==null)return;
// A new state object means a new session, so health, timers, score tracking and every actor are
// reset before anything else runs.
if(session!=play.Story.State){
 session=play.Story.State;Arm(false);attacker=null;Health=FullHealth;rhythm=protection=hitFlash=hudTime=messageTime=0;resetAfterHit=false;inRange=false;sampledFeet=false;
 scoreStarted=false;remainingForScore=count;
 for(int j=0;j<count;j++)swarm[j].Reset(true);
}
// Runs before the Allowed gate so defeat animations keep advancing while play is blocked.
for(int j=0;j<count;j++)swarm[j].AdvanceDefeat(Time.time,corpsePaint);
bool active=Allowed();Arm(active);
if(!active){sampledFeet=false;inRange=false;return;}
// Capping dt at .045 keeps a long frame from moving or aging actors in one large jump.
float dt=Mathf.Min(Time.deltaTime,.045f);if(dt<=0)return;
rhythm=Mathf.Max(0,rhythm-dt);protection=Mathf.Max(0,protection-dt);hitFlash=Mathf.Max(0,hitFlash-dt);hudTime=Mathf.Max(0,hudTime-dt);messageTime=Mathf.Max(0,messageTime-dt);
var hero=play.Hero;var feet=hero.Pos;
// Velocity is taken only when the previous sample was grounded and off the broom; otherwise it is
// zero, so lunges aim at the current position.
var velocity=sampledFeet&&!hero.Broom&&!hero.Airborne?Flat(feet-lastFeet)/dt:Vector3.zero;
lastFeet=feet;sampledFeet=!hero.Broom&&!hero.Airborne;
// After a fatal bite the flinch plays until hitFlash falls below .2, then the hero is respawned;
// actors are not updated meanwhile.
if(resetAfterHit){
 if(hitFlash<.2f)RecoverPlayer();else React();
 return;
}
inRange=false;
OpeningSpiderActor target=null;float targetDistance=float.PositiveInfinity;
for(int i=0;i<count;i++){
 var a=swarm[i];float homeDistance=D2(feet,a.Home);float groundDistance=D2(feet,a.Ground);
 if(!a.Alive)continue;
 // 900 is 30 units squared; a farther actor drops the attacker slot and snaps home unless it is
 // already watching at home.
 if(homeDistance>900f){if(attacker==a)attacker=null;if(a.State!=OpeningSpiderActor.Move.Watch||D2(a.Home,a.Ground)>.001f)a.Reset(false);continue;}
 a.Age+=dt;a.Cooldown=Mathf.Max(0,a.Cooldown-dt);
 bool engaged=!hero.Broom&&homeDistance<Leash*Leash&&groundDistance<Acquisition*Acquisition&&Mathf.Abs(feet.y-a.Ground.y)<2.6f;
 if(engaged){inRange=true;scoreStarted=true;}
 if(a.State==OpeningSpiderActor.Move.Wind||a.State==OpeningSpiderActor.Move.Pounce){
  // Leaving the leash or mounting the broom aborts a wind-up or pounce into a recoil.
  if(homeDistance>Leash*Leash||hero.Broom){Release(a,1);a.Enter(OpeningSpiderActor.Move.Recoil);}
  else Attack(a,dt,feet,velocity);
 }
 else if(a.State==OpeningSpiderActor.Move.Land||a.State==OpeningSpiderActor.Move.Recoil){
  // Recoil settles in .42 s, a landing in FlightTime, with lift eased from its initial value to
  // zero.
  float length=a.State==OpeningSpiderActor.Move.Recoil?.42f:FlightTime;
  a.Lift=a.InitialLift*(1-Mathf.SmoothStep(0,1,a.Age/length));a.Effort=Mathf.MoveTowards(a.Effort,0,dt*8);
  if(a.Age>=length){a.Lift=0;a.Enter(OpeningSpiderActor.Move.Watch);}
 }
 else{
  Stalk(a,engaged,feet,dt);groundDistance=D2(feet,a.Ground);
  // For Size 1 the limit is 4.1, compared squared as 16.81 against groundDistance.
  float lungeLimit=3.65f+.45f*a.Size;
  // Picks the nearest eligible actor with a clear line of sight; starting the lunge waits until
  // after the loop so only one attacker is chosen per frame.
  if(engaged&&attacker==null&&rhythm<=0&&a.Cooldown<=0&&groundDistance<=lungeLimit*lungeLimit&&groundDistance<targetDistance&&Clear(a.Ground+Vector3.up*.85f,feet+Vector3.up*.82f,.15f)){
   target=a;targetDistance=groundDistance;
  }
 }
 // Phase wraps at 200π to keep the float from growing without bound.
 a.Phase=Mathf.Repeat(a.Phase+dt*Mathf.Lerp(2.5f,10.8f,a.Effort),Mathf.PI*200f);
 a.Pose();
 // Hurt inside Attack can set resetAfterHit, and the remaining actors are then skipped.
 if(resetAfterHit)break;
}
if(target!=null&&attacker==null&&!resetAfterHit)Prepare(target,feet);
if(hitFlash>0)React();
}
void Stalk(OpeningSpiderActor a,bool engaged,Vector3 feet,float dt){
var toward=engaged?Flat(feet-a.Ground):Flat(a.Home-a.Ground);float distance=toward.magnitude;
// An engaged actor circles at 3 + .18·Id while another attacks (Id 5 gives 3.9), otherwise at 2.3;
// returning home stops within .09.
float stop=engaged?attacker!=null?3f+.18f*a.Id:2.3f:.09f;
if(distance>stop){
 Vector3 direction=toward/distance;
 if(engaged)
  for(int i=0;i<count;i++){var o=swarm[i];if(o==a||!o.Alive)continue;var away=Flat(a.Ground-o.Ground);float d=away.magnitude;if(d>.02f&&d<2.2f)direction+=away/d*(1-d/2.2f)*1.25f;}
 direction.Normalize();
 float step=Mathf.Min(distance-stop,(engaged?ChaseSpeed:.94f)*dt);
 if(TryStep(a,direction,step,engaged,dt))return;
 if(engaged)for(int i=0;i<DetourAngles.Length;i++)if(TryStep(a,Quaternion.Euler(0,DetourAngles[i]*((a.Id%2==0)?1:-1),0)*direction,step,true,dt))return;
}
// Reached only when no step was taken, either at the stop distance or fully blocked.
a.State=OpeningSpiderActor.Move.Watch;a.Effort=Mathf.MoveTowards(a.Effort,0,dt*6);
if(engaged)a.Turn(toward,dt*195);else a.Root.rotation=Quaternion.RotateTowards(a.Root.rotation,a.RestFacing,dt*65);
}
bool TryStep(OpeningSpiderActor a,Vector3 direction,float step,bool engaged,float dt){
var next=a.Ground+direction*step;Vector3 support;
if(engaged&&D2(next,a.Home)>=Leash*Leash||!Floor(next,out support)||Mathf.Abs(support.y-a.Ground.y)>=.5f||
 !Clear(a.Ground+Vector3.up*.74f,support+Vector3.up*.74f+direction*.25f,.17f))return false;
a.Ground=support;a.Turn(direction,dt*240);a.State=OpeningSpiderActor.Move.Scuttle;a.Effort=Mathf.MoveTowards(a.Effort,1,dt*7);
return true;
}
/// <summary>
/// Lands short of the target by .65·Size, for example a distance of 5 with Size 1 gives 4.35; out
/// of range or a failed floor, leash, height or clearance check leaves the previous plan untouched.
/// </summary>
bool PlanLunge(OpeningSpiderActor a,Vector3 feet){
var offset=Flat(feet-a.Ground);float distance=offset.magnitude;
if(distance>LungeRange)return false;
Vector3 heading=distance>.04f?offset/distance:a.Root.forward;
var requested=a.Ground+heading*Mathf.Max(0,distance-.65f*a.Size);Vector3 landing;
if(!Floor(requested,out landing)||D2(landing,a.Home)>Leash*Leash||Mathf.Abs(landing.y-a.Ground.y)>1.15f||
 !Clear(a.Ground+Vector3.up*.88f,landing+Vector3.up*.88f,.23f))return false;
a.Heading=heading;a.Start=a.Ground;a.End=landing;return true;
}
void Prepare(OpeningSpiderActor a,Vector3 feet){
// A failed plan puts this actor on a .46 s cooldown so it is not retried every frame.
if(!PlanLunge(a,feet)){a.Cooldown=.46f;return;}
attacker=a;a.BiteSpent=false;a.Enter(OpeningSpiderActor.Move.Wind);
a.Voice.pitch=.96f+.034f*a.Id;a.Voice.PlayOneShot(rattle,.62f);
Message("Щёлкнули жвала   ·   Ctrl — перекат",1.04f);
}
void Attack(OpeningSpiderActor a,float dt,Vector3 feet,Vector3 velocity){
a.Effort=Mathf.MoveTowards(a.Effort,0,dt*12);
if(a.State==OpeningSpiderActor.Move.Wind){
 // .59·.84, about .496 s.
 const float heroReaction=FlightTime*TellTime;
 // Re-aims while the age before this frame is under LockTime; at Age .3 the lead time is
 // .84−.3+.496 ≈ 1.04 s of clamped velocity.
 if(a.Age-dt<LockTime){
  float ballistic=(TellTime-Mathf.Min(LockTime,a.Age))+heroReaction;
  var projected=Vector3.ClampMagnitude(velocity,OpeningHarryMotion.WalkSpeed)*ballistic;
  // Falls back to half the lead, then to the current position, keeping the last plan if all three
  // fail.
  if(!PlanLunge(a,feet+projected)&&!PlanLunge(a,feet+projected*.5f))PlanLunge(a,feet);
 }
 a.Turn(a.Heading,dt*410);
 if(a.Age>=TellTime){a.Root.rotation=Quaternion.LookRotation(a.Heading);a.Enter(OpeningSpiderActor.Move.Pounce);}
 return;
}
// z eases horizontal travel while lift follows a sine arc peaking at mid-flight.
float f=Mathf.Clamp01(a.Age/FlightTime);float z=Mathf.SmoothStep(0,1,f);
a.Ground=Vector3.Lerp(a.Start,a.End,z);a.Lift=Mathf.Sin(Mathf.PI*f)*(.91f+.2f*a.Size);
// The bite is tested at most once per pounce, from 53% of the flight onward.
if(!a.BiteSpent&&f>=.53f){
 var gape=a.Ground+Vector3.up*(a.Lift+.46f*a.Size)+a.Heading*(.78f*a.Size);
 float radius=.34f+play.Hero.Control.radius+.1f*a.Size;
 // The jaw point must lie within the horizontal radius, between .12 and 1.65 above the feet, with
 // a clear segment to the body.
 if(D2(gape,feet)<=radius*radius&&gape.y>=feet.y+.12f&&gape.y<=feet.y+1.65f&&
  Clear(gape,new Vector3(feet.x,Mathf.Clamp(gape.y,feet.y+.32f,feet.y+1.38f),feet.z),.035f)){
  a.BiteSpent=true;float roll=play.Hero.RollPhase;
  // A roll phase between .06 and .88 dodges; otherwise damage applies only when protection has run
  // out.
  if(roll>.06f&&roll<.88f)Message("Мимо",.65f);else if(protection<=0)Hurt(a);
 }
}
if(f>=1){a.Lift=0;a.Enter(OpeningSpiderActor.Move.Land);a.Voice.PlayOneShot(landing,.5f);Release(a,1.05f);}
}
/// <summary>
/// Only the current attacker frees the slot and raises the shared rhythm, while every call sets the
/// actor's cooldown to 1.7 + .15·Id.
/// </summary>
void Release(OpeningSpiderActor a,float spacing){if(attacker==a){attacker=null;rhythm=Mathf.Max(rhythm,spacing);}a.Cooldown=1.7f+.15f*a.Id;}
void OnSpark(SphereCollider target){
if(!armed||!Allowed()||resetAfterHit)return;
for(int i=0;i<count;i++){var a=swarm[i];if(a.Thorax!=target&&a.Abdomen!=target||!a.Alive)continue;
 // Damage is SparkMultiplier, which is 1.25 once all four target bits are set.
 a.Hp-=play.Story.State.SparkMultiplier;Release(a,.78f);scoreStarted=true;
 if(a.Hp<=0){remainingForScore--;a.Hittable(false);a.Enter(OpeningSpiderActor.Move.Fall);Message("Тенётник повержен",1.55f);}
 else{a.Enter(OpeningSpiderActor.Move.Recoil);Message("Искра попала",.82f);}
 a.Voice.pitch=a.Hp<=0?.71f:1.14f;a.Voice.PlayOneShot(landing,.43f);
 return;}
}
void Hurt(OpeningSpiderActor a){
Health=Mathf.Max(0,Health-1);protection=1.38f;hitFlash=.49f;hudTime=4;
// flinchSide is −1 when the actor is on the hero's right, leaning the body away from the bite.
flinchSide=Vector3.Dot(a.Ground-play.Hero.Pos,play.Hero.Root.right)>0?-1:1;
play.Lens.Kinetic=Mathf.Max(play.Lens.Kinetic,.23f);resetAfterHit=Health==0;
Message(resetAfterHit?"Гарри теряет силы…":"Укус тенётника",1f);
}
void React(){
if(play.Hero.Broom||play.Hero.RollPhase>0)return;
// u rises from 0 to 1 as hitFlash decays from .49, and sin(πu)(1−u) is zero at both ends, so the
// flinch starts and ends at rest.
float u=1-Mathf.Clamp01(hitFlash/.49f);float fade=Mathf.Sin(u*Mathf.PI)*(1-u);
play.Hero.Body.localRotation=Quaternion.Euler(-13*fade,0,-12*flinchSide*fade);
play.Hero.Body.localPosition=new Vector3(flinchSide*.075f*fade,-.085f*fade,-.075f*fade);
}
void RecoverPlayer(){
// Falls back to the first main mark and first forest mark when the named marks are absent.
var returnPoint=safeMark?safeMark.position:play.Main[0].position;
var forward=nextMark?Flat(nextMark.position-returnPoint):Flat(play.Forest[0].position-returnPoint);
if(forward.sqrMagnitude<.001f)forward=Vector3.forward;
play.Hero.Spawn(play.FloorAt(returnPoint),forward);play.Lens.Orient(forward,5);
play.Lens.Frame(play.Hero,null,false,.1f,false);
// Two seconds of rhythm and three of protection give the respawned hero a grace period before the
// next lunge.
attacker=null;Health=FullHealth;rhythm=2;protection=3;hitFlash=0;resetAfterHit=false;inRange=false;sampledFeet=false;
for(int i=0;i<count;i++)swarm[i].Reset(false);
Message("Снова на тропе   ·   Ты пришёл в себя",3.3f);
}
/// <summary>
/// hudTime only grows here, so a short message never cuts an earlier, longer display.
/// </summary>
void Message(string text,float duration){status=text;messageTime=duration;hudTime=Mathf.Max(hudTime,duration);}
void OnGUI(){
// Draws only on Repaint, and only while an actor is in range or the HUD timer runs.
if(Event.current.type!=EventType.Repaint||(!inRange&&hudTime<=0)||!Allowed()||
 (play.HUD&&play.HUD.Hide))return;
if(label==null)label=new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleLeft,fontStyle=FontStyle.Bold,
 padding=new RectOffset(0,0,0,0)};
var oldColor=GUI.color;int depth=GUI.depth;GUI.depth=-2;
// Scales against a 1110×680 reference, never below .42.
float s=Mathf.Max(.42f,Mathf.Min(Screen.width/1110f,Screen.height/680f));
float x=24*s,y=Screen.height-102*s,width=(messageTime>0?342:202)*s;
var white=Texture2D.whiteTexture;
GUI.color=new Color(.06f,.1f,.11f,.91f);GUI.DrawTexture(new Rect(x,y,width,32*s),white);
label.fontSize=Mathf.Max(8,Mathf.RoundToInt(12*s));label.normal.textColor=new Color(.93f,.83f,.69f);
GUI.color=Color.white;GUI.Label(new Rect(x+10*s,y+s,75*s,30*s),"ЗДОРОВЬЕ",label);
for(int i=0;i<FullHealth;i++){
 GUI.color=i<Health?new Color(.87f,.44f,.35f):new Color(.35f,.29f,.28f);
 GUI.DrawTexture(new Rect(x+(89+i*12)*s,y+12*s,9*s,8*s),white);
}
if(messageTime>0){GUI.color=Color.white;GUI.Label(new Rect(x+136*s,y,202*s,32*s),status,label);}
if(hitFlash>0){
 GUI.color=new Color(.7f,.17f,.12f,Mathf.Min(.69f,hitFlash*1.55f));float b=5*s;
 GUI.DrawTexture(new Rect(0,0,b,Screen.height),white);GUI.DrawTexture(new Rect(Screen.width-b,0,b,Screen.height),white);
 GUI.DrawTexture(new Rect(0,0,Screen.width,b),white);GUI.DrawTexture(new Rect(0,Screen.height-b,Screen.width,b),white);
}
GUI.color=oldColor;GUI.depth=depth;
}
static AudioClip MakeCue(bool warning){
// A fixed-seed linear congruential generator makes both clips identical on every run; seed>>9
// keeps 23 bits, mapped to [−1, 1), and low is a one-pole low-pass of that noise.
int length=warning?6200:4300;var samples=new float[length];uint seed=131;float low=0;
for(int i=0;i<length;i++){float t=i/22050f;seed=seed*1664525+1013904223;float noise=(seed>>9)*(2f/8388608)-1;low+=.14f*(noise-low);
 // click restarts at .1 s and .17 s, giving three decaying clicks in about .28 s of audio.
 if(warning){float click=t<.1f?t:t<.17f?t-.1f:t-.17f;
  samples[i]=Mathf.Min(1,click*570)*Mathf.Exp(-click*67)*(.44f*(noise-low)+.22f*Mathf.Sin(t*11310));
 }else samples[i]=Mathf.Min(1,t*220)*Mathf.Exp(-t*28)*(.76f*low+.27f*Mathf.Sin(t*(660-760*t)));}
var clip=AudioClip.Create(warning?"Сухие щелчки жвал":"Листва под лапами",length,1,22050,false);clip.SetData(samples,0);return clip;
}
}

[Serializable]public sealed class OpeningNode{
public int id,next;public string who,text;
public int[] to;public string[] opts;
}

[Serializable]public sealed class OpeningBook{
public OpeningNode[] nodes;public string ronAtDoor;
/// <summary>
/// A missing id throws InvalidDataException instead of returning null.
/// </summary>
public OpeningNode At(int id){return Array.Find(nodes,n=>n.id==id)??throw new System.IO.InvalidDataException("Missing story line "+id);}
}

[Serializable]public class OpeningSave{
public int schema=1,targetMask,founderMask,campaignSeconds;public bool gate,hall,inside,lumos,broom,campaignNew;
public int gateReply=-1,hallReply=-1;public string campaignRun,campaignOwner;
public bool ChoseKalyan=>hallReply==2;
/// <summary>
/// Counts set bits among the low four, for example a mask of 0b1011 gives 3.
/// </summary>
public int TargetCount{get{int n=0;for(int i=0;i<4;i++)if((targetMask&(1<<i))!=0)n++;return n;}}
public float SparkMultiplier=>TargetCount==4?1.25f:1;}

[Serializable]public sealed class FacultySave05:OpeningSave{
public FacultyProgress05 faculty=new FacultyProgress05();
}

[Serializable]public sealed class FacultyBark05{
public int id;
public string who,text,suffix,already;
}

[Serializable]public sealed class FacultyBook05{
public OpeningNode[] nodes;public FacultyBark05[] barks;
}

[Serializable]public sealed class ManufactoryArrivalBook{
public OpeningNode[] nodes;public string[] cameos;
}
