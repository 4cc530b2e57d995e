using UnityEngine;

// The Presnomort finale in the running game: made with the campaign, restored from the save's finale state
// (a new game resets it), run around each step, and the feast taken into the Большой зал.
public sealed partial class OpeningPlay{
 bool FinaleOwns=>Finale?.Visible==true&&Finale.Phase!=FinalePhase.Yard;
 void FinaleStart(){
  if(!FullCampaign)return;
  Finale??=new PresnomortFinale(this,world.transform,()=>Story.Faculty?.finale,()=>Story.Faculty?.warehouse?.dispatch?.BattlefieldReady==true,()=>Story.Store(),EnterFeast);
  Finale.Reset();Finale.Restore();
 }
 void EnterFeast(){Enter(true);Story.Location(true);}
}
