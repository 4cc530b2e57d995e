/*
 * Drives the opening game through a scripted arrival scenario chosen on the command line, stepping
 * the simulation at a fixed 1/30 s and checking story and gate state after each stage. Begin picks
 * the mode and starts Guard, which runs Run and every nested coroutine it yields on its own stack,
 * so any exception ends in Finish. Need either throws with position, hint and dialogue context or
 * appends a passing note to the shared log. Finish writes that log as PASSED.txt or FAILED.txt
 * into the output folder and quits with exit code 0 or 4.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
public sealed class OpeningArrivalProof:MonoBehaviour{
 const float Dt=1f/30f;
 OpeningPlay g;string dir,mode;int ticks;bool render;
 readonly List<string> log=new List<string>();readonly List<int> seen=new List<int>();
 /// <summary>
 /// True when the process was launched with the proof flag; Begin reads the optional mode word
 /// after the same flag.
 /// </summary>
 internal static bool Requested=>Array.IndexOf(Environment.GetCommandLineArgs(),"-opening-arrival-proof")>=0;
 ManufactoryArrivalState S=>g.Story.Arrival;
 OpeningManufactoryArrival Gate=>g.ArrivalScene;
 internal void Begin(OpeningPlay game,string output,bool legacyRoute=false){
  g=game;dir=output;
  string[]args=Environment.GetCommandLineArgs();int at=Array.IndexOf(args,"-opening-arrival-proof");
  // The legacy route argument wins; otherwise the argument after the flag is the mode unless it is
  // missing or starts with a dash, so "-opening-arrival-proof -batchmode" still runs branch0.
  mode=legacyRoute?"route":at>=0&&at+1<args.Length&&!args[at+1].StartsWith("-")?args[at+1]:"branch0";
  // With the null graphics device Shot returns at once, and the hud mode fails its first check.
  render=SystemInfo.graphicsDeviceType!=GraphicsDeviceType.Null;
  // Each node the game reports is recorded and also logged with the current tick count.
  g.NodeSeen+=n=>{seen.Add(n);Note("node="+n);};
  StartCoroutine(Guard());
 }
 /// <summary>
 /// Walks nested coroutines by hand: an inner IEnumerator is pushed and driven here instead of
 /// being handed to Unity, so a throw anywhere in the tree is caught around MoveNext and reported
 /// through Finish. Other yielded values such as null or WaitForEndOfFrame pass through to Unity.
 /// C# forbids yield inside a try with a catch, so the outcome is stored and acted on after the
 /// block.
 /// </summary>
 IEnumerator Guard(){
  var stack=new Stack<IEnumerator>();stack.Push(Run());
  while(stack.Count>0){
   IEnumerator top=stack.Peek();bool moved=false;object current=null;Exception error=null;
   try{moved=top.MoveNext();if(moved)current=top.Current;}catch(Exception e){error=e;}
   if(error!=null){Finish(error.ToString());yield break;}
   // A finished enumerator is popped so its caller resumes on the next pass.
   if(!moved)stack.Pop();
   else if(current is IEnumerator inner)stack.Push(inner);
   else yield return current;
  }
  // Reached only when Run and everything it yielded completed without throwing.
  Finish(null);
 }
 void Finish(string error){
  Note(error==null?"PASS "+mode:"FAIL "+error);
  File.WriteAllLines(Path.Combine(dir,error==null?"PASSED.txt":"FAILED.txt"),log);
  Application.Quit(error==null?0:4);
 }
 /// <summary>
 /// Each log entry is prefixed with the number of simulation steps taken so far.
 /// </summary>
 void Note(string s){log.Add(ticks+" "+s);Debug.Log("MANUFACTORY_ARRIVAL_PROOF "+s);}
 /// <summary>
 /// Failure messages carry hero position, current hint and dialogue line id (blank when no line is
 /// open), so FAILED.txt shows where the run stopped.
 /// </summary>
 void Need(bool ok,string msg){if(!ok)throw new InvalidOperationException(msg+" at "+g.Hero.Pos.ToString("F3")+" | "+g.Hint+" | "+g.Story.Line?.id);Note(msg);}
 /// <summary>
 /// Every step advances exactly Dt, independent of real frame time, and counts toward the tick
 /// prefix.
 /// </summary>
 void Step(OpeningInput i=default){g.Tick(i,Dt);ticks++;}
 void E()=>Step(new OpeningInput{talk=true});
 void Settle(int steps=12){for(int i=0;i<steps;i++)Step();}
 /// <summary>
 /// Takes 36 steps, each recomputing the look delta toward the point and clamping it to 19 yaw and
 /// 9 pitch, so large turns converge over several steps.
 /// </summary>
 void Aim(Vector3 p){for(int i=0;i<36;i++){Vector2 look=g.Lens.InputToLook(p);Step(new OpeningInput{yaw=Mathf.Clamp(look.x,-19,19),pitch=Mathf.Clamp(look.y,-9,9)});}}
 /// <summary>
 /// Steers the hero toward target on the flat plane for up to 360 steps, yielding a frame every
 /// fifth step. Within radius it settles 7 steps and stops; if the steps run out, Need throws. With
 /// stopForDialogue the walk ends quietly once a conversation opens.
 /// </summary>
 IEnumerator Walk(Vector3 target,float radius=.23f,bool run=false,bool stopForDialogue=false){
  for(int i=0;i<360;i++){
   if(stopForDialogue&&g.Story.Talking)yield break;
   Vector3 to=OpeningPlay.Flat(target-g.Hero.Pos);float dist=to.magnitude;
   if(dist<radius){Settle(7);yield break;}
   // Rotating by the negative camera yaw turns the world direction into camera-relative stick
   // input.
   Vector3 way=Quaternion.Euler(0,-g.Lens.Yaw,0)*to.normalized;
   // Input scales with distance: 0.3 m gives 0.51, from about 0.59 m it caps at 1, and it never
   // drops below 0.24. Running is only requested beyond 1.25 m.
   Step(new OpeningInput{move=new Vector2(way.x,way.z)*Mathf.Clamp(dist*1.7f,.24f,1),run=run&&dist>1.25f});
   if(i%5==0)yield return null;
  }
  Need(false,"cannot walk to "+target.ToString("F2"));
 }
 IEnumerator Shot(string name){
  if(!render)yield break;
  // Waits a frame and then for end of frame so the capture shows the fully rendered latest state.
  yield return null;yield return new WaitForEndOfFrame();
  Texture2D frame=ScreenCapture.CaptureScreenshotAsTexture();
  // A missing frame or one narrower than 800 pixels fails the run; the texture is destroyed
  // whether the check passes or throws.
  try{Need(frame&&frame.width>=800,"rendered frame "+name);File.WriteAllBytes(Path.Combine(dir,name+".jpg"),frame.EncodeToJPG(94));}
  finally{if(frame)Destroy(frame);}
 }
 /// <summary>
 /// Requires the expected line to be open, then for at most 24 rounds picks the choice when choices
 /// exist or presses talk, with two settle steps each round, and requires the conversation to have
 /// ended.
 /// </summary>
 void FinishTalk(int id,int choice=1){
  Need(g.Story.Line?.id==id,"opens canon dialogue "+id);
  for(int i=0;i<24&&g.Story.Talking;i++){if(g.Story.ChoiceCount>0)Step(new OpeningInput{choice=choice});else E();Settle(2);}
  Need(!g.Story.Talking,"completed canon dialogue "+id);
 }
 /// <summary>
 /// Checks six sample points around the character's feet, in the body's local space. They must be
 /// in view and above the lower band of the screen where dialogue choices sit, and no upward-facing
 /// rendered surface may lie more than 5 mm above any of them. The point 1.72 m up must stay below
 /// the top 3% of the viewport.
 /// </summary>
 void WholeAlexandra(){
  Transform body=Gate.Face.parent;Camera cam=g.Lens.Cam;
  foreach(float x in new[]{-.12f,.12f})foreach(float z in new[]{-.105f,.03f,.18f}){
   Vector3 foot=body.TransformPoint(new Vector3(x,.02f,z));Vector3 view=cam.WorldToViewportPoint(foot);
   // Casts from 0.4 m above the point down 0.6 m, so surfaces from 0.4 m above to 0.2 m below the
   // foot are found; mask -5 excludes only layer 2, and triggers are ignored.
   foreach(RaycastHit hit in Physics.RaycastAll(foot+Vector3.up*.4f,Vector3.down,.6f,-5,QueryTriggerInteraction.Ignore))
    if(hit.collider.GetComponent<MeshRenderer>()&&hit.normal.y>.4f){
     Debug.Log(string.Format("ALEXANDRA_GROUND {0} y={1:F3} foot={2:F3}",hit.collider.name,hit.point.y,foot.y));
     Need(hit.point.y<=foot.y+.005f,"visible ground does not cover the boot at "+hit.collider.name);
    }
   Need(view.z>0&&view.y>.365f&&view.y<.85f&&view.x>.04f&&view.x<.96f,"boot above the dialogue choices "+view.ToString("F3"));
  }
  Vector3 crown=cam.WorldToViewportPoint(body.TransformPoint(Vector3.up*1.72f));
  Need(crown.z>0&&crown.y<.97f,"crown remains in frame");
 }
 /// <summary>
 /// Runs one scenario per mode: hud, old, visitN and reload each end after their own checks, which
 /// Guard counts as a pass. All other modes share the gate path below.
 /// </summary>
 IEnumerator Run(){
  if(mode=="hud"){
   Need(render&&g.FullCampaign&&!g.Story.State.gate&&!g.IsInside,"rendered fresh campaign");
   Step(new OpeningInput{pause=true});Need(g.Paused,"pause menu opened");
   yield return Shot("01-menu");
   Step(new OpeningInput{pause=true});
   Need(!g.Paused&&g.Story.Begin(false)&&g.Story.Line?.id==436,"first Hagrim line opened");
   yield return Shot("02-hagrim");
   Need(g.Story.Next()&&g.Story.Next()&&g.Story.Line?.id==438&&g.Story.ChoiceCount>0,"Hagrim choice opened");
   yield return Shot("03-hagrim-choice");
   yield break;
  }
  Need(g.FullCampaign&&g.Story.State.hall&&!g.IsInside,"isolated campaign exterior checkpoint");
  yield return null;
  if(mode=="old"){
   Settle(8);var faculty=g.Story.Faculty;
   Need(faculty.worksReached&&S.gear&&S.introduced&&S.map&&!Gate.Closed&&g.FacultyActive,"legacy save migrated with gate and map already unlocked");
   Need(faculty.phase==FacultyPhase05.Recipe&&faculty.recipe==2&&faculty.burners==3&&faculty.victoriaChoice==1&&S.cameos==0,"legacy mid-workshop recipe, burners, and choice retained");
   yield break;
  }
  if(mode.StartsWith("visit",StringComparison.Ordinal)){
   // Mode "visit3" gives index 2; the matching bit in S.cameos must still be clear.
   int visit=int.Parse(mode.Substring(5))-1;
   Need(visit>=0&&visit<4,"valid visit fixture");
   int before=S.cameos;
   Need(g.Story.Faculty.worksReached&&(before&1<<visit)==0,"pending completion visit fixture");
   // Waits up to 40 steps for the scene to start a visit.
   for(int i=0;i<40&&Gate.Cameo<0;i++){Step();yield return null;}
   Need(Gate.Cameo==visit&&Gate.Face.gameObject.activeInHierarchy&&g.Message.EndsWith(g.Story.ArrivalBook.cameos[visit],StringComparison.Ordinal),"Alexandra visible with exact line for visit "+(visit+1));
   Need(S.cameos==before,"no checkpoint credit mid-visit");
   yield return Shot("visit-"+(visit+1));
   // 175 more steps, about 5.8 s at Dt, let the visit end; the stored mask must gain exactly this
   // visit's bit.
   for(int i=0;i<175;i++){Step();if(i%10==0)yield return null;}
   Need(Gate.Cameo==-1&&!Gate.Face.gameObject.activeInHierarchy&&S.cameos==(before|1<<visit),"time-turner disappears and stores one visit");
   Settle(40);Need(Gate.Cameo==-1,"no duplicate visit");
   yield break;
  }
  if(mode=="reload"){
   Need(S.gear&&S.map&&S.introduced&&g.Story.Faculty.worksReached&&g.FacultyActive&&!Gate.Closed,"real route checkpoint resumed with workshop open");
   Settle(12);
   Need(g.Story.Faculty.phase<=FacultyPhase05.BrewBattle&&!g.Story.Talking,"brewing saved checkpoint retained with no replay of the gate conversation");
   yield break;
  }
  // after-key resumes from the save this proof copies once the key is stored, so it skips the
  // briefing and the key pull.
  bool resumed=mode=="after-key";
  Need(resumed?S.briefing&&S.gear&&!S.handoff:!S.briefing&&!S.gear&&Gate.Closed,"correct initial lock and progress");
  Need(!g.FacultyActive&&!g.Story.Faculty.worksReached,"no workshop progress from exterior checkpoint");
  // branch1 picks the second reply; every other mode picks the first.
  int answer=mode=="branch1"?2:1;
  if(mode=="route"){
   // Route mode walks at most the first eleven main waypoints, then the forest points, stopping
   // early if a conversation opens.
   for(int i=0;i<g.Main.Length&&i<=10;i++)yield return Walk(g.Main[i].position,.5f,true);
   foreach(Transform t in g.Forest)yield return Walk(t.position,.49f,true,true);
   if(!g.Story.Talking)yield return Walk(new Vector3(38.8f,0,89.2f),.3f,true,true);
  }else if(!resumed){
   // Other fresh modes spawn the hero directly at the gate approach instead of walking.
   g.Hero.Spawn(g.FloorAt(new Vector3(38.8f,14.1f,89.2f)),Vector3.forward);g.Lens.Orient(Vector3.forward,0);
  }
  Settle(12);
  if(!resumed){
   FinishTalk(1100);
   Need(S.briefing&&!S.gear,"briefing does not open the gate");
   yield return Walk(new Vector3(37.9f,0,92.5f),.25f,true);
   yield return Walk(new Vector3(38.5f,0,95.3f),.24f,true);
   yield return Walk(new Vector3(40,0,98.5f));
   // Forty steps of forward input against the closed gate must not carry the hero past z 100.22.
   for(int i=0;i<40;i++)Step(new OpeningInput{move=To(Vector3.forward)});
   Need(g.Hero.Pos.z<100.22f&&Gate.Closed&&!g.FacultyActive,"closed collision stops a front walk-through");
   yield return Walk(new Vector3(40,0,98.5f));
   // Aiming well off to the side first shows that talk alone does not pull the key.
   Aim(g.Hero.Pos+Vector3.right*12+Vector3.up);E();
   Need(!Gate.Pulling&&!S.gear,"wrong aim cannot pull the key");
   Aim(Gate.GearPoint);
   Need(g.Hint.StartsWith("Акцио",StringComparison.Ordinal),"aimed flagpole shows real Accio target");
   yield return Shot("01-flagpole-accio-target");
   // Records the gear position and fired-spell count so later checks can show that the gear moved
   // and that no spell was fired.
   Vector3 start=Gate.GearPoint;int fired=g.Magic.FiredCount;
   E();
   Need(Gate.Pulling&&!S.gear,"E initiates Accio; no immediate gate unlock");
   Settle(12);
   Need((Gate.GearPoint-start).magnitude>.2f&&!S.gear,"airborne gear physically travels");
   yield return Shot("02-gear-in-flight");
   Settle(33);
   Need(S.gear&&!Gate.Pulling&&g.Magic.FiredCount==fired&&!g.FacultyActive,"arrival stores key without launching Spark or entering workshop");
   // Overwrites after-key.json with the current campaign save, which the after-key mode resumes
   // from.
   File.Copy(Path.Combine(dir,"campaign.json"),Path.Combine(dir,"after-key.json"),true);
  }
  FinishTalk(1103);
  Settle(30);
  Need(!Gate.Closed&&!g.FacultyActive,"gate opens but first workshop checkpoint not yet active");
  yield return Walk(new Vector3(40,0,96.2f));
  Aim(Gate.TalkPoint+Vector3.up*.89f);
  yield return Shot("02a-alexandra-full-length");
  Aim(Gate.Face.position);
  Need(g.Hint=="Поговорить с Александрой","Alexandra can be approached and spoken to");
  E();
  Need(g.Story.Line?.id==1110&&g.Lens.DialogueView,"Alexandra in the normal dialogue camera");
  Settle(35);WholeAlexandra();
  yield return Shot("03-alexandra-dialogue");
  E();E();
  Need(g.Story.Line?.id==1112&&!S.map&&g.Story.ChoiceCount==2,"both legacy reply options; map not granted early");
  Settle(24);WholeAlexandra();
  yield return Shot("04-alexandra-choice");
  Step(new OpeningInput{choice=answer});
  Need(g.Story.Line?.id==(answer==1?1113:1114),"selected exact legacy branch");
  E();
  Need(g.Story.Line?.id==1115&&!S.map,"answer rejoins oath; still no map");
  E();
  Need(S.map&&g.Story.Line?.id==1116,"map granted on the original line");
  while(g.Story.Talking)E();
  Need(S.introduced&&S.reply==answer-1&&!g.FacultyActive,"time-turner exit completes the original introduction");
  // The first map press must open the map; the same input is sent again after the screenshot,
  // before walking on.
  Step(new OpeningInput{map=true});
  Need(g.Map,"M opens the earned map");
  yield return Shot("05-manufactory-map");
  Step(new OpeningInput{map=true});
  yield return Walk(new Vector3(40,0,98.5f));
  yield return Walk(new Vector3(40,0,102.3f));
  Need(g.Story.Faculty.worksReached&&g.FacultyActive&&g.Story.Faculty.phase<=FacultyPhase05.BrewBattle&&g.Hero.Pos.z>101.8f,"ordinary traversal enters the brewing workshop and saves");
  yield return Shot("06-walked-into-brewing");
 }
 /// <summary>
 /// Same camera-relative conversion as in Walk, used for fixed-direction pushes.
 /// </summary>
 Vector2 To(Vector3 world){Vector3 v=Quaternion.Euler(0,-g.Lens.Yaw,0)*world;return new Vector2(v.x,v.z);}
}
