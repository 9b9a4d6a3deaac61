/*
 * Groups items by position: each item, in the given order, joins the nearest existing group of the
 * same kind whose first item lies within distance, or else starts a new group. Only those first
 * items are indexed, in a grid whose cell coordinates are clamped to ±1e12.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace HeimKit.Features.SharedMap; public static class SharedMapMarkerClusters { public static IReadOnlyList<List<T>> Group<T>(IEnumerable<T> ordered,float distance,Func<T,float> x,Func<T,float> z,Func<T,T,bool> sameKind){ if(!SharedMapExploration.Finite(distance)||distance<0||distance>100) throw new ArgumentOutOfRangeException(nameof(distance)); var groups=new List<List<T>>(); var spatial=new Dictionary<(long X,long Z),List<int>>(); foreach(T candidate in ordered){ List<T> closest=null;double bestDistance=distance*(double)distance;int bestIndex=int.MaxValue;long cellX=distance<=0?0:(long)Math.Max(-1e12,Math.Min(1e12,Math.Floor((double)x(candidate)/Math.Max(distance,1f))));long cellZ=distance<=0?0:(long)Math.Max(-1e12,Math.Min(1e12,Math.Floor((double)z(candidate)/Math.Max(distance,1f))));
 // Cells are max(distance,1) wide, so any first item within distance lies in one of the nine cells
 // around the candidate. On equal distances the older group wins. With distance 10, an item at
 // x=12 joins a group whose first item is at x=3, nine units away in the next cell.
 if(distance>0)for(long gridX=cellX-1;gridX<=cellX+1;gridX++)for(long gridZ=cellZ-1;gridZ<=cellZ+1;gridZ++) if(spatial.TryGetValue((gridX,gridZ),out List<int> indexes))foreach(int index in indexes){List<T> group=groups[index];if(!sameKind(candidate,group[0]))continue;double d=((double)x(candidate)-x(group[0]))*((double)x(candidate)-x(group[0]))+((double)z(candidate)-z(group[0]))*((double)z(candidate)-z(group[0]));if(d>bestDistance||(d==bestDistance&&index>=bestIndex))continue;closest=group;bestDistance=d;bestIndex=index;}
 // With distance zero no search runs, so every item starts its own group.
 if(closest==null){if(!spatial.TryGetValue((cellX,cellZ),out List<int> cell))spatial.Add((cellX,cellZ),cell=new List<int>());cell.Add(groups.Count);groups.Add(new List<T>{candidate});}else closest.Add(candidate);} return groups; } }
