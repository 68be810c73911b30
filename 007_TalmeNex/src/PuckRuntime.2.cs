/*
 * Rewires game and loader behaviour for a ring level: a transpiler swaps a fixed downward vector
 * on a cadaver death for a direction from the first argument, and an atmosphere ticker drives the
 * exterior sky and lighting. A braking controller agrees on a shared brake start time between host
 * and guests. The host sends it as custom network messages keyed to the round's map seed. That
 * time sets both the sky rotation phase and a gravity factor. The factor scales the player's
 * native fall constants through an Update transpiler. Grabbing a docked, powered apparatus on the
 * server starts the braking, and the interior pool for the ring scene is narrowed to the vanilla
 * Factory flow.
 */
using DunGen.Graph;using GameNetcodeStuff;using HarmonyLib;using LethalLevelLoader;using System;using System.Collections.Generic;using System.Linq;using System.Reflection.Emit;using Unity.Collections;using Unity.Netcode;using UnityEngine;using UnityEngine.Rendering;using UnityEngine.Rendering.HighDefinition;

namespace TalmeNex {
/// <summary>
/// Each call to the Vector3.down getter is turned into a load of the method's first argument,
/// followed by a call to RadialTransitSpecies.InfectionDown, whose result stands where the constant
/// was. The existing instruction object is changed in place rather than replaced, so any labels or
/// exception blocks attached to it stay valid.
/// </summary>
[HarmonyPatch(typeof(CadaverGrowthAI),"OnLocalPlayerDie")]
static class RadialInfectionDeath{static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code){var down=AccessTools.PropertyGetter(typeof(Vector3),"down");foreach(var instruction in code){if(!instruction.Calls(down)){yield return instruction;continue;}instruction.opcode=OpCodes.Ldarg_1;instruction.operand=null;yield return instruction;yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(RadialTransitSpecies),nameof(RadialTransitSpecies.InfectionDown)));}}}
}
namespace TalmeNex {

/// <summary>
/// Tick must run every frame while the ring world is active. Clear undoes every change it made and
/// forces the next Tick to look the ring up again.
/// </summary>
public static class TyaurAtmosphere{
 static Volume volume;
 static HDRISky sky;
 static VolumeProfile profile;
 static float next;
 static Transform ring;
 /// <summary>
 /// Keeps each directional light's original volumetric dimmer so Clear can put it back after Tick
 /// zeroes it.
 /// </summary>
 static readonly Dictionary<HDAdditionalLightData,float> lightFog=new Dictionary<HDAdditionalLightData,float>();
 /// <summary>
 /// Keeps each fill light disabled on entering the interior, with its prior enabled flag, so
 /// leaving restores exactly that flag rather than forcing it on.
 /// </summary>
 static readonly Dictionary<Light,bool> suppressedFills=new Dictionary<Light,bool>();
 static readonly string[] fillNames={"Ring diffuse fill -1","Ring diffuse fill 1","Ring habitat ambient fill 0","Ring habitat ambient fill 1","Ring habitat ambient fill 2","Ring habitat ambient fill 3"};
 static bool suppressed, volumeWasEnabled;
 static Texture cube;
 /// <summary>
 /// Serves the cached cubemap, or reads it from the ring volume's shared profile, and caches it
 /// only when an HDRI sky override is present. A null result is not cached, so later calls try
 /// again.
 /// </summary>
 public static Texture RingSkyTexture{get{if(cube!=null)return cube;var source=GameObject.Find("MelmetecTyaurProject_InnerRing")?.transform.Find("Ring exterior starfield")?.GetComponent<Volume>();
  if(source!=null && source.sharedProfile.TryGet(out HDRISky nativeSky))cube=nativeSky.hdriSky.value;return cube;}}

