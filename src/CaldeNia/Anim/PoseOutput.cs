/*
 * Blends a stored target pose onto a Unity skeleton by the Weight property. The constructor
 * records each driven bone's starting rotation and position. It also collects the other
 * skinned-mesh ancestors inside the armature, leaving out driven bones and anything beneath a
 * transform whose name contains "attach", and pairs them with their bind-pose local rotations.
 * Callers fill targets through Set and SetHipsLocal, then call Write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace CaldeNia.Anim;
public class PoseOutput{
  public readonly List<Transform> Bones;
  public readonly Transform Hips;
  public float Weight{ get;set; }
  readonly Quaternion[] _rotations;
  readonly Vector3[] _bonePositions;
  readonly List<Transform> _others;
  readonly Quaternion[] _otherRotations;
  readonly Vector3[] _otherPositions;
  Vector3 _hips;
  readonly int _unanimated;
  readonly Quaternion[] _rest;
  public PoseOutput(List<Transform> bones,Transform hips,SkinnedMeshRenderer body,int unanimated){
    Bones=bones;Hips=hips;_unanimated=unanimated;
    // _rest keeps the starting rotations apart from _rotations, which Set overwrites.
    _rotations=bones.Select(b=>b.localRotation).ToArray();_rest=(Quaternion[])_rotations.Clone();
    _bonePositions=bones.Select(b=>b.localPosition).ToArray();
    var armature=hips.parent;
    var driven=new HashSet<Transform>(bones);
    var all=new HashSet<Transform>();
    foreach(var a in body.bones)
      for(var t=a;t!=null && t!=armature && t.IsChildOf(armature);t=t.parent)
        if(!all.Add(t))break;
    _others=all.Where(t=>!driven.Contains(t)&&!UnderAttach(t,armature)).ToList();
    var bindLocal=BindLocalRotations(body);
    // Transforms missing from the bind data fall back to their current local rotation.
    _otherRotations=_others.Select(t=>bindLocal.TryGetValue(t,out var r)?r:t.localRotation).ToArray();
    _otherPositions=_others.Select(t=>t.localPosition).ToArray();
    _hips=hips.localPosition;
  }
  public void Set(int bone,Quaternion localRotation){_rotations[bone]=localRotation;}
  public void SetHipsLocal(Vector3 local){_hips=local;}
  public string WorstBone(){
    float worst=0;var name="-";
    for(var i=0;i<Bones.Count;i++){
      // Reports the bone whose current rotation differs most from its target, in degrees.
      var d=Quaternion.Angle(Bones[i].localRotation,_rotations[i]);
      if(d>worst){worst=d;name=Bones[i].name;}
    }
    return $"{name} {worst:0}deg";
  }
  bool _atRest=true;
  public void Write(){
    var w=Weight;
    if(w<=0){
      if(!_atRest){
        // Only bones from index _unanimated on are put back to rest, and only once per drop to
        // zero weight.
        for(var i=_unanimated;i<Bones.Count;i++)if(Bones[i]!=null)Bones[i].localRotation=_rest[i];
        _atRest=true;
      }
      return;
    }
    _atRest=false;
    for(var i=0;i<Bones.Count;i++){
      if(Bones[i]==null)continue;
      // Bones below _unanimated blend from their current rotation, so with w=0.5 each frame halves
      // the gap. The others blend from rest, giving the same result every frame.
      var pose=i>=_unanimated?_rest[i]:Bones[i].localRotation;
      Bones[i].localRotation=Quaternion.Slerp(pose,_rotations[i],w);
      Bones[i].localPosition=Vector3.Lerp(Bones[i].localPosition,_bonePositions[i],w);
    }
    for(var i=0;i<_others.Count;i++){
      if(_others[i]==null)continue;
      _others[i].localRotation=Quaternion.Slerp(_others[i].localRotation,_otherRotations[i],w);
      _others[i].localPosition=Vector3.Lerp(_others[i].localPosition,_otherPositions[i],w);
    }
    Hips.localPosition=Vector3.Lerp(Hips.localPosition,_hips,w);
  }
  static bool UnderAttach(Transform t,Transform armature){
    for(var p=t.parent;p!=null && p!=armature;p=p.parent)if(p.name.IndexOf("attach",StringComparison.OrdinalIgnoreCase)>=0)return true;
    return false;
  }
  static Dictionary<Transform,Quaternion> BindLocalRotations(SkinnedMeshRenderer body){
    var bindposes=body.sharedMesh.bindposes;
    var world=new Dictionary<Transform,Quaternion>();
    for(var i=0;i<body.bones.Length && i<bindposes.Length;i++)if(body.bones[i]!=null)
      world[body.bones[i]]=(body.transform.localToWorldMatrix*bindposes[i].inverse).rotation;
    var local=new Dictionary<Transform,Quaternion>();
    foreach(var kv in world){
      var parent=kv.Key.parent;
      // A parent with no bind entry falls back to its current world rotation.
      var pw=world.TryGetValue(parent,out var p)?p:parent.rotation;
      local[kv.Key]=Quaternion.Inverse(pw)*kv.Value;
    }
    return local;
  }
}
