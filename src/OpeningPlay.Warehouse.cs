using UnityEngine;

// Warehouse 09 (Yuri's stage) and the dispatch 1.06 it hands on: built where the story reaches it (marking 08 done)
// and again on each Continue past it; its spells come from the number keys, its Accio from the cast button.
public sealed partial class OpeningPlay{
 bool WarehouseReached=>Story.Faculty?.marking.Done==true;
 void BuildWarehouse(){Warehouse?.Dispose();Warehouse=WarehouseReached?new OpeningWarehouse09(this,world.transform):null;}
 void TickWarehouse(float dt){if(Warehouse==null&&WarehouseReached)BuildWarehouse();Warehouse?.Tick(dt);}
 bool Spell(int number)=>Warehouse!=null&&Warehouse.Spell(number);
 bool ContextCast()=>Warehouse!=null&&Warehouse.ContextCast();
 bool BeginDispatchProof(string proof){
#if UNITY_EDITOR || UNITY_STANDALONE
  if(OpeningDispatchProof106.Requested){gameObject.AddComponent<OpeningDispatchProof106>().Begin(this,proof);return true;}
#endif
  return false;
 }
}
