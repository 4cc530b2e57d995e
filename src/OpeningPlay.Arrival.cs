using UnityEngine;

// The manufactory arrival: made once the hall is done (and on Continue past it), hung under the world's
// OpeningDistrict group, restored at each checkpoint and run from the game step.
public sealed partial class OpeningPlay{
 void Arrive(){if(ArrivalScene==null&&FullCampaign&&Story.State.hall)ArrivalScene=new OpeningManufactoryArrival(this,world.transform.Find("OpeningDistrict"));}
 void ArrivalCheckpoint(){Arrive();if(ArrivalScene==null)return;ArrivalScene.Reset();if(!IsInside)ArrivalScene.RestoreVisitor();}
 void ArrivalTick(Vector3 from,Vector3 wish,float dt){Arrive();if(ArrivalScene==null)return;ArrivalScene.Walk(from,wish);ArrivalScene.Tick(dt);}
}
