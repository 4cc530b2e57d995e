using UnityEngine;

// The forest trail: the exterior's sky and floating signs, and the spider encounter that the music follows.
public sealed partial class OpeningPlay{
 OpeningFloatingSigns signs;
 void Exterior(){OpeningLivingSky.Create(this,world);signs=OpeningFloatingSigns.Create(this,world);}
 void Trail(){
  var encounter=OpeningSpiderEncounter.Create(this,world);var score=GetComponentInChildren<OpeningScore>();
  if(encounter&&score&&score.ForestCombatActive==null)score.ForestCombatActive=()=>encounter&&encounter.ScoreCombat;
 }
}
