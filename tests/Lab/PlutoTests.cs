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
            Assert.Equal("DrawProcedural HDRISky pass=1 vertices=3", Pluto.Draw(hdri).Draws[0]);
            PlutoSky.InstallPreview(root);
            Assert.Equal("DrawProcedural PlutoSky pass=1 vertices=3", Pluto.Draw(hdri).Draws[0]);
            PlutoSky.RemovePreview(root);
            Assert.Equal("DrawProcedural HDRISky pass=1 vertices=3", Pluto.Draw(hdri).Draws[0]);
        }
        finally { Lobby.Close(); }
    }
}
