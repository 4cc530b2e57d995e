using UnityEngine;

// Packing 08 and marking 08: both bays open once filling 07 is complete (and on Continue past it); each keeps its own
// state in the faculty save, and the marking line's output fills the packing line's cartons.
public sealed partial class OpeningPlay{
 bool Works08=>Story.Faculty?.phase==FacultyPhase05.Complete;
 string Hint08=>Packing==null||IsInside?"":Packing.Hint is {Length:>0} h?h:Marking.Hint;
 string Objective08=>Packing==null||IsInside?null:!Story.Faculty.packing.Done?Packing.Objective:!Story.Faculty.marking.Done||Warehouse==null?Marking.Objective:null;
 Vector3? Point08=>Packing==null||IsInside?null:!Story.Faculty.packing.Done?Packing.ObjectivePoint:!Story.Faculty.marking.Done||Warehouse==null?Marking.ObjectivePoint:null;
 Transform Face08(string who)=>IsInside?null:who=="hermi"?Packing?.Face:who=="worker_kodov"?Marking?.Face:null;

 void Checkpoint08(){
  if(!Works08){Packing?.Dispose();Marking?.Dispose();Packing=null;Marking=null;return;}
  if(Packing==null){Packing=new OpeningPacking08(this,world.transform);Marking=new OpeningMarking08(this,world.transform);}
  else{Packing.Reset();Marking.Reset();}
 }
 void Tick08(float dt){if(Packing==null&&Works08)Checkpoint08();Packing?.Tick(dt);Marking?.Tick(dt);}
 bool Act08()=>Packing!=null&&(Packing.Act()||Marking.Act());
 bool Spell08(int number)=>Packing!=null&&(Packing.Spell(number)||Marking.Spell(number));
 bool Cast08()=>Marking!=null&&Marking.ContextCast();
}