 /// <summary>
 /// Does nothing until the ring's starfield volume exists. The one-time setup then runs again only
 /// after Clear or after the volume becomes null.
 /// </summary>
 public static void Tick(){
  if(!PuckWorld.Active || !PuckWorld.RingMode)return;
  if(volume==null){
   ring=GameObject.Find("MelmetecTyaurProject_InnerRing")?.transform;
   volume=ring?.Find("Ring exterior starfield")?.GetComponent<Volume>();
   if(volume==null)return;profile=volume.profile;profile.TryGet(out sky);cube=sky?.hdriSky.value;
   // Volumetric fog is muted on every directional light except the one named blue atmosphere
   // light.
   foreach(var data in UnityEngine.Object.FindObjectsOfType<HDAdditionalLightData>()) if(data.name!="Blue atmosphere lighting") if(data.GetComponent<Light>()?.type==LightType.Directional){lightFog[data]=data.volumetricDimmer;data.volumetricDimmer=0;}
  }
  var player=GameNetworkManager.Instance?.localPlayerController;
  // A dead local player who spectates a living one takes that player's inside/outside state, so
  // the lighting follows what the camera shows.
  if(player!=null && player.isPlayerDead && player.spectatedPlayerScript!=null && !player.spectatedPlayerScript.isPlayerDead)player=player.spectatedPlayerScript;
  ApplyExteriorLighting(player!=null && !player.isPlayerDead && player.isInsideFactory);
  // Sky rotation updates are limited to one every 0.05 unscaled seconds (20 per second). Lighting
  // is still checked every frame.
  if(Time.unscaledTime<next)return;next=Time.unscaledTime+0.05f;
  if(sky!=null)sky.rotation.Override(TyaurRingBraking.SkyAngle());
 }
 /// <summary>
 /// Acts only on a change of state. Repeated calls with the same value are no-ops, which also keeps
 /// suppressedFills.Add from seeing a duplicate key.
 /// </summary>
 static void ApplyExteriorLighting(bool inside){
  if(inside==suppressed)return;
  if(!inside){RestoreExteriorLighting();return;}
  // Only fills that are both found by exact name and directional are switched off and recorded.
  foreach(var name in fillNames){var fill=ring?.Find(name)?.GetComponent<Light>();if(fill!=null&&fill.type==LightType.Directional){suppressedFills.Add(fill,fill.enabled);fill.enabled=false;}}
  if(volume!=null){volumeWasEnabled=volume.enabled;volume.enabled=false;}
  suppressed=true;
 }
 static void RestoreExteriorLighting(){
  if(!suppressed)return;
  foreach(var pair in suppressedFills)if(pair.Key!=null)pair.Key.enabled=pair.Value;
  suppressedFills.Clear();
  if(volume!=null)volume.enabled=volumeWasEnabled;
  suppressed=false; }
 /// <summary>
 /// Restoring the fills and volume first means the volume is re-enabled before references are
 /// dropped. Resetting next makes the first Tick after setup rotate the sky at once.
 /// </summary>
 public static void Clear(){
  RestoreExteriorLighting();
  foreach(var pair in lightFog)if(pair.Key!=null)pair.Key.volumetricDimmer=pair.Value; lightFog.Clear();
  // Destroys the profile fetched through volume.profile in Tick.
  if(profile!=null)UnityEngine.Object.Destroy(profile);
  ring=null;volume=null;profile=null;sky=null;cube=null;next=0f;
 }
}

}

