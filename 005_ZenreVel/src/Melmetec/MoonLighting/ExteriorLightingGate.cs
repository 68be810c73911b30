/*
 * Turns a fixed set of exterior components off while the local player, or the player a dead local
 * player spectates, is inside the factory, and puts back their saved enabled states otherwise.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Melmetec.MoonLighting;

internal sealed class ExteriorLightingGate
{
    readonly Behaviour[] exterior;
    readonly bool[] wasEnabled;
    bool suppressed;
    internal ExteriorLightingGate(params Behaviour[] exterior) { this.exterior = exterior; wasEnabled = new bool[exterior.Length]; }
    internal void Update(PlayerControllerB viewer)
    {
        if (viewer != null && viewer.isPlayerDead) viewer = viewer.spectatedPlayerScript;
        if (viewer == null || viewer.isPlayerDead || !viewer.isInsideFactory)
        {
            Restore();
            return;
        }
        // Saving only once keeps the first snapshot; saving again would record the states already
        // switched off.
        if (suppressed) return;
        for (int i = 0; i < exterior.Length; i++)
            if (exterior[i] != null) { wasEnabled[i] = exterior[i].enabled; exterior[i].enabled = false; }
        suppressed = true;
    }
    internal void Restore()
    {
        if (!suppressed) return;
        for (int i = 0; i < exterior.Length; i++) if (exterior[i] != null) exterior[i].enabled = wasEnabled[i];
        suppressed = false;
    }
}
