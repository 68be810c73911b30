/*
 * Checks that the Pluto sky preview swaps the built-in HDRI sky draw for the plugin's own draw
 * while installed, and that removing it brings the built-in draw back.
 */
using QuavaRia;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

[Collection("Lab")]
public class PlutoLabTests
{
    [Fact]
    public void SkyPreviewDrawsThePlutoHdriUntilRemoved()
    {
        try
        {
            Pluto.Land();
            var root = GameObject.Find("Pluto");
            Pluto.Haze.profile.TryGet(out HDRISky hdri);
            Assert.Equal(Pluto.BuiltIn, Pluto.Draw(hdri).Draws[0]);
            PlutoSky.InstallPreview(root);
            Assert.Equal(Pluto.Own + "1 vertices=3", Pluto.Draw(hdri).Draws[0]);
            PlutoSky.RemovePreview(root);
            Assert.Equal(Pluto.BuiltIn, Pluto.Draw(hdri).Draws[0]);
        }
        finally { Lobby.Close(); }
    }
}
