using BepInEx;
using HarmonyLib;
using GameNetcodeStuff;
using BepInEx.Configuration; // Needed for config bindings

namespace JetpackSafetyProtocol
{
    [BepInPlugin("com.yourname.jetpacksafety", "Jetpack Safety Protocol", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // This allows you to store settings in the config file
        public static ConfigEntry<string> BannedUsersConfig;

        private void Awake()
        {
            // Create a config setting: Category, Key, Default Value, Description
            BannedUsersConfig = Config.Bind("Targeting", "BannedUsernames", "PlayerOne,PlayerTwo,PlayerThree", "A comma-separated list of usernames.");

            Harmony harmony = new Harmony("com.yourname.jetpacksafety");
            // Only JetpackPatch is applied, not every patch class in the assembly.
            harmony.PatchAll(typeof(JetpackPatch));
        }
    }
}
