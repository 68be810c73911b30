using TalmeNex;
using Xunit;

[Collection("Lab")]
public class GravityActorTests
{
    [Fact]
    public void ActorFixturesPassOnTheSphereAndTheRing()
    {
        // The actor fixture reads the map the actor hooks fill when installed (in the game by the plugin).
        var hooks = new HarmonyLib.Harmony("lab.puck.actors");
        try
        {
            PuckActorHooks.Install(hooks);
            Sphere.Load();
            PuckActorVerification.Run();
            GravityActorVerification.VerifyTransit();
            Scenes.Unload("15Puck");
            Ring.Load();
            GravityActorVerification.Run();
            GravityActorVerification.VerifyTransit();
            foreach (var line in new[] { "PUCK_ACTOR_FIXTURE_OK", "RADIAL_TRANSIT_OK Puck", "TYAUR_ACTOR_FIXTURE_OK", "RADIAL_TRANSIT_OK Tyaur" })
                Assert.True(Lab.Logged(line), line);
        }
        finally { hooks.UnpatchSelf(); Scenes.Unload("15Puck"); Ring.Unload(); }
    }
}
