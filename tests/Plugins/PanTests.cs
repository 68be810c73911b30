/*
 * Drives the Pan plugin in the shared world: a controller is attached once to the scene's authored
 * root whether the scene loads before or after the plugin subscribes, an owner below the void is
 * killed by gravity only when the rules allow, a refused death is retried, and directional lights
 * are held to an intensity cap. Assertions count log lines written after a World.Mark, so each
 * check sees only its own step.
 */
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Xunit;
using ZalriTro;

[Collection("World")]
public class PanTests
{
    static PanController[] Controllers() => Object.FindObjectsOfType<PanController>();

    [Fact]
    public void SceneGetsOneControllerOnItsRootWhenLoadedAfterOrBeforeThePlugin()
    {
        // SceneLoaded is static, so this delegate compares equal to the plugin's subscription and
        // removing it with -= detaches the plugin's handler.
        var handler = AccessTools.MethodDelegate<UnityAction<Scene, LoadSceneMode>>(AccessTools.Method(typeof(PanPlugin), "SceneLoaded"));
        try
        {
            var mark = World.Mark();
            Pan.Land();
            // With the handler subscribed, three frames are enough for one controller named after
            // the cluster and one attach and one ticking line.
            Engine.Frames(3);
            Assert.Equal("ZalriTro_AsteroidCluster", Controllers().Single().name);
            Assert.Equal(1, World.CountSince(mark, "Pan scene attached: 8Pan via authored root."));
            Assert.Equal(1, World.CountSince(mark, "Pan controller ticking; void threshold=-65"));
            // Loaded before the plugin listens: the poll finds it within a second and later polls reuse it.
            SceneManager.sceneLoaded -= handler;
            mark = World.Mark();
            Pan.Land();
            // Without the handler only the poll can find the scene; after 130 frames there is
            // still a single controller and a single attach line, so later polls reuse it.
            Engine.Frames(130);
            Assert.Single(Controllers());
            Assert.Equal(1, World.CountSince(mark, "Pan scene attached: 8Pan via authored root."));
            SceneManager.sceneLoaded += handler;
            mark = World.Mark();
            // A scene landed without its authored exterior root is reported and gets no
            // controller.
            Pan.Land(root: false);
            Assert.True(World.CountSince(mark, "Pan scene found without authored exterior root.") > 0);
            Assert.Empty(Controllers());
        }
        finally { SceneManager.sceneLoaded -= handler; SceneManager.sceneLoaded += handler; Lobby.Close(); }
    }

    [Fact]
    public void OwnerBelowTheVoidIsKilledOnceByGravityOnlyInTheLandedRound()
    {
        Pan.Land();
        var host = NetworkManager.Singleton;
        var client = Scenes.Client();
        try
        {
            // The player stands at y -70, below the -65 void threshold.
            var p = Pan.Outside(-70f);
            var mark = World.Mark();
            // Another client's copy of the player, and the ship phase, are left alone.
            NetworkManager.SetSingleton(client);
            Engine.Frames(5);
            NetworkManager.SetSingleton(host);
            StartOfRound.Instance.inShipPhase = true;
            Engine.Frames(5);
            Assert.False(p.isPlayerDead);
            StartOfRound.Instance.inShipPhase = false;
            Engine.Frames(120);
            Assert.True(p.isPlayerDead);
            Assert.Equal(CauseOfDeath.Gravity, p.causeOfDeath);
            // The kill line is counted once over 120 frames, so the death is not repeated after it
            // lands.
            Assert.Equal(1, World.CountSince(mark, "Pan void fall: native gravity death at y=-7"));
        }
        finally { NetworkManager.SetSingleton(host); Object.DestroyImmediate(client.gameObject); Lobby.Close(); }
    }

    [Theory]
    [InlineData(-65f, false, false, true, true, false)]
    [InlineData(-80f, true, false, true, true, false)]
    [InlineData(-80f, false, false, false, true, false)]
    [InlineData(-80f, false, false, true, false, false)]
    public void ShouldKillOnlyStrictlyBelowTheVoidOutsideAliveAndControlled(float y, bool indoors, bool inShip, bool alive, bool controlled, bool kill) =>
        Assert.Equal(kill, PanRules.ShouldKill(y, indoors, inShip, alive, controlled));

    [Fact]
    public void RefusedDeathIsRetriedAtMostOncePerUnscaledSecond()
    {
        Pan.Land();
        try
        {
            // With local death disallowed the kill attempt is refused and logged instead of
            // killing.
            StartOfRound.Instance.allowLocalPlayerDeath = false;
            var p = Pan.Outside(-70f);
            var mark = World.Mark();
            Engine.Frames(50);
            Assert.Equal(1, World.CountSince(mark, "Pan void reached but native death guard blocked it: allowLocalPlayerDeath=False, doors=True"));
            Engine.Frames(20);
            // The shorter text matches both refusal lines; the second appears only after the
            // further 20 frames, and the player stays alive.
            Assert.Equal(2, World.CountSince(mark, "Pan void reached but native death guard blocked it"));
            Assert.False(p.isPlayerDead);
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void DirectionalLightsAreCappedAt35LuxEveryFrame()
    {
        Pan.Land();
        try
        {
            Engine.Frame();
            var hd = Pan.Bright.GetComponent<HDAdditionalLightData>();
            // The bright light is cut to 35 in both the HD data and the Light component, the dim
            // light keeps 20, and the hidden light is capped as well.
            Assert.Equal((35f, 35f), (hd.intensity, Pan.Bright.intensity));
            Assert.Equal((20f, 20f), (Pan.Dim.GetComponent<HDAdditionalLightData>().intensity, Pan.Dim.intensity));
            Assert.Equal(35f, Pan.Hidden.GetComponent<HDAdditionalLightData>().intensity);
            hd.intensity = 90f;
            Engine.Frame();
            // Raising the HD intensity is pulled back to 35 on the next frame.
            Assert.Equal((35f, 35f), (hd.intensity, Pan.Bright.intensity));
            Pan.Bright.intensity = 50f;
            Engine.Frame();
            // Raising the Light intensity directly is pulled back too, so the cap is applied every
            // frame from either side.
            Assert.Equal(35f, Pan.Bright.intensity);
        }
        finally { Lobby.Close(); }
    }
}
