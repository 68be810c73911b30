/*
 * Makes players follow a per-player up direction from PuckWorld, instead of world up, whenever
 * PuckWorld reports them as exterior or their motor as radial. Install applies the
 * attribute-declared patches. It then rewrites every method that reads
 * CharacterController.isGrounded or velocity so those reads go through Grounded and Velocity.
 * RadialVectors turns Vector3.up and down in chosen player methods into PuckWorld.Up(this). In
 * Update and LateUpdate it also routes Move, localEulerAngles and position writes through Move,
 * SetEuler and SetPosition. The Update prefix prepares the motor before the original body runs,
 * and the postfix sets rotation afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TalmeNex;

public static class PuckHooks
{
    public static void Install(Harmony harmony)
    {
        // PatchAll applies every [HarmonyPatch] class in the assembly, including PlayerVectors and
        // the other classes below.
        harmony.PatchAll(typeof(PuckPlugin).Assembly);
        PuckActorHooks.Install(harmony);
        var grounded = AccessTools.PropertyGetter(typeof(CharacterController), nameof(CharacterController.isGrounded));
        var velocity = AccessTools.PropertyGetter(typeof(CharacterController), nameof(CharacterController.velocity));
        // Nested types of PlayerControllerB are scanned as well, so code declared in its inner
        // classes is covered too.
        var types = new[]{typeof(PlayerControllerB),typeof(FlowerSnakeEnemy)}.Concat(typeof(PlayerControllerB).GetNestedTypes(BindingFlags.Public|BindingFlags.NonPublic));
        foreach(var type in types)
        {
            foreach(var method in type.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly))
            {
                // Methods without an IL body (abstract or extern) and open generic methods are
                // skipped.
                if(method.GetMethodBody()==null||method.ContainsGenericParameters)continue;
                // Only methods that actually read one of the two getters get the transpiler.
                if(PuckVerification.ReadInstructions(method).Any(i=>i.Calls(grounded)||i.Calls(velocity)))
                    harmony.Patch(method,transpiler:new HarmonyMethod(typeof(PuckHooks),nameof(ControllerProperties)));
            }
        }
    }
    /// <summary>
    /// Falls back to the real controller unless a non-null motor is registered for it and that
    /// motor is radial.
    /// </summary>
    public static bool Grounded(CharacterController cc)=>PuckWorld.Motors.TryGetValue(cc,out var motor)&&motor!=null&&motor.Radial?motor.Grounded:cc.isGrounded;
    public static Vector3 Velocity(CharacterController cc)=>PuckWorld.Motors.TryGetValue(cc,out var motor)&&motor!=null&&motor.Radial?motor.Velocity:cc.velocity;
    public static CollisionFlags Move(CharacterController cc,Vector3 motion)
    {
        // Same fallback rule as Grounded, so non-radial controllers move exactly as before.
        if(!PuckWorld.Motors.TryGetValue(cc,out var motor)||motor==null||!motor.Radial)return cc.Move(motion);
        // During the vehicle animation a radial motor does not move at all.
        if(motor.Player.inVehicleAnimation)return CollisionFlags.None;
        // Moves a fallValue*deltaTime amount from world up onto motor.Up. With fallValue -10 and
        // deltaTime .02, this adds .2 along world up and -.2 along motor.Up.
        motion-=Vector3.up*motor.Player.fallValue*Time.deltaTime;
        motion+=motor.Up*motor.Player.fallValue*Time.deltaTime;
        return motor.Move(motion);
    }
    public static void SetEuler(Transform target,Vector3 value)
    {
        // Exterior players keep their rotation from PlayerUpdate.Postfix, so their euler write is
        // dropped.
        if(!PuckWorld.Exterior(target.GetComponent<PlayerControllerB>()))target.localEulerAngles=value;
    }
    public static void SetPosition(Transform target,Vector3 value)
    {
        var player=target.GetComponentInParent<PlayerControllerB>();
        // For an exterior player's camera container the requested value is ignored.
        if(PuckWorld.Exterior(player)&&target==player.cameraContainerTransform)
        {
            // Shifts the camera only along the player's up, by the up-component of its offset to
            // the arms rig, so its height along up matches the rig. An offset with an up-component
            // of .3 moves it .3 along up.
            target.position+=PuckWorld.Up(player)*Vector3.Dot(player.playerModelArmsMetarig.position-target.position,PuckWorld.Up(player));
            return;
        }
        target.position=value;
    }
    /// <summary>
    /// Each replacement static method takes the CharacterController that was already on the stack
    /// as its argument, so swapping callvirt for call leaves the stack shape unchanged.
    /// </summary>
    public static IEnumerable<CodeInstruction> ControllerProperties(IEnumerable<CodeInstruction> instructions)
    {
        var grounded=AccessTools.PropertyGetter(typeof(CharacterController),nameof(CharacterController.isGrounded));
        var velocity=AccessTools.PropertyGetter(typeof(CharacterController),nameof(CharacterController.velocity));
        foreach(var instruction in instructions)
        {
            if(instruction.Calls(grounded)){instruction.opcode=OpCodes.Call;instruction.operand=AccessTools.Method(typeof(PuckHooks),nameof(Grounded));}
            if(instruction.Calls(velocity)){instruction.opcode=OpCodes.Call;instruction.operand=AccessTools.Method(typeof(PuckHooks),nameof(Velocity));}
            yield return instruction;
        }
    }
    public static IEnumerable<CodeInstruction> RadialVectors(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod)
    {
        var up=AccessTools.PropertyGetter(typeof(Vector3),nameof(Vector3.up));
        var down=AccessTools.PropertyGetter(typeof(Vector3),nameof(Vector3.down));
        var move=AccessTools.Method(typeof(CharacterController),nameof(CharacterController.Move));
        var euler=AccessTools.PropertySetter(typeof(Transform),nameof(Transform.localEulerAngles));
        var position=AccessTools.PropertySetter(typeof(Transform),nameof(Transform.position));
        foreach(var instruction in instructions)
        {
            if(instruction.Calls(up)||instruction.Calls(down))
            {
                bool negative=instruction.Calls(down);
                // The original instruction object is reused, so any labels or exception blocks
                // attached to it stay in place. ldarg_0 pushes the player, since all target
                // methods are PlayerControllerB instance methods.
                instruction.opcode=OpCodes.Ldarg_0;
                instruction.operand=null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(PuckWorld),nameof(PuckWorld.Up)));
                // Vector3.down becomes the negated player up.
                if(negative)yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(Vector3),"op_UnaryNegation"));
                continue;
            }
            // Each replacement's parameters (target, then value) match the instance call's stack,
            // so only the opcode and operand change.
            if(__originalMethod.Name=="Update"&&instruction.Calls(move)){instruction.opcode=OpCodes.Call;instruction.operand=AccessTools.Method(typeof(PuckHooks),nameof(Move));}
            if(__originalMethod.Name=="Update"&&instruction.Calls(euler)){instruction.opcode=OpCodes.Call;instruction.operand=AccessTools.Method(typeof(PuckHooks),nameof(SetEuler));}
            if(__originalMethod.Name=="LateUpdate"&&instruction.Calls(position)){instruction.opcode=OpCodes.Call;instruction.operand=AccessTools.Method(typeof(PuckHooks),nameof(SetPosition));}
            yield return instruction;
        }
    }
}

[HarmonyPatch]
internal static class PlayerVectors
{
    /// <summary>
    /// Names not found on PlayerControllerB are dropped instead of failing the patch.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()=>new[]{"Update","LateUpdate","Crouch","GetCurrentMaterialStandingOn","DropItemAheadOfPlayer","DropAllHeldItems"}
        .Select(n=>AccessTools.Method(typeof(PlayerControllerB),n)).Where(m=>m!=null);
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod)=>PuckHooks.RadialVectors(instructions,__originalMethod);
}

[HarmonyPatch(typeof(PlayerControllerB),"Update")]
internal static class PlayerUpdate
{
    static void Prefix(PlayerControllerB __instance)
    {
        // Discover runs first so that Active is current for this frame.
        PuckWorld.Discover(false);
        // The motor is also prepared when one is already registered, even if the world is no
        // longer active.
        if(__instance.thisController!=null&&(PuckWorld.Active||PuckWorld.Motors.ContainsKey(__instance.thisController)))PuckWorld.Get(__instance)?.Prepare();
    }
    static void Postfix(PlayerControllerB __instance)
    {
        if(!PuckWorld.Exterior(__instance))return;
        // The owner aligns through its own motor. Remote players slerp toward the last received
        // frame at a rate of deltaTime*20, and the frame's pitch is applied to the camera.
        if(__instance.IsOwner)PuckWorld.Get(__instance)?.Align();
        else if(PuckWorld.RemoteFrames.TryGetValue(__instance.playerClientId,out var frame))
        {
            __instance.transform.rotation=Quaternion.Slerp(__instance.transform.rotation,frame.rotation,Time.deltaTime*20f);
            __instance.gameplayCamera.transform.localRotation=Quaternion.Euler(frame.pitch,0f,0f);
        }
        else __instance.transform.rotation=PuckWorld.SurfaceFrame(PuckWorld.Up(__instance),__instance.transform.forward);
    }
}

[HarmonyPatch(typeof(PlayerControllerB),"CalculateGroundNormal")]
internal static class GroundNormal
{
    static bool Prefix(PlayerControllerB __instance,ref Vector3 ___playerGroundNormal)
    {
        if(!PuckWorld.Exterior(__instance))return true;
        // Exterior players take the motor's ground normal, and the original calculation is
        // skipped.
        var motor=PuckWorld.Get(__instance);___playerGroundNormal=motor.GroundNormal;return false;
    }
}
[HarmonyPatch(typeof(PlayerControllerB),"IsPlayerNearGround")]
internal static class NearGround
{
    static bool Prefix(PlayerControllerB __instance,ref bool __result)
    {
        if(!PuckWorld.Exterior(__instance))return true;
        // The near-ground test becomes the motor's ground probe.
        __result=PuckWorld.Get(__instance).ProbeGround(out _);return false;
    }
}
[HarmonyPatch(typeof(PlayerControllerB),"CalculateSmoothLookingInput")]
internal static class SmoothLook
{
    static readonly MethodInfo normal=AccessTools.Method(typeof(PlayerControllerB),"CalculateNormalLookingInput");
    static bool Prefix(PlayerControllerB __instance,Vector2 inputVector)
    {
        if(!PuckWorld.Exterior(__instance))return true;
        // Exterior players use the unsmoothed look calculation with the same input.
        normal.Invoke(__instance,new object[]{inputVector});return false;
    }
}
[HarmonyPatch(typeof(EntranceTeleport),nameof(EntranceTeleport.TeleportPlayer))]
internal static class DoorTransition
{
    static void Postfix(EntranceTeleport __instance)
    {
        if(!PuckWorld.Active||__instance.exitScript==null)return;
        var player=GameNetworkManager.Instance?.localPlayerController;if(player==null)return;
        // After a door teleport the motor is reset, and the player faces along the exit's entrance
        // point. Up is world up unless the player is now exterior.
        PuckWorld.Get(player).Prepare();
        var up=PuckWorld.Exterior(player)?PuckWorld.Up(player):Vector3.up;
        player.transform.rotation=PuckWorld.SurfaceFrame(up,__instance.exitScript.entrancePoint.forward);
        // Walking state is reset and the fall speed is set to -7.
        PuckWorld.ResetWalk(player);player.fallValue=-7f;player.fallValueUncapped=-7f;
    }
}
[HarmonyPatch(typeof(PlayerControllerB),nameof(PlayerControllerB.TeleportPlayer))]
internal static class PlayerTeleport
{
    /// <summary>
    /// Any teleport re-prepares the motor while the world is active.
    /// </summary>
    static void Postfix(PlayerControllerB __instance){if(PuckWorld.Active)PuckWorld.Get(__instance)?.Prepare();}
}

[HarmonyPatch]
internal static class NoUnsupportedExteriorSpawns
{
    static IEnumerable<MethodBase> TargetMethods()=>new[]{"SpawnOutsideHazards"}.Select(n=>AccessTools.Method(typeof(RoundManager),n));
    /// <summary>
    /// Outside hazards are not spawned while the world is active.
    /// </summary>
    static bool Prefix(){PuckWorld.Discover(false);return !PuckWorld.Active;}
}
