/*
 * Splits the vertices of a hand model into a left and a right side and returns one Vector2 per
 * vertex, with the side in x and a weight of 1 in y. For the skin mesh it welds vertices that
 * share a position and links them through shared triangles. It keeps the two largest connected
 * islands as the two palms and records their positions in palms. The ring and other matching
 * meshes then take the side of the nearest recorded palm point, so the skin mesh must be
 * classified first on the same instance. Names that match none of the three cases get null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
internal sealed class PresnomortMountedHandBinding{
 const string Skin="Alex • кожа",Ring="Alex • тонкое тёплое золото";
 /// <summary>
 /// Index 0 holds the palm with the lower mean x and index 1 the other; the lists only grow, so
 /// repeated skin calls add more points.
 /// </summary>
 readonly List<Vector3>[] palms={new List<Vector3>(),new List<Vector3>() };
 internal Vector2[] Classify(string name,Vector3[] bind,int[] triangles){
  if(name!=Skin&&name!=Ring&&!name.Contains("ноготь")) return null;
  var weights=new Vector2[bind.Length];
  if(name==Skin){
   var parent=new int[bind.Length];var map=new Dictionary<ValueTuple<int,int,int>, int>();
   for(int i=0;i<bind.Length;i++){Vector3 p=bind[i];parent[i]=-1;
    // Vertices with y at or above .975 or z at or below .102 stay at parent -1 and keep a zero
    // weight.
    if(p.y>=.975f||p.z<=.102f) continue;
    // Rounding to 1e-5 welds seam duplicates, so split vertices still join one island.
    var key=(Mathf.RoundToInt(p.x*100000),Mathf.RoundToInt(p.y*100000),Mathf.RoundToInt(p.z*100000));
    if(map.TryGetValue(key,out int original)) parent[i]=original;else{parent[i]=i;map.Add(key,i);}
   }
   for(int i=0;i<triangles.Length;i+=3){int a=triangles[i],b=triangles[i+1],c=triangles[i+2];Join(parent,a,b);Join(parent,b,c);Join(parent,c,a);}
   var count=new int[bind.Length];var sum=new float[bind.Length];
   for(int i=0;i<bind.Length;i++) if(parent[i]>=0){int root=Root(parent,i);count[root]++;sum[root]+=bind[i].x;}
   int first=-1,second=-1;
   // Tracks the two largest islands; when two counts tie, the one found earlier stays ahead.
   for(int i=0;i<count.Length;i++) if(count[i]>0){if(first<0||count[i]>count[first]){second=first;first=i;}else if(second<0||count[i]>count[second])second=i;}
   // Throws when there is only one island or the second largest has fewer than 32 vertices.
   if(second<0||count[second]<32) throw new InvalidOperationException("Seated Alexandra must retain two independent palm islands");
   if(sum[first]/count[first]>sum[second]/count[second]){int swap=second;second=first;first=swap;}
   for(int i=0;i<bind.Length;i++) if(parent[i]>=0){int r=Root(parent,i),side=r==first?0:r==second?1:-1;if(side>=0){weights[i]=new Vector2(side,1);palms[side].Add(bind[i]);}}
  } else {
   for(int i=0;i<bind.Length;i++){int best=0;float distance=float.PositiveInfinity;
    for(int side=0;side<2;side++) foreach(var p in palms[side]) {float d=(bind[i]-p).sqrMagnitude; if(d<distance){distance=d;best=side;}}
    weights[i]=new Vector2(best,1);}
  }
  return weights;
 }
 /// <summary>
 /// Finds the root with path halving, so later lookups take fewer steps.
 /// </summary>
 static int Root(int[] parents,int i){while(i!=parents[i]){parents[i]=parents[parents[i]];i=parents[i];}return i;}
 /// <summary>
 /// Excluded vertices are never joined, so triangles that touch them add no links.
 /// </summary>
 static void Join(int[] parents,int a,int b) {if(parents[a]<0||parents[b]<0)return;a=Root(parents,a);b=Root(parents,b);if(a!=b)parents[b]=a;}
}
