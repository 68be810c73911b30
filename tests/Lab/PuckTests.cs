/*
 * Runs the Puck verification routines on the loaded sphere and checks their success lines in the
 * shared lab log. Each test unloads 15Puck and clears PuckWorld in finally, so the next test
 * starts without the moon.
 */
using TalmeNex;
using Xunit;

[Collection("Lab")]
public class PuckTests
{
    [Fact]
    public void PuckVerificationPassesOnTheAuthoredMoon()
    {
        try
        {
            Sphere.Load();
            PuckVerification.Run();
            PuckVerification.ValidateTargets();
            foreach (var line in new[] { "PUCK_SCENE_FALLBACK_OK", "PUCK_AUTHORED_MESH_ROUTE_OK", "PUCK_DOOR_RETURN_OK id=0", "PUCK_DOOR_RETURN_OK id=1", "PUCK_FIXTURE_OK", "PUCK_PATCH_TARGETS_OK" })
                Assert.True(Lab.Logged(line), line);
        }
        finally { Scenes.Unload("15Puck"); PuckWorld.Clear(); }
    }

    [Fact]
    public void MovementFixturesPassOnTheNorthCapShip()
    {
        StartOfRound round = null;
        try
        {
            // The callback runs once the sphere has loaded, so the ship is captured only then and
            // passed to the ship fixture.
            Sphere.Load(s => round = Sphere.Ship());
            PuckMovementVerification.Friction();
            PuckMovementVerification.Ship(round);
            Assert.True(Lab.Logged("PUCK_IDLE_FRICTION_OK"));
            Assert.True(Lab.Logged("PUCK_SHIP_REENTRY_OK"));
        }
        finally { Scenes.Unload("15Puck"); PuckWorld.Clear(); }
    }
}
