using System;
using UnityEngine;

// Stage 05: the brew hall and filling line 07 (Victoria, Severin) with Patokin at the boiler, from the brew hall's door
// (Story.Faculty.worksReached) or a save past it; the isolated -faculty-photo story has its own. Its proofs start here.
public sealed partial class OpeningPlay{
 void Workshops(){
  bool on=IsManufacture||FacultyPhoto;
  if(!on&&Faculty!=null){Faculty.Dispose();Faculty=null;Patokin=null;}
  if(on&&Faculty==null){Faculty=new OpeningFacultyWorkshop05(this,world,world.GetComponentsInChildren<OpeningFaculty05>(true));Patokin=world.GetComponentInChildren<OpeningPatokin>(true);}
 }
 void FacultyCheckpoint(){Workshops();if(Faculty==null)return;Faculty.Reset();if(Faculty.Phase!=FacultyPhase05.Investigate&&!WarehouseReached)Faculty.PlaceVisitor();}
 bool FacultyAct(){if(Faculty!=null&&Faculty.Act())return true;if(Patokin==null||!Patokin.CanGreet(this))return false;Patokin.Greet(this);return true;}
 bool FacultyProof(string proof){
  if(OpeningFacultyRegression05.Requested)gameObject.AddComponent<OpeningFacultyRegression05>().Begin(this,proof);
  else if(FacultyPhoto)gameObject.AddComponent<OpeningFacultyPhoto05>().Begin(this,proof);
  else if(Array.IndexOf(Environment.GetCommandLineArgs(),"-opening-patokin-photo")>=0)gameObject.AddComponent<OpeningPatokinPhoto>().Begin(this,proof);
  else return false;
  return true;
 }
}
