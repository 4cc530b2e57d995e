/*
 * Runs the whole opening game. Awake instantiates the authored world, finds its route marks and
 * builds the hall rig, passages, lens, HUD, sound and score. Start installs the campaign client,
 * shows the title or starts a campaign, and starts at most one proof driver chosen from the
 * command line. StartCampaign builds the story from the JSON books, creates the hero and keeper
 * once, and runs Checkpoint to reset state and respawn the hero from the story flags. Tick then
 * runs one step in a fixed order: timers, pause and overlays, dialogue or action input, look,
 * casting, movement, door passages, the workshop stages, the camera and the finale.
 */
using System;
using System.IO;
using UnityEngine;

// The game's object in BelnoraOpening: builds the authored world, the hero and the cast, shows the title
// menu and runs one whole synchronous game step per Tick (Update feeds it the keyboard unless a proof drives it).
[DisallowMultipleComponent]
public sealed partial class OpeningPlay:MonoBehaviour{
 public static bool IsCampaignEdition=>true;
 /// <summary>
 /// Ground-plane distance with height dropped. Example: (0,0,0) and (3,10,4) are 5 apart.
 /// </summary>
 public static float Dist(Vector3 a,Vector3 b)=>Flat(a-b).magnitude;
 public static Vector3 Flat(Vector3 v)=>new Vector3(v.x,0,v.z);
 /// <summary>
 /// The argument after -opening-proof; null when the flag is absent or is the last argument.
 /// </summary>
 public static string ProofFolder(){var a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"-opening-proof");return i>=0&&i+1<a.Length?a[i+1]:null;}

 public OpeningStory Story{get;private set;}public OpeningMotor Hero{get;private set;}public OpeningLens Lens{get;private set;}
 public OpeningMagicView Magic{get;private set;}public OpeningSound Sound{get;private set;}public OpeningHarryView Harry{get;private set;}
 public OpeningHud HUD{get;private set;}public OpeningHallView Hall{get;private set;}public OpeningKeeperView Keeper{get;private set;}
 public Transform KeeperRoot{get;private set;}public Transform Interior{get;private set;}public Transform[] Main{get;private set;}public Transform[] Forest{get;private set;}
 public OpeningFacultyWorkshop05 Faculty{get;private set;}public OpeningPatokin Patokin{get;private set;}
 internal OpeningPacking08 Packing{get;private set;}internal OpeningMarking08 Marking{get;private set;}internal OpeningWarehouse09 Warehouse{get;private set;}
 internal OpeningManufactoryArrival ArrivalScene{get;private set;}internal OpeningFounderTins FounderTins{get;private set;}
 internal PresnomortFinale Finale{get;private set;}internal OpeningCampaignClient Campaign{get;private set;}
 public bool Ready{get;private set;}public bool Title{get;private set;}public bool FullCampaign{get;private set;}public bool ProofInput{get;private set;}public bool FacultyPhoto{get;private set;}
 public bool IsInside{get;private set;}public bool Paused{get;private set;}public bool Journal{get;private set;}public bool Map{get;private set;}public bool Lit{get;private set;}public bool PrizeOpen{get;private set;}
 public bool FinaleShieldInput{get;set;}
 public float Curtain{get;private set;}public float Intro{get;private set;}public float Mana{get;private set;}=100;public float MessageTime{get;private set;}public float CastPhase{get;private set;}=-1;
 public string Message{get;private set;}="";public string PauseSaveFeedback{get;private set;}public bool PauseSaveSucceeded{get;private set;}
 public Vector3 CastOrigin{get;private set;}public Vector3 CastAim{get;private set;}
 public event Action<int> NodeSeen;

 public bool ContinueAvailable=>OpeningStory.ReadCheckpoint(savePath,true)!=null;
 public bool CampaignSaveExists=>File.Exists(savePath);
 public bool IsManufacture=>Story?.Faculty?.worksReached==true;
 public bool FacultyActive=>Faculty!=null;
 public bool WorkshopCombat=>Faculty!=null&&Faculty.InCombat||Packing!=null&&Packing.InCombat||Marking!=null&&Marking.InCombat||Warehouse!=null&&Warehouse.InCombat;
 public float WorkshopHealth=>Faculty!=null&&Faculty.InCombat?Faculty.CombatHealth:Packing!=null&&Packing.InCombat?Packing.CombatHealth:Marking!=null&&Marking.InCombat?Marking.CombatHealth:Warehouse!=null&&Warehouse.InCombat?Warehouse.CombatHealth:100;
 public string WorkshopTimeline=>Faculty?.Timeline??"";
 /// <summary>
 /// True when the nearest forest mark is closer to the hero than the nearest main-route mark.
 /// </summary>
 public bool OnForestTrail=>Ready&&!IsInside&&Forest.Length>0&&Nearest(Forest)<Nearest(Main);
 public string Hint=>Prompt is {Length:>0} p?p:TinHint;
 /// <summary>
 /// Empty before Ready, during dialogue or while the curtain is up. Otherwise the first non-empty
 /// prompt wins: keeper, director, warehouse, the 08 bays, the faculty, then the arrival.
 /// </summary>
 string Prompt=>!Ready||Story.Talking||Curtain>0?"":CanTalkKeeper?"Поговорить с Хагримом":CanTalkDirector?"Поговорить с директором":Warehouse!=null?Warehouse.Hint:Hint08 is {Length:>0} h?h:Faculty!=null?Faculty.Hint:ArrivalScene?.Hint??"";
 /// <summary>
 /// Checked in order: the finale while it owns the screen, the warehouse outdoors, the arrival,
 /// then the gate and hall flags, the 08 bays, and last the hall exit, the faculty or the forest
 /// trail.
 /// </summary>
 public string Objective=>!Ready?"":FinaleOwns?Finale.Objective:Warehouse!=null&&!IsInside?Warehouse.Objective:ArrivalScene?.Objective??(!Story.State.gate?"Поговорить с Хагримом у ворот":!Story.State.hall?(IsInside?"Поговорить с директором у помоста":"Войти в замок через открытые двери"):Objective08??(IsInside?"Выйти во двор":Faculty!=null?Faculty.Objective:"Идти по лесной тропе к Мануфактуре"));
 /// <summary>
 /// Follows the same order as Objective, so the marker and the objective text come from the same
 /// stage.
 /// </summary>
 public Vector3 ObjectivePoint=>!Ready?Vector3.zero:FinaleOwns?Finale.ObjectivePoint:Warehouse!=null&&!IsInside?Warehouse.ObjectivePoint:ArrivalScene?.Objective!=null?ArrivalScene.ObjectivePoint:!Story.State.gate?Keeper.Face.position:!Story.State.hall?(IsInside?Hall.DirectorFace.position:CastleCentre+Vector3.up*1.6f):Point08??(IsInside?Hall.Exit.position+Vector3.up*1.6f:Faculty!=null?Faculty.ObjectivePoint:Forest.Length>0?Forest[0].position+Vector3.up:CastleCentre);

 /// <summary>
 /// Seconds and mana units: a cast lasts 0.62 s and its spark fires when the phase crosses 0.48.
 /// Mana regains 12 per second up to 100, and a spark costs 8. The curtain closes in 0.35 s and
 /// opens in 0.45 s.
 /// </summary>
 const float TalkRadius=2.65f,DoorHalfWidth=1.63f,CastTime=.62f,Release=.48f,SparkCost=8,ManaRate=12,CurtainIn=.35f,CurtainOut=.45f,IntroTime=3.4f;
 static readonly Vector3 CampaignStart=new Vector3(5.95f,11.75f,2.45f),KeeperAt=new Vector3(8.9f,11.75f,7.4f),Audience=new Vector3(3,11.75f,-4);
 /// <summary>
 /// The four magic targets, placed in Cast with Audience as their second point.
 /// </summary>
 static readonly Vector3[] Seals={new Vector3(-8,11.75f,14),new Vector3(-3,11.75f,18),new Vector3(9,11.75f,18),new Vector3(14,11.75f,13)};
 string savePath;GameObject world;OpeningPassages passages;readonly OpeningHallCrossing013 entry=new OpeningHallCrossing013(),exit=new OpeningHallCrossing013();
 /// <summary>
 /// passage is 0 when idle, 1 while entering the castle and -1 while leaving. greeting is -1 until
 /// the keeper starts greeting and then ramps toward 1.
 /// </summary>
 int passage,lastFoot=-1;bool switched,wasAirborne,spark,ronAtDoor;float greeting=-1,keeperDist;Vector3 keeperLast;GameObject broom;Transform talkFace;

 Vector3 CastleNormal=>Main[Main.Length-1].parent.forward;
 /// <summary>
 /// The castle door point lies CastleEntryOffset along the castle normal from the last main-route
 /// mark.
 /// </summary>
 Vector3 CastleCentre=>Main[Main.Length-1].position+OpeningPassages.CastleEntryOffset*CastleNormal;
 /// <summary>
 /// Both talk checks need this: no dialogue, the curtain fully open, and no pause, journal or map.
 /// </summary>
 bool Free=>Ready&&!Story.Talking&&Curtain<=0&&!Paused&&!Journal&&!Map;
 bool CanTalkKeeper=>Free&&!IsInside&&!Story.State.gate&&!Hero.Broom&&Dist(Hero.Pos,KeeperRoot.position)<TalkRadius;
 bool CanTalkDirector=>Free&&IsInside&&Story.State.gate&&!Story.State.hall&&Dist(Hero.Pos,Hall.DirectorSpot.position)<TalkRadius;
 float Nearest(Transform[] marks){float d=float.MaxValue;foreach(var m in marks)d=Mathf.Min(d,Dist(m.position,Hero.Pos));return d;}

 void Awake(){
  FullCampaign=IsCampaignEdition;string proof=ProofFolder();ProofInput=!string.IsNullOrEmpty(proof);
  FacultyPhoto=Array.IndexOf(Environment.GetCommandLineArgs(),"-faculty-photo")>=0;
  // The photo story keeps no save; proof runs write the save into the proof folder instead of the
  // persistent data path.
  savePath=FacultyPhoto?null:Path.Combine(ProofInput?proof:Application.persistentDataPath,"campaign.json");
  var art=Resources.Load<GameObject>("Opening/World01");if(!art)throw new InvalidOperationException("Missing Resources/Opening/World01 (authored environment)");
  world=Instantiate(art);world.name="World01 - Authored Environment";
  Main=Route("Main");Forest=Route("Forest");Interior=world.transform.Find("Большой зал");Hall=OpeningHallView.Create(Interior);
  passages=OpeningPassages.Install(world,FullCampaign);
  Lens=new OpeningLens(transform);
  HUD=gameObject.AddComponent<OpeningHud>();HUD.Play=this;
  Sound=new OpeningSound(transform,ProofInput);
  OpeningScore.Create(this,transform);
  Exterior();
 }
 Transform[] Route(string name){
  var all=world.GetComponentsInChildren<Transform>(true);var names=Array.ConvertAll(all,t=>t.name);
  // Each parsed index maps to the object named MARK_<route>_<two-digit index>, e.g. MARK_Main_03,
  // so the array keeps the parsed order.
  return Array.ConvertAll(Zendarex.RouteContract.ParseIndices(names,name),i=>all[Array.IndexOf(names,"MARK_"+name+"_"+i.ToString("D2"))]);
 }
 void Start(){
  string proof=ProofFolder();bool menu=Array.IndexOf(Environment.GetCommandLineArgs(),"-opening-menu-check")>=0;
  InstallCampaign(proof);
  // The full edition opens on the title unless this is a proof run; proof runs go straight into a
  // resumed campaign without storing, and the menu check goes to the title.
  if(FullCampaign&&(!ProofInput||menu))BackToTitle();else StartCampaign(true,false);
  if(!ProofInput)return;
  // At most one proof in the chain below starts; the run proof is the fallback when no other
  // proof, no dispatch proof and no control capture is asked for.
  OpeningCampaignMenuProof.BeginIfRequested(this,proof);
  if(menu)return;
  if(OpeningManualSaveProof.Requested){OpeningManualSaveProof.Validate(proof,FullCampaign,false);gameObject.AddComponent<OpeningManualSaveProof>().Begin(this,proof);}
  else if(OpeningArrivalProof.Requested)gameObject.AddComponent<OpeningArrivalProof>().Begin(this,proof,Array.IndexOf(Environment.GetCommandLineArgs(),"-opening-campaign-route")>=0);
  else if(Array.IndexOf(Environment.GetCommandLineArgs(),"-opening-district-proof")>=0)gameObject.AddComponent<OpeningDistrictProof>().Begin(this,proof);
  else if(OpeningMotionReview08.Requested)gameObject.AddComponent<OpeningMotionReview08>().Begin(this,proof);
  else if(Array.IndexOf(Environment.GetCommandLineArgs(),"-opening-gait-proof")>=0)gameObject.AddComponent<OpeningGaitProof>().Begin(this,proof);
  else if(Array.IndexOf(Environment.GetCommandLineArgs(),"-atelier-photo")>=0)gameObject.AddComponent<OpeningAtelierPhoto>().Begin(this,proof);
  else if(OpeningCombatProof07.Requested)gameObject.AddComponent<OpeningCombatProof07>().Begin(this,proof);
  else if(OpeningFloatingSignsProof.Requested)gameObject.AddComponent<OpeningFloatingSignsProof>().Begin(this,signs,proof);
  else if(OpeningJarProof073.Requested)gameObject.AddComponent<OpeningJarProof073>().Begin(this,proof);
  else if(FacultyProof(proof)){}
  else if(OpeningFinaleProof011.Requested)gameObject.AddComponent<OpeningFinaleProof011>().Begin(this,proof);
  else if(!BeginDispatchProof(proof)&&Array.IndexOf(Environment.GetCommandLineArgs(),"-opening-control014-capture")<0)gameObject.AddComponent<OpeningRunProof>().Begin(this,proof);
 }
 /// <summary>
 /// Proof runs call Tick themselves. dt is capped at 0.1 s so one long frame cannot move the game
 /// in a single large jump.
 /// </summary>
 void Update(){if(Ready&&!ProofInput)Tick(OpeningInput.Read(),Mathf.Min(Time.deltaTime,.1f));}

 /// <summary>
 /// A new game (resume false) stores the fresh story at once; Continue resumes without storing.
 /// </summary>
 public void StartCampaign(bool resume)=>StartCampaign(resume,!resume);
 void StartCampaign(bool resume,bool store){
  Title=false;Paused=Journal=Map=false;PauseSaveFeedback=null;
  var book=Book<OpeningBook>("Opening/OpeningBook");var faculty=FullCampaign?Book<FacultyBook05>("Opening/Faculty05"):null;
  // Unhooking the old story stops it from calling Spoken once it is replaced.
  if(Story!=null)Story.Spoken-=Spoken;
  Story=new OpeningStory(book,savePath,faculty,FullCampaign,resume);Story.Spoken+=Spoken;
  if(store)Story.Store();
  // The hero, keeper and magic are built once and reused by later campaigns.
  if(Hero==null)Cast();
  // The campaign is told the story is fresh for a new game, or when no checkpoint can be read.
  JoinCampaign(!resume||!ContinueAvailable);
  Checkpoint();FinaleStart();Ready=true;Intro=IntroTime;
  Trail();
 }
 static T Book<T>(string path){var text=Resources.Load<TextAsset>(path);if(!text)throw new InvalidDataException("Missing story book "+path);return JsonUtility.FromJson<T>(text.text);}
 void Cast(){
  Hero=new OpeningMotor(transform);
  Harry=OpeningHarryView.Create(Hero.Body);
  broom=OpeningAtelier.Broom(Harry.transform);Harry.AttachBroom(broom.transform);
  KeeperRoot=new GameObject("Хагрим • место у ворот").transform;KeeperRoot.SetParent(transform,false);
  Keeper=OpeningKeeperView.Create(KeeperRoot);
  Magic=OpeningMagicView.Create(Hero.Root);Magic.TargetHit+=id=>Story.Target(id);
  for(int i=0;i<Seals.Length;i++)Magic.PlaceTarget(i,Seals[i],Audience);
 }
 void Checkpoint(){
  // Clears per-checkpoint state before choosing a spawn: indoor flag, light, pending spark, cast,
  // curtain, passage and full mana.
  var s=Story.State;IsInside=Lit=spark=ronAtDoor=false;CastPhase=-1;Curtain=0;passage=0;Mana=100;
  Magic.SetMask(s.targetMask);Magic.SetLumos(Harry.WandTip,false);
  PlaceGateKeeper(KeeperAt);KeeperRoot.rotation=Quaternion.LookRotation(Flat(CampaignStart-KeeperAt));greeting=-1;
  // Spawn choice in order: inside the hall, the dispatch checkpoint (facing left once the
  // warehouse is done), 5.9 m before the district door once the works are reached, outside the
  // castle door once the hall is done, or the start facing the first route mark.
  if(s.inside)Enter(true);
  else if(WarehouseReached&&Story.Faculty.warehouse.dispatch?.BattlefieldReady!=true)Spawn(OpeningDispatch106.Checkpoint,Story.Faculty.warehouse.Done?Vector3.left:Vector3.right);
  else if(Story.Faculty?.worksReached==true)Spawn(OpeningDistrictGuide.Door+new Vector3(0,0,-5.9f),Vector3.forward);
  else if(s.hall)Spawn(Main[Main.Length-1].position+CastleNormal*1.1f,-CastleNormal);
  else Spawn(CampaignStart,Flat(Main[0].position-CampaignStart));
  ArrivalCheckpoint();FounderTins?.Sync();
  Sound.At(IsInside);passages.Sync(Story);BuildWarehouse();Checkpoint08();
  FacultyCheckpoint();
 }
 /// <summary>
 /// Snaps the feet onto walkable floor and resets both door crossings, so a half-done crossing
 /// cannot finish after the jump.
 /// </summary>
 void Spawn(Vector3 feet,Vector3 dir){Hero.Spawn(FloorAt(feet),dir);Lens.Orient(dir);Lens.Frame(Hero,null,IsInside,.1f);entry.Reset();exit.Reset();}
 void Enter(bool inside){
  IsInside=inside;
  // Indoors the hero appears 1.9 m back along the exit's forward axis and faces that way. Outdoors
  // the hero appears 1.1 m out from the castle door, facing the door.
  if(inside)Spawn(Hall.Exit.position-Hall.Exit.forward*1.9f,-Hall.Exit.forward);
  else Spawn(Main[Main.Length-1].position+CastleNormal*1.1f,-CastleNormal);
  Sound.At(inside);
 }
 void Spoken(int id){NodeSeen?.Invoke(id);Sound.Say(Story.Line.who,Story.Line.text);}

 public void Tick(OpeningInput input,float dt){
  if(!Ready)return;
  Intro=Mathf.Max(0,Intro-dt);MessageTime=Mathf.Max(0,MessageTime-dt);
  // Ron's door line shows once the intro ends, and only if the hall is not done and no dialogue is
  // running.
  if(ronAtDoor&&Intro<=0){ronAtDoor=false;if(!Story.State.hall&&!Story.Talking)Toast(Story.Book.ronAtDoor,3.5f);}
  // Pause closes the journal first, then the map, and toggles pause only when neither is open.
  if(input.pause){if(Journal)HideJournal();else if(Map)HideMap();else SetPause(!Paused);}
  if(Paused)return;
  Campaign?.Played(dt);
  if(input.journal&&!Story.Talking){Journal=!Journal;Map=false;}
  else if(input.map&&!Story.Talking&&Story.Arrival?.map==true){Map=!Map;Journal=false;}
  // Play time was counted above, so it keeps running while the journal or map stops the rest of
  // the step.
  if(Journal||Map)return;
  Finale?.BeforeInput(ref input,dt,FinaleShieldInput);
  // In dialogue a choice key answers and talk advances. Otherwise talk acts, hint repeats the
  // objective, and a number key tries an 08 spell, then Spell; key 1 falls back to the faculty
  // aroma.
  if(Story.Talking){if(input.choice>0)Choose(input.choice-1);else if(input.talk)Next();}
  else if(input.talk&&Curtain<=0)Act();
  else if(input.hint)Toast(Objective,3.5f);
  else if(input.choice>0&&Curtain<=0&&!Spell08(input.choice)&&!Spell(input.choice)&&input.choice==1)Faculty?.Aroma();
  // frozen blocks look, light, broom and casting during dialogue or while a passage curtain is up.
  bool frozen=Story.Talking||Curtain>0;
  if(!frozen)Lens.Look(input.yaw,input.pitch);
  if(input.light&&!frozen&&Story.State.lumos){Lit=!Lit;Magic.SetLumos(Harry.WandTip,Lit);}
  if(input.broom&&!frozen&&Story.State.broom&&!IsInside){Hero.SetFlight(!Hero.Broom);Sound.Note(true);}
  Mana=Mathf.Min(100,Mana+ManaRate*dt);
  float cast=CastPhase;
  // CastPhase runs 0..1 over 0.62 s and returns to -1 at the end; a new cast starts only while it
  // is -1.
  if(CastPhase>=0)CastPhase=CastPhase+dt/CastTime>=1?-1:CastPhase+dt/CastTime;
  else if(input.cast&&!frozen&&!Hero.Broom&&Cast08())BeginAccioGesture();
  else if(input.cast&&!frozen&&!Hero.Broom&&Faculty?.TryRecipeCast()!=true&&!ContextCast()&&SpendFacultyMana(SparkCost)){CastPhase=0;spark=true;Magic.BeginCast(Harry.WandTip);}
  var from=Hero.Pos;var wish=Quaternion.Euler(0,Lens.Yaw,0)*new Vector3(input.move.x,0,input.move.y);
  Hero.Tick(input,Lens.Yaw,frozen,CastPhase>=0,dt);
  Pose(dt);
  // cast is the phase before this step, so the spark fires on the one step that crosses 0.48 or
  // ends the cast. Example: at 60 fps each step adds about 0.027.
  if(spark&&cast>=0&&cast<Release&&(CastPhase>=Release||CastPhase<0)){spark=false;CastOrigin=Harry.WandTip.position;CastAim=Lens.Aim();Magic.Fire(CastOrigin,CastAim,IsInside);}
  if(passage==0&&!frozen){
   // Crossings are checked only with no passage running and nothing frozen. Entering needs the
   // gate flag; leaving aims at a point 1.07 m along the exit's forward axis.
   if(!IsInside&&Story.State.gate&&entry.Step(from,Hero.Pos,wish,CastleCentre,CastleNormal,DoorHalfWidth,!Hero.Airborne,dt))passage=1;
   else if(IsInside&&exit.Step(from,Hero.Pos,wish,Hall.Exit.position+Hall.Exit.forward*1.07f,Hall.Exit.forward,DoorHalfWidth,!Hero.Airborne,dt))passage=-1;
   switched=false;
  }
  if(passage!=0)Passage(dt);
  ArrivalTick(from,wish,dt);Tick08(dt);
  passages.Sync(Story);TickWarehouse(dt);
  Workshops();Faculty?.Tick(dt);
  Lens.Frame(Hero,talkFace,IsInside,dt,talkFace!=null&&talkFace==ArrivalScene?.Face);
  Finale?.AfterFrame(dt);
 }
 void Passage(float dt){
  // The curtain closes over 0.35 s. When fully closed, the hero is moved and the story told the
  // location once; the curtain then opens over 0.45 s and clears passage.
  if(!switched){Curtain=Mathf.Min(1,Curtain+dt/CurtainIn);if(Curtain<1)return;switched=true;
   bool inside=passage>0;Enter(inside);Story.Location(inside);
   // Entering restarts the intro, so Ron's door line waits until it ends.
   if(inside){Intro=IntroTime;ronAtDoor=!Story.State.hall&&!string.IsNullOrEmpty(Story.Book.ronAtDoor);}}
  else{Curtain=Mathf.Max(0,Curtain-dt/CurtainOut);if(Curtain<=0){Curtain=0;passage=0;}}
 }
 void Pose(float dt){
  // talkFace keeps the last found face when the speaker has none here, and clears when no line is
  // showing.
  var line=Story.Line;Transform face=talkFace=line==null?null:Face(line.who)??talkFace;
  Harry.LookAtCue(face?face.position:Vector3.zero,face?1:0);
  Harry.Extras(Hero.RollPhase,Hero.Broom,Hero.VerticalSpeed);
  Harry.Pose(Hero.Dist,Hero.Speed,Hero.Turn,Hero.Airborne,CastPhase,Hero.Brake,Story.Talking,dt);
  broom.SetActive(Hero.Broom);
  int foot=Harry.ContactFoot;bool landed=wasAirborne&&!Hero.Airborne&&!Hero.Broom;
  // A step sounds on landing or when the contact foot changes on the ground; a landing with foot
  // -1 plays as foot 0.
  if(landed||foot>=0&&foot!=lastFoot&&!Hero.Airborne&&!Hero.Broom)Sound.FootPlant(foot<0?0:foot,Hero.Speed,landed);
  lastFoot=foot;wasAirborne=Hero.Airborne;
  Sound.Tick(Hero.Dist,Hero.Speed,Hero.Airborne,Hero.Broom);
  // keeperDist sums the keeper's ground travel; moved/dt gives its speed, with dt floored at 0.001
  // against division by zero.
  var k=KeeperRoot.position;float moved=Dist(k,keeperLast);keeperDist+=moved;keeperLast=k;
  // The greeting starts within 9 m before the gate is done and ramps to 1 over 2.4 s; outside that
  // ramp the keeper gets -1.
  if(greeting<0&&!Story.State.gate&&!IsInside&&Dist(Hero.Pos,k)<9)greeting=0;
  if(greeting>=0&&greeting<1)greeting=Mathf.Min(1,greeting+dt/2.4f);
  Keeper.Pose(Hero.Pos+Vector3.up*1.45f,greeting>=0&&greeting<1?greeting:-1,line?.who=="hagrim",keeperDist,moved/Mathf.Max(dt,.001f),dt);
  if(IsInside&&Hall)Hall.Pose(line?.who,Hero.Pos,dt);
 }
 /// <summary>
 /// The 08 bays are asked first, then the fixed ids; "sasha" counts only before the manufactory,
 /// and any other id goes to the faculty.
 /// </summary>
 Transform Face(string who)=>Face08(who)??(who=="hagrim"?Keeper.Face:who=="sasha"&&!IsManufacture?ArrivalScene?.Face:who=="albus"?Hall.DirectorFace:who=="hermi"?Hall.HermiFace:who=="ron"?Hall.RonFace:who=="yuri"?Warehouse?.Face:Faculty?.Face(who));

 /// <summary>
 /// The first handler to take the talk key wins, in this order, with the tin last.
 /// </summary>
 bool Act(){
  if(ArrivalScene!=null&&ArrivalScene.Act())return true;
  if(CanTalkKeeper)return Story.Begin(false);
  if(CanTalkDirector)return Story.Begin(true);
  if(Act08())return true;
  if(FacultyAct())return true;
  if(Warehouse!=null&&Warehouse.Act())return true;
  return CollectTin();
 }
 public void Next(){int last=Story.Line?.id??0;Story.Next();ArrivalScene?.AfterLine(last);Faculty?.AfterLine(last);}
 public void Choose(int option){Story.Answer(option);}
 public void Toast(string text,float seconds){Message=text;MessageTime=seconds;}
 /// <summary>
 /// Mana changes only when it covers the whole cost.
 /// </summary>
 public bool SpendFacultyMana(float cost){if(Mana<cost)return false;Mana-=cost;return true;}
 public bool BeginFaculty(int lineId)=>Story.BeginFaculty(lineId);
 public bool BeginArrival(int lineId)=>Story.BeginArrival(lineId);
 public void BeginAccioGesture(){CastPhase=0;spark=false;Magic.BeginCast(Harry.WandTip);}
 public void PlaceGateKeeper(Vector3 feet){KeeperRoot.position=feet;keeperLast=feet;}
 public void PhysicsSync()=>Physics.SyncTransforms();
 public Vector3 FloorAt(Vector3 p){
  float best=float.MaxValue;Vector3 at=p;
  // Casts from 2.65 m above down through 5.3 m, so floors up to 2.65 m above or below count. Only
  // WLK_ colliders with normal y of at least .47 qualify, and the hit closest to the given height
  // wins. With no hit, the point comes back unchanged.
  foreach(var hit in Physics.RaycastAll(p+Vector3.up*2.65f,Vector3.down,5.3f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore)){
   if(hit.normal.y<.47f||!hit.collider.name.StartsWith("WLK_",StringComparison.Ordinal))continue;
   float d=Mathf.Abs(hit.point.y-p.y);if(d<best){best=d;at=hit.point;}}
  return at;
 }
 public void SetPause(bool on){if(!Ready)return;Paused=on;PauseSaveFeedback=null;}
 public bool SaveFromPause(){
  // Saving is refused during dialogue; the feedback text follows the outcome.
  if(Story.Talking){PauseSaveSucceeded=false;PauseSaveFeedback="Нельзя сохранить во время диалога";return false;}
  PauseSaveSucceeded=Story.TrySaveCheckpoint();PauseSaveFeedback=PauseSaveSucceeded?"Игра сохранена":"Не удалось сохранить игру";return PauseSaveSucceeded;
 }
 public void HideJournal(){Journal=false;}
 public void HideMap(){Map=false;}
 public void Reboot()=>StartCampaign(false);
 /// <summary>
 /// The title camera stands at the start at eye height and looks toward a point 3 m above the
 /// castle centre.
 /// </summary>
 public void BackToTitle(){Ready=false;Paused=Journal=Map=false;Title=true;Lens.Cam.transform.SetPositionAndRotation(CampaignStart+Vector3.up*1.6f,Quaternion.LookRotation(CastleCentre+Vector3.up*3-CampaignStart));}
 public void OpenPrizeStatus(){PrizeOpen=true;}
 public void ClosePrizeStatus(){PrizeOpen=false;}
 public void SaveCampaignElapsed(){Campaign?.SaveElapsed();}
}
