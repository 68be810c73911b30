/*
 * Replaces the fall-to-floor behaviour of loose exterior items with a simulation along the local
 * up given by PuckWorld.UpAt. ItemFall and ItemFloor compute floor targets through Floor.
 * ScrapUpdate attaches a PuckScrap to each loose exterior item and calls Tick once per Update.
 * Tick accelerates the item toward its target and snaps it to a rest rotation when it lands. Held
 * or non-exterior items are reset through Held, and ItemRegion stops exterior players' drops from
 * being assigned a physics region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TalmeNex;

public sealed class PuckScrap : MonoBehaviour
{
    public GrabbableObject Item;
    private Vector3 velocity, oldStart, oldTarget;
    private bool falling;
    private Quaternion rest;

    public static Vector3 Floor(Vector3 position,float offset)
    {
        var up=PuckWorld.UpAt(position);
        // Casts along -up from just above the position, ignoring triggers and any hit on items or
        // players. The nearest remaining hit wins.
        var hit=Physics.RaycastAll(position+up*.04f,-up,100f,268437761,QueryTriggerInteraction.Ignore)
            .Where(h=>h.collider.GetComponentInParent<GrabbableObject>()==null&&h.collider.GetComponentInParent<PlayerControllerB>()==null)
            .OrderBy(h=>h.distance).FirstOrDefault();
        // The result is lifted along the hit normal by offset+.025. If nothing is hit,
        // PuckWorld.FallbackFloor supplies the point instead.
        return hit.collider!=null?hit.point+hit.normal*(offset+.025f):PuckWorld.FallbackFloor(position,offset+.025f);
    }
    /// <summary>
    /// Start and target positions are stored in parent-local space when the item has a parent, and
    /// these two helpers convert between that space and world space.
    /// </summary>
    private Vector3 World(Vector3 local)=>Item.transform.parent!=null?Item.transform.parent.TransformPoint(local):local;
    private Vector3 Local(Vector3 world)=>Item.transform.parent!=null?Item.transform.parent.InverseTransformPoint(world):world;

    /// <summary>
    /// deltaTime is capped at .05, so a long frame cannot move an item through its target in one
    /// step.
    /// </summary>
    public void Tick() => Tick(Mathf.Min(Time.deltaTime,.05f));
    public void Tick(float dt)
    {
        var item=Item;
        if(item.fallTime<1f)
        {
            // A new fall begins when none is running or when the game has changed the start or
            // target since the last tick. The target is always recomputed from the start point
            // through Floor.
            if(!falling||oldStart!=item.startFallingPosition||oldTarget!=item.targetFloorPosition)
            {
                falling=true;velocity=Vector3.zero;oldStart=item.startFallingPosition;
                item.targetFloorPosition=Local(Floor(World(oldStart),item.itemProperties.verticalOffset));oldTarget=item.targetFloorPosition;
                var targetUp=PuckWorld.UpAt(World(oldTarget));
                // The rest rotation is the item's resting euler, tilted from world up onto the
                // target's up. A floorYRot of -1 gives yaw 0; otherwise yaw is
                // floorYRot+floorYOffset+90.
                rest=Quaternion.FromToRotation(Vector3.up,targetUp)*Quaternion.Euler(item.itemProperties.restingRotation.x,item.floorYRot==-1?0:item.floorYRot+item.itemProperties.floorYOffset+90,item.itemProperties.restingRotation.z);
            }
        }
        if(!falling)
        {
            if(item.fallTime>=1f)
            {
                // Resting items are re-aligned every tick to the up at their current position.
                var up=PuckWorld.UpAt(item.transform.position);
                item.transform.rotation=Quaternion.FromToRotation(Vector3.up,up)*Quaternion.Euler(item.itemProperties.restingRotation.x,item.floorYRot==-1?0:item.floorYRot+item.itemProperties.floorYOffset+90,item.itemProperties.restingRotation.z);
            }
            return;
        }
        var target=World(item.targetFloorPosition);var up2=PuckWorld.UpAt(item.transform.position);
        // Gravity of 38 per second squared acts along -up. With dt .02, the first tick gives
        // velocity -.76*up and a step of -.0152*up.
        velocity-=up2*38f*dt;var move=velocity*dt;
        // The item lands when the target is within this step plus .03, or when it is no more than
        // .025 above the target along up.
        if(Vector3.Distance(item.transform.position,target)<=move.magnitude+.03f||Vector3.Dot(item.transform.position-target,up2)<=.025f)
        {
            item.transform.position=target;item.transform.rotation=rest;item.fallTime=1f;item.reachedFloorTarget=true;falling=false;
            // The drop sound and OnHitGround run only once per fall, guarded by hasHitGround.
            if(!item.hasHitGround){item.PlayDropSFX();item.OnHitGround();}item.hasHitGround=true;
        }
        else
        {
            item.transform.position+=move;item.transform.rotation=Quaternion.Slerp(item.transform.rotation,rest,dt*8f);
            // fallTime stays at or below .99 until landing sets it to 1.
            item.fallTime=Mathf.Min(.99f,item.fallTime+dt);item.reachedFloorTarget=false;
        }
    }
    public void Held(){falling=false;velocity=Vector3.zero;}
}

[HarmonyPatch(typeof(GrabbableObject),nameof(GrabbableObject.Update))]
internal static class ScrapUpdate
{
    static void Prefix(GrabbableObject __instance,out bool __state)
    {
        __state=false;var motion=__instance.GetComponent<PuckScrap>();
        // Held or non-exterior items cancel any fall in progress.
        if(__instance.isHeld||!PuckWorld.ExteriorItem(__instance)){if(motion!=null)motion.Held();return;}
        if(__instance.parentObject!=null)return;
        if(motion==null)motion=__instance.gameObject.AddComponent<PuckScrap>();
        motion.Item=__instance;motion.Tick();
        // parentObject is set to the item's own transform for the original Update, and __state
        // records that this prefix set it.
        __instance.parentObject=__instance.transform;__state=true;
    }
    static Exception Finalizer(GrabbableObject __instance,bool __state,Exception __exception)
    {
        // The finalizer runs even if Update throws. It clears parentObject only if the value is
        // still the one this prefix set, and it passes any exception on unchanged.
        if(__state&&__instance.parentObject==__instance.transform)__instance.parentObject=null;
        return __exception;
    }
}

[HarmonyPatch(typeof(GrabbableObject),nameof(GrabbableObject.GetItemFloorPosition))]
internal static class ItemFloor
{
    static bool Prefix(GrabbableObject __instance,Vector3 startPosition,ref Vector3 __result)
    {
        // Applies when either the item or its holder is exterior. A zero start position means the
        // item's current position is used.
        if(!PuckWorld.ExteriorItem(__instance)&&!PuckWorld.Exterior(__instance.playerHeldBy))return true;
        __result=PuckScrap.Floor(startPosition==Vector3.zero?__instance.transform.position:startPosition,__instance.itemProperties.verticalOffset);
        return false;
    }
}
[HarmonyPatch(typeof(GrabbableObject),nameof(GrabbableObject.FallToGround))]
internal static class ItemFall
{
    static bool Prefix(GrabbableObject __instance,bool randomizePosition,bool justSpawned,Vector3 overrideStartPos)
    {
        if(!PuckWorld.ExteriorItem(__instance))return true;
        var start=overrideStartPos!=Vector3.zero?overrideStartPos:__instance.transform.position;
        // Start and target are stored parent-local. Setting fallTime to 0 and hasHitGround to
        // false makes Tick begin a fresh fall.
        __instance.startFallingPosition=__instance.transform.parent!=null?__instance.transform.parent.InverseTransformPoint(start):start;
        var target=PuckScrap.Floor(start,__instance.itemProperties.verticalOffset);
        __instance.targetFloorPosition=__instance.transform.parent!=null?__instance.transform.parent.InverseTransformPoint(target):target;
        __instance.fallTime=0;__instance.hasHitGround=false;__instance.InitializeAfterPositioning();return false;
    }
}
[HarmonyPatch]
internal static class ItemRegion
{
    static IEnumerable<MethodBase> TargetMethods()=>new[]{"GetPhysicsRegionOfDroppedObject","GetPhysicsRegionOfDroppedObjectSynced"}.Select(n=>AccessTools.Method(typeof(GrabbableObject),n));
    static bool Prefix(PlayerControllerB playerDropping,ref Vector3 hitPoint,ref NetworkObject __result)
    {
        if(!PuckWorld.Exterior(playerDropping))return true;
        // Drops by exterior players get a zero hit point and no region.
        hitPoint=Vector3.zero;__result=null;return false;
    }
}
