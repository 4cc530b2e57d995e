using UnityEngine;

// The Founder tins and the campaign server's client: the client installed at the start, the tins made with the
// first story (they stand in the courtyard, on the trail and in the manufactory), synced at each checkpoint and
// found with E; the client handed each story (new game or Continue) and the play time.
public sealed partial class OpeningPlay{
 void InstallCampaign(string proof){Campaign=OpeningCampaignClient.Install(this,ProofInput,proof);}
 void JoinCampaign(bool fresh){
  if(FounderTins==null&&FullCampaign)FounderTins=new OpeningFounderTins(this,world.transform){YieldToStory=()=>Prompt is {Length:>0}};
  Campaign?.Bind(Story,fresh);
 }
 string TinHint=>FounderTins?.Hint??"";
 bool CollectTin()=>FounderTins!=null&&FounderTins.TryCollect();
}
