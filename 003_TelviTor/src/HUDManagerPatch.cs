/*
 * Adds a green, centered text line to the game HUD and refreshes it every frame with stats for the
 * item the local player is holding. The Start postfix builds the text object once and stores it in
 * the static armorText field. The Update postfix reads that field, so it does nothing until Start
 * has run. Each frame it checks the held item for weapon, fuel and damage-modifier components and
 * rebuilds the text from scratch, or clears it when nothing is held.
 */
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using GameNetcodeStuff;
using LethalLib;

namespace TelviTor
{
    [HarmonyPatch(typeof(HUDManager))]
    public class HUDManagerPatch
    {
        /// <summary>
        /// Shared by both postfixes; it stays null until the Start postfix has created it.
        /// </summary>
        public static TextMeshProUGUI armorText;

        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        public static void StartPostfix(HUDManager __instance)
        {
            GameObject textObj = new GameObject("MelmetecArmorText");
            // Parenting to the weight counter's canvas puts the text on the HUD; false keeps the
            // local layout values rather than the world position.
            textObj.transform.SetParent(__instance.weightCounter.canvas.transform, false);

            armorText = textObj.AddComponent<TextMeshProUGUI>();
            armorText.font = __instance.weightCounter.font;
            armorText.fontSize = 16;
            armorText.color = Color.green;
            armorText.alignment = TextAlignmentOptions.Center;

            RectTransform rect = armorText.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(300, 50);

            // Anchor and pivot both sit at bottom center, so the offset below places the box's
            // bottom edge 100 units above the middle of the canvas's bottom.
            rect.anchorMin = new Vector2(0.5f, 0);
            rect.anchorMax = new Vector2(0.5f, 0);
            rect.pivot = new Vector2(0.5f, 0);

            rect.anchoredPosition = new Vector2(0, 100f);

            armorText.text = "";
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        public static void UpdatePostfix(HUDManager __instance)
        {
            // Skips frames where there is no local player yet, or where Start has not yet created
            // the text.
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null || armorText == null)
            {
                return;
            }

            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;

            if (player.currentlyHeldObjectServer != null)
            {
                DamageModifierComponent dmgMod = player.currentlyHeldObjectServer.GetComponent<DamageModifierComponent>();
                FlatDamageModifierComponent flatDmgMod = player.currentlyHeldObjectServer.GetComponent<FlatDamageModifierComponent>();
                SimpleWeaponComponent weaponComp = player.currentlyHeldObjectServer.GetComponent<SimpleWeaponComponent>();
                ContinuousWeaponComponent fuelComp = player.currentlyHeldObjectServer.GetComponent<ContinuousWeaponComponent>();
                ProjectileWeaponComponent projComp = player.currentlyHeldObjectServer.GetComponent<ProjectileWeaponComponent>();

                string statsText = "";

                if (weaponComp != null)
                {
                    statsText += $"Ammo Remaining: {weaponComp.ammo}\n";
                }
                if (projComp != null)
                {
                    statsText += $"Ammo Remaining: {projComp.ammo}\n";
                }

                armorText.text = statsText.Trim();

                if (dmgMod != null && dmgMod.damageReductionMultiplier > 0)
                {
                    // A multiplier of 0.25 shows as 25%; a multiplier of zero or below adds no
                    // line.
                    int displayPercentage = Mathf.RoundToInt(dmgMod.damageReductionMultiplier * 100f);
                    statsText += $"Percentage Damage Reduction: {displayPercentage}%\n";
                }

                if (flatDmgMod != null && flatDmgMod.flatDamageReduction > 0)
                {
                    statsText += $"Flat DMG Reduction: {flatDmgMod.flatDamageReduction} DMG\n";
                }

                if (fuelComp != null)
                {
                    // Display the exact seconds left (rounding up)
                    int fuelSeconds = Mathf.CeilToInt(fuelComp.currentAmmo);
                    statsText += $"Fuel: {fuelSeconds}s\n";
                }

                // Trim drops the trailing newline; a held item with none of these components
                // leaves the text empty.
                armorText.text = statsText.Trim();
            }
            else
            {
                armorText.text = "";
            }
        }
    }
}