namespace TalmeNex {
/// <summary>
/// Self-test that throws on the first failed check, tagging the message with a fixed prefix.
/// </summary>
public static class TyaurBrakingVerification{
 static void Check(bool condition,string failure){if(!condition)throw new InvalidOperationException("TYAUR_BRAKING_FIXTURE_FAILED "+failure);}
 public static void Run(){
  var player=typeof(PlayerControllerB);var update=AccessTools.Method(player,"Update");var scale=AccessTools.Method(typeof(TyaurRingBraking),nameof(TyaurRingBraking.FallAcceleration));
  // Runs the fall rewrite on PlayerControllerB.Update's real instructions and expects exactly
  // three inserted FallAcceleration calls.
  Check(TyaurPlayerFall.Rewrite(PuckVerification.ReadInstructions(update)).Count(i=>i.Calls(scale))==3,"native gravity sites");
  // Hooks go onto a throwaway Harmony id so each patch can be matched by owner. The finally block
  // removes them even when a check throws.
  var harmony=new Harmony("melmetec.tyaur.braking.fixture");
  try{PuckHooks.Install(harmony);
   Check(Harmony.GetPatchInfo(update).Transpilers.Any(x=>x.owner==harmony.Id&&x.PatchMethod.DeclaringType==typeof(TyaurPlayerFall)),"player fall transpiler");
   Check(Harmony.GetPatchInfo(AccessTools.Method(player,"GrabObjectServerRpc")).Postfixes.Any(x=>x.owner==harmony.Id&&x.PatchMethod.DeclaringType==typeof(TyaurApparatusGrab)),"server grab patch");
   Check(Harmony.GetPatchInfo(AccessTools.Method(typeof(DungeonManager),"GetValidExtendedDungeonFlows")).Postfixes.Any(x=>x.owner==harmony.Id&&x.PatchMethod.DeclaringType==typeof(TyaurFactoryPool)),"loader Factory patch");
  }finally{harmony.UnpatchSelf();}
  const double start=734.25;
  // At the start instant the braked phase must equal the unbraked phase, so the sky does not jump.
  Check(TyaurRingBraking.Phase(start,start)==TyaurRingBraking.Phase(start,null),"phase jumps on pickup");
  Check(TyaurRingBraking.Gravity(start-1,start)==1&&TyaurRingBraking.Gravity(start,start)==1,"full initial gravity");
  Check(Mathf.Abs(TyaurRingBraking.Gravity(start+10,start)-1f/6)<.00001f,"terminal gravity");
  // First braked second: effective time advances 1 − 1/20 = 0.95 s, which is 5.7° at 6°/s.
  float first=TyaurRingBraking.Phase(start+1,start)-TyaurRingBraking.Phase(start,start);
  // Last second: effective goes from 9 − 81/20 = 4.95 to 10 − 100/20 = 5, so 0.3°. DeltaAngle
  // handles wrap past 360.
  float last=Mathf.DeltaAngle(TyaurRingBraking.Phase(start+9,start),TyaurRingBraking.Phase(start+10,start));
  Check(first>5&&last>0&&last<1,"linear spin deceleration");
  Check(TyaurRingBraking.Phase(start+10,start)==TyaurRingBraking.Phase(start+100,start),"sky must stay stopped");
  // Twelve bytes hold the int seed (4) and the double start time (8) written by WriteState.
  using(var writer=new FastBufferWriter(12,Allocator.Temp)){TyaurRingBraking.WriteState(writer,157593,start);
   // Sender 0 is NetworkManager.ServerClientId.
   using(var reader=new FastBufferReader(writer,Allocator.Temp,-1,0,Allocator.Temp)){Check(TyaurRingBraking.TryReadState(0,157593,start+.32,reader,out double host)&&host==start,"host start wire round-trip");
    Check(TyaurRingBraking.Gravity(start+6,start)==TyaurRingBraking.Gravity(start+6,host)
     &&TyaurRingBraking.Phase(start+6,start)==TyaurRingBraking.Phase(start+6,host),"guest and host phase/gravity differ");}
   // A start 28 s in the past is still accepted, and gravity then reads at its clamped one-sixth.
   using(var reader=new FastBufferReader(writer,Allocator.Temp,-1,0,Allocator.Temp))Check(TyaurRingBraking.TryReadState(0,157593,start+28,reader,out double adopted)&&TyaurRingBraking.Gravity(start+28,adopted)<.167f,"late replay must be at lunar gravity");
   using(var reader=new FastBufferReader(writer,Allocator.Temp,-1,0,Allocator.Temp))Check(!TyaurRingBraking.TryReadState(0,157594,start+28,reader,out _),"previous seed accepted");
   using(var reader=new FastBufferReader(writer,Allocator.Temp,-1,0,Allocator.Temp))Check(!TyaurRingBraking.TryReadState(2,157593,start+28,reader,out _),"non-host state accepted");
  }
  // Expects to be run while no braking round is active, when FallAcceleration must return its
  // input unchanged.
  Check(TyaurRingBraking.FallAcceleration(38)==38,"gravity leaked out of active Tyaur");
  Debug.Log("TYAUR_BRAKING_PROTOCOL_OK production Harmony hooks, 10-second ramp, one-sixth gravity, host/guest phase, late replay, stale and nonhost rejection");
 }
 /// <summary>
 /// Checks SelectFactory against a stand-alone pool. A Factory match must replace the pool with one
 /// entry, and a failed match must leave the pool unchanged. Both temporary flows are destroyed
 /// afterwards.
 /// </summary>
 public static void VerifyFactory(DungeonFlow nativeFactory){
  var nativeFlow=ScriptableObject.CreateInstance<ExtendedDungeonFlow>();var defaultFlow=ScriptableObject.CreateInstance<ExtendedDungeonFlow>();
  try{
   nativeFlow.DungeonFlow=nativeFactory;
   var pool=new List<ExtendedDungeonFlowWithRarity>{new ExtendedDungeonFlowWithRarity(defaultFlow,300)};
   Check(TyaurFactoryPool.SelectFactory(pool,new[]{defaultFlow,nativeFlow})&&pool.Count==1,"LLL selection did not reduce to Factory");
   Check(!TyaurFactoryPool.SelectFactory(pool,new[]{defaultFlow})&&pool.Count==1,"missing Factory erased valid pool");
  }finally{UnityEngine.Object.DestroyImmediate(nativeFlow);UnityEngine.Object.DestroyImmediate(defaultFlow);}
 }
}

/// <summary>
/// Braking state is per round. A change of map seed, network manager or messaging manager resets
/// it. Only the server sets brakeStart locally, and clients adopt it from a state message.
/// </summary>
internal static class TyaurRingBraking{
 internal const string FactoryFlow="Level1Flow";
 internal const string SceneName="7Tyaur";
 internal const double BrakeSeconds=10;
 const double SpinSpeed=6;
 internal const float LunarGravity=1f/6f;
 const string StateMessage="melmetec.tyaur.brake.state.v1";
 const string RequestMessage="melmetec.tyaur.brake.request.v1";
 static NetworkManager messaging;
 static CustomMessagingManager messages;
 static int? seed;
 static double? brakeStart;
 static bool warned;
 static float nextRequest;
 static bool InRound=>PuckWorld.Active&&PuckWorld.RingMode&&StartOfRound.Instance?.currentLevel?.sceneName==SceneName;
 /// <summary>
 /// Uses server time while networking is listening so every peer measures elapsed braking on the
 /// same clock; otherwise falls back to time since level load.
 /// </summary>
 static double Clock=>messaging!=null&&messaging.IsListening?messaging.ServerTime.Time:Time.timeSinceLevelLoad;
 internal static void ClearRound(){seed=null;brakeStart=null;warned=false;nextRequest=0;}
 static bool FindRound(){if(!InRound)return false;
  // A new map seed marks a new round and clears any braking state from the previous one.
  int mapSeed=StartOfRound.Instance.randomMapSeed;if(seed!=mapSeed){ClearRound();seed=mapSeed;}return true;}
 /// <summary>
 /// Re-registers both named handlers whenever the active NetworkManager or its messaging manager
 /// changes, unregistering them from the old one first, and returns whether messages can be sent.
 /// </summary>
 static bool Connect(){
  var active=NetworkManager.Singleton;var current=active!=null&&active.IsListening?active.CustomMessagingManager:null;
  if(active!=messaging||current!=messages){messages?.UnregisterNamedMessageHandler(StateMessage);messages?.UnregisterNamedMessageHandler(RequestMessage);messaging=active;messages=current;ClearRound();
   messages?.RegisterNamedMessageHandler(StateMessage,ReceiveState);messages?.RegisterNamedMessageHandler(RequestMessage,ReceiveRequest);}
  return messages!=null;
 }
 internal static void Tick(){
  if(!Connect()||!FindRound())return;
  // A client that has not yet learned the start time asks the server at most every 3 unscaled
  // seconds, sending its own seed. The server ignores requests until braking begins, so the client
  // keeps retrying.
  if(brakeStart==null){if(!messaging.IsServer&&Time.unscaledTime>=nextRequest){
    nextRequest=Time.unscaledTime+3;using(var writer=new FastBufferWriter(4,Allocator.Temp)){int request=seed.Value;writer.WriteValueSafe(ref request);messages.SendNamedMessage(RequestMessage,NetworkManager.ServerClientId,writer);}}return;}
  if(warned||HUDManager.Instance==null)return;
  // The tip is shown once per round, on host and clients alike, once a start time is known.
  HUDManager.Instance.DisplayTip("RING POWER OUTAGE","Emergency spin braking initiated!",true,false,"LC_Tip1");warned=true;
 }
 internal static bool CanStart()=>Connect()&&messaging.IsServer&&FindRound()&&brakeStart==null;
 /// <summary>
 /// Server only, and once per round, since CanStart requires brakeStart to be null. The host is
 /// skipped in the broadcast, and the final Tick shows the host's own tip.
 /// </summary>
 internal static void Begin(){
  if(!CanStart())return;
  brakeStart=Clock;
  foreach(ulong client in messaging.ConnectedClientsIds)if(client!=NetworkManager.ServerClientId)SendState(client);
  PuckPlugin.Log?.LogInfo("TYAUR_RING_BRAKING seed="+seed+" serverTime="+brakeStart);
  Tick();
 }
 static void SendState(ulong client){
  using(var writer=new FastBufferWriter(12,Allocator.Temp)){WriteState(writer,seed.Value,brakeStart.Value);messages.SendNamedMessage(StateMessage,client,writer);}
 }
 internal static void WriteState(FastBufferWriter writer,int mapSeed,double started){
  writer.WriteValueSafe(ref mapSeed);writer.WriteValueSafe(ref started);
 }
 internal static bool TryReadState(ulong sender,int mapSeed,double now,FastBufferReader reader,out double started){
  started=0;
  // Rejects anything not sent by the server or whose remaining payload is not exactly 12 bytes.
  if(sender!=NetworkManager.ServerClientId||reader.Length-reader.Position!=12)return false;
  reader.ReadValueSafe(out int value);reader.ReadValueSafe(out double time);
  // A start from the past of any age is accepted so late joiners can catch up. A start more than 5
  // s ahead of the local clock, or a negative or non-finite one, is refused.
  if(value!=mapSeed||double.IsNaN(time)||double.IsInfinity(time)||time<0||time>now+5)return false;
  started=time;return true;
 }
 static void ReceiveState(ulong sender,FastBufferReader reader){
  // Clients only. The first accepted state wins, and later messages in the same round are ignored.
  if(messaging.IsServer||!FindRound()||brakeStart!=null)return;
  if(TryReadState(sender,seed.Value,Clock,reader,out double started))brakeStart=started;
 }
 static void ReceiveRequest(ulong sender,FastBufferReader reader){
  // Answers only after braking has started and only to connected clients whose request carries the
  // current seed.
  if(!messaging.IsServer||!FindRound()||brakeStart==null||!messaging.ConnectedClients.ContainsKey(sender))return;
  if(TryReadRequest(reader,seed.Value))SendState(sender);
 }
 internal static bool TryReadRequest(FastBufferReader reader,int expectedSeed){
  if(reader.Length-reader.Position!=4)return false;
  reader.ReadValueSafe(out int candidate);return candidate==expectedSeed;
 }
 internal static float Phase(double now,double? started){
  // Elapsed time is capped at BrakeSeconds and integrated as span − span²/20, so angular speed
  // falls linearly from 6°/s to 0 over 10 s. For example, 5 s in gives start + 3.75, and from 10 s
  // on the effective time stays at start + 5.
  double effective=now;if(started!=null&&now>started){double span=Math.Min(BrakeSeconds,now-started.Value);effective=started.Value+span-span*span/20;}
  return (float)(effective*SpinSpeed%360);
 }
 internal static float Gravity(double now,double? started){
  // Blend is elapsed/10 clamped to [0, 1]. At 6 s it is 0.6, giving 1 − 0.6 × 5/6 = 0.5.
  if(started==null)return 1;float blend=(float)Math.Max(0,Math.Min(1,(now-started.Value)/BrakeSeconds));return Mathf.Lerp(1,LunarGravity,blend);
 }
 /// <summary>
 /// Outside the Tyaur round the start is passed as null, so the sky keeps its full unbraked spin.
 /// </summary>
 internal static float SkyAngle()=>Phase(Clock,InRound?brakeStart:null);
 /// <summary>
 /// Called from the rewritten Update with the native fall constant (38 or 26), which is scaled
 /// before it is multiplied by deltaTime.
 /// </summary>
 internal static float FallAcceleration(float original){
  if(!InRound||brakeStart==null)return original;return original*Gravity(Clock,brakeStart);
 }
}

/// <summary>
/// The prefix records a qualifying apparatus before the grab RPC runs. The postfix starts braking
/// only if that grab then gave it to the calling player.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB),"GrabObjectServerRpc")]
internal static class TyaurApparatusGrab{
 static void Prefix(NetworkObjectReference grabbedObject,out LungProp __state){
  __state=null;
  if(!TyaurRingBraking.CanStart()||!grabbedObject.TryGet(out var network,NetworkManager.Singleton))return;
  var lung=network.GetComponentInChildren<LungProp>();
  // The apparatus qualifies only when powered, docked outside the elevator and not already held on
  // the server.
  if(lung!=null&&lung.isLungPowered&&lung.isLungDocked&&!lung.isLungDockedInElevator&&!lung.heldByPlayerOnServer)__state=lung;
 }
 static void Postfix(PlayerControllerB __instance,LungProp __state){
  // The ownership check ties the start to the player whose RPC performed the grab.
  if(__state!=null&&__state.heldByPlayerOnServer&&__state.OwnerClientId==__instance.actualClientId)TyaurRingBraking.Begin();
 }
}

/// <summary>
/// The rewrite runs lazily, so its count check throws only after all instructions have been
/// yielded, which aborts the patch.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB),"Update")]
internal static class TyaurPlayerFall{
 static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)=>Rewrite(code);
 internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> code){
  var instructions=code.ToList();var fall=AccessTools.Field(typeof(PlayerControllerB),"fallValue");var uncapped=AccessTools.Field(typeof(PlayerControllerB),"fallValueUncapped");
  var delta=AccessTools.PropertyGetter(typeof(Time),nameof(Time.deltaTime));var scale=AccessTools.Method(typeof(TyaurRingBraking),nameof(TyaurRingBraking.FallAcceleration));
  int replaced=0;
  for(int i=0;i<instructions.Count;i++){
   var current=instructions[i];
   yield return current;
   // Matches fallValue or fallValueUncapped loaded just before a 38 or 26 constant, followed by
   // deltaTime, mul and sub. That is the IL shape of field − constant × deltaTime.
   if(i==0||i+3>=instructions.Count||current.opcode!=OpCodes.Ldc_R4||!(current.operand is float gravity)
    ||(gravity!=38&&gravity!=26)||!(instructions[i-1].LoadsField(fall)||instructions[i-1].LoadsField(uncapped))
    ||!instructions[i+1].Calls(delta)||instructions[i+2].opcode!=OpCodes.Mul||instructions[i+3].opcode!=OpCodes.Sub)continue;
   // Inserted right after the constant, so FallAcceleration consumes it and leaves the scaled
   // value on the stack for the multiply.
   yield return new CodeInstruction(OpCodes.Call,scale);replaced++;
  }
  if(replaced!=3)throw new InvalidOperationException("Expected three native player fall acceleration sites, found "+replaced);
 }
}

