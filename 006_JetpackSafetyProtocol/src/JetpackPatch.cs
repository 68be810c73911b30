/*
 * Marks a Harmony patch class on PlayerControllerB that declares no patch methods.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace JetpackSafetyProtocol
{
[HarmonyPatch(typeof(PlayerControllerB))]
public class JetpackPatch
{
}
}
