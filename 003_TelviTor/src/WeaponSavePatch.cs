/*
 * Stores a weapon's ammo or fuel in the single integer the game saves per item, and restores it on
 * load. Save and load test components in the same order (simple, continuous, then projectile), so
 * each item uses one encoding. Items with none of these components keep the game's own value.
 */
using HarmonyLib;
using UnityEngine;

namespace TelviTor
{
    [HarmonyPatch(typeof(GrabbableObject))]
    public class WeaponSavePatch
    {
        [HarmonyPatch("GetItemDataToSave")]
        [HarmonyPostfix]
        public static void SaveAmmo(GrabbableObject __instance, ref int __result)
        {
            SimpleWeaponComponent weapon = __instance.GetComponent<SimpleWeaponComponent>();
            if (weapon != null)
            {
                // Ammo 7 is saved as 1007; the offset lets load tell a written value from one
                // below 1000, which it ignores.
                __result = weapon.ammo + 1000;
                return;
            }

            ContinuousWeaponComponent fuelTank = __instance.GetComponent<ContinuousWeaponComponent>();
            if (fuelTank != null)
            {
                // Fuel is kept to two decimals: 3.456 becomes 346, is saved as 10346, and loads
                // back as 3.46.
                __result = Mathf.RoundToInt(fuelTank.currentAmmo * 100f) + 10000;
                return;
            }

            ProjectileWeaponComponent proj = __instance.GetComponent<ProjectileWeaponComponent>();
            if (proj != null)
            {
                __result = proj.ammo + 1000;
                return;
            }
        }

        [HarmonyPatch("LoadItemSaveData")]
        [HarmonyPostfix]
        public static void LoadAmmo(GrabbableObject __instance, int saveData)
        {
            SimpleWeaponComponent weapon = __instance.GetComponent<SimpleWeaponComponent>();
            if (weapon != null)
            {
                // A value below 1000 leaves the component's current ammo untouched.
                if (saveData >= 1000)
                {
                    weapon.ammo = saveData - 1000;
                }
                return;
            }

            ContinuousWeaponComponent fuelTank = __instance.GetComponent<ContinuousWeaponComponent>();
            if (fuelTank != null)
            {
                if (saveData >= 10000)
                {
                    fuelTank.currentAmmo = (saveData - 10000) / 100f;
                }
                return;
            }

            ProjectileWeaponComponent proj = __instance.GetComponent<ProjectileWeaponComponent>();
            if (proj != null)
            {
                if (saveData >= 1000)
                {
                    proj.ammo = saveData - 1000;
                }
                return;
            }
        }
    }
}