/// <summary>
/// Narrows LethalLevelLoader's valid dungeon flows for the Tyaur scene to the vanilla Factory. If
/// it is absent, the list is left as is and an error is logged.
/// </summary>
[HarmonyPatch(typeof(DungeonManager),"GetValidExtendedDungeonFlows")]
internal static class TyaurFactoryPool{
 /// <summary>
 /// Lowest priority so this postfix runs after other postfixes and its replacement is what remains.
 /// </summary>
 [HarmonyPriority(Priority.Last)]
 static void Postfix(ExtendedLevel extendedLevel,List<ExtendedDungeonFlowWithRarity> __result){
  if(extendedLevel?.SelectableLevel?.sceneName!=TyaurRingBraking.SceneName)return;
  if(!SelectFactory(__result,PatchedContent.VanillaExtendedDungeonFlows))PuckPlugin.Log?.LogError("Tyaur could not find the native Factory interior");
 }
 /// <summary>
 /// Edits the pool in place: the first vanilla flow named Level1Flow becomes the only entry, at
 /// rarity 300. With no match the pool is untouched and false is returned.
 /// </summary>
 internal static bool SelectFactory(List<ExtendedDungeonFlowWithRarity> pool,IEnumerable<ExtendedDungeonFlow> vanilla){
  var factory=vanilla.FirstOrDefault(flow=>flow?.DungeonFlow?.name==TyaurRingBraking.FactoryFlow);
  if(factory==null)return false;
  pool.Clear();pool.Add(new ExtendedDungeonFlowWithRarity(factory,300));return true;
 }
}
}
