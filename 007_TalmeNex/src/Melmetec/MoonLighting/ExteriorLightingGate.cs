using UnityEngine;
namespace Melmetec.MoonLighting;
// Exterior lights are switched off while the viewed player is inside the
// factory and restored to their previous state once the viewer is outside,
// dead or gone.
internal sealed class ExteriorLightingGate
{
    readonly Behaviour[] exterior;
    readonly bool[] wasEnabled;
    bool suppressed;
    internal ExteriorLightingGate(params Behaviour[] exterior)
    {
        this.exterior = exterior;
        wasEnabled = new bool[exterior.Length];
    }
    internal void Update(GameNetcodeStuff.PlayerControllerB viewer)
    {
        // A dead viewer is swapped for whoever they spectate, so lighting follows the camera's
        // player.
        if (viewer != null && viewer.isPlayerDead) viewer = viewer.spectatedPlayerScript;
        if (viewer == null || viewer.isPlayerDead || !viewer.isInsideFactory) { Restore(); return; }
        // States are saved only on the first suppressing update; saving again would record the
        // lights as already off.
        if (suppressed) return;
        // Null entries are skipped here and in Restore, so destroyed lights do no harm.
        for (int i = 0; i < exterior.Length; i++) if (exterior[i] != null)
        {
            wasEnabled[i] = exterior[i].enabled;
            exterior[i].enabled = false;
        }
        suppressed = true;
    }
    internal void Restore()
    {
        if (!suppressed) return;
        for (int i = 0; i < exterior.Length; i++) if (exterior[i] != null) exterior[i].enabled = wasEnabled[i];
        suppressed = false;
    }
}
