/*
 * Sets up a BepInEx plugin whose single Awake pass loads twenty-four scrap item assets from an
 * asset bundle stored beside the plugin DLL, adds damage-modifying or weapon components to some of
 * their spawn prefabs, and hands every item to the game. The order inside Awake is: apply Harmony
 * patches, load the item assets, attach and configure components, register every spawn prefab with
 * LethalLib for networking, then define each item as scrap with DawnLib under its own key. Later
 * blocks use the Item objects and the sound and particle assets loaded by earlier blocks, so the
 * blocks can't be reordered freely. The only state lives in local variables and in the prefabs
 * that get modified.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Dawn;
using static Dawn.ItemInfoBuilder;
using LethalLib.Modules;
using static LethalLib.Modules.Items;

namespace TelviTor
{
    /// <summary>
    /// The GUID string here is reused unchanged as the Harmony ID below. BepInProcess makes BepInEx
    /// load this plugin only into the named game executable.
    /// </summary>
    [BepInPlugin("com.melmetec.telvitor", "TelviTor", "1.0.0")]
    [BepInProcess("Lethal Company.exe")]

    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The "melmetec" namespace matches the one used for every item key defined further down.
        /// </summary>
        public static readonly NamespacedKey<DawnItemInfo> MyScrapKey = NamespacedKey<DawnItemInfo>.From("melmetec", "custom_scrap");

        /// <summary>
        /// Created with the plugin GUID, so patches applied through this instance are grouped under
        /// the same ID. The field is only used once, by PatchAll in Awake.
        /// </summary>
        private readonly Harmony harmony = new Harmony("com.melmetec.telvitor");

        /// <summary>
        /// Unity calls Awake once when BepInEx creates this plugin component, and everything the
        /// mod adds to the game happens inside this one call. An exception thrown part-way through
        /// ends the method, so any item not yet registered or defined at that point stays
        /// unregistered or undefined.
        /// </summary>
        private void Awake()
        {
            // Plugin startup logic
            Logger.LogInfo("TelviTor has started loading!");
            // PatchAll scans this assembly for Harmony patch classes and applies them. It runs
            // before the bundle is loaded, so the patches are already in place even if the asset
            // loading below throws.
            harmony.PatchAll();

            // Path to your bundle
            string myBundlePath = Path.Combine(Path.GetDirectoryName(Info.Location), "telvitor_bundle");

            // Load asset bundle
            AssetBundle MyAssetBundle = AssetBundle.LoadFromFile(myBundlePath);

            // Each string must match the asset's path inside the bundle exactly. If the bundle
            // file is missing, LoadFromFile returns null and this first LoadAsset call throws. If
            // only one path is wrong, LoadAsset returns null for that item, and the first later
            // access to its spawnPrefab throws instead.
            Item myItem1 = MyAssetBundle.LoadAsset<Item>("Assets/LaurentScrap/LaurentScrap.asset");
            Item myItem2 = MyAssetBundle.LoadAsset<Item>("Assets/GoldMacronScrap/GoldMacronScrap.asset");
            Item myItem3 = MyAssetBundle.LoadAsset<Item>("Assets/LorisFigurineScrap/LorisFigurineScrap.asset");
            Item myItem4 = MyAssetBundle.LoadAsset<Item>("Assets/MeopaSkullScrap/MeopaSkullScrap.asset");
            Item myItem5 = MyAssetBundle.LoadAsset<Item>("Assets/KatzenHelmetScrap/KatzenHelmetScrap.asset");
            Item myItem6 = MyAssetBundle.LoadAsset<Item>("Assets/MedievalShieldScrap/MedievalShieldScrap.asset");
            Item myItem7 = MyAssetBundle.LoadAsset<Item>("Assets/LorisKatanaScrap/LorisKatanaScrap.asset");
            // The local numbers tie each asset to everything done later. myItem9, myItem11 to
            // myItem15 and myItem23 to myItem25 are the nine that receive weapon components, the
            // save flag and the lower spawn weight. Pointing one of these numbers at a different
            // asset moves all of that to the other asset.
            Item myItem9 = MyAssetBundle.LoadAsset<Item>("Assets/GoldenLugerScrap/GoldenLugerScrap.asset");
            Item myItem10 = MyAssetBundle.LoadAsset<Item>("Assets/CromwellHeadScrap/CromwellHeadScrap.asset");
            Item myItem11 = MyAssetBundle.LoadAsset<Item>("Assets/KatzenRailgunScrap/KatzenRailgunScrap.asset");
            Item myItem12 = MyAssetBundle.LoadAsset<Item>("Assets/KatzenFlamethrowerScrap/KatzenFlamethrowerScrap.asset");
            Item myItem13 = MyAssetBundle.LoadAsset<Item>("Assets/KatzenLaserScrap/KatzenLaserScrap.asset");
            Item myItem14 = MyAssetBundle.LoadAsset<Item>("Assets/KatzenBolterScrap/KatzenBolterScrap.asset");
            Item myItem15 = MyAssetBundle.LoadAsset<Item>("Assets/KatzenHeavyFlamethrowerScrap/KatzenHeavyFlamethrowerScrap.asset");
            Item myItem16 = MyAssetBundle.LoadAsset<Item>("Assets/PimousseBustScrap/PimousseBustScrap.asset");
            Item myItem17 = MyAssetBundle.LoadAsset<Item>("Assets/BlueChickenScrap/BlueChickenScrap.asset");
            Item myItem18 = MyAssetBundle.LoadAsset<Item>("Assets/LostGourdScrap/LostGourdScrap.asset");
            Item myItem19 = MyAssetBundle.LoadAsset<Item>("Assets/ForestPlushieScrap/ForestPlushieScrap.asset");
            Item myItem20 = MyAssetBundle.LoadAsset<Item>("Assets/SonicPlushieScrap/SonicPlushieScrap.asset");
            Item myItem21 = MyAssetBundle.LoadAsset<Item>("Assets/PetainPlateScrap/PetainPlateScrap.asset");
            Item myItem22 = MyAssetBundle.LoadAsset<Item>("Assets/BlahajPlushieScrap/BlahajPlushieScrap.asset");
            Item myItem23 = MyAssetBundle.LoadAsset<Item>("Assets/KatzenAMRScrap/KatzenAMRScrap.asset");
            Item myItem24 = MyAssetBundle.LoadAsset<Item>("Assets/KatzenRecoillessScrap/KatzenRecoillessScrap.asset");
            Item myItem25 = MyAssetBundle.LoadAsset<Item>("Assets/KatzenSpearScrap/KatzenSpearScrap.asset");

            // Set saving to true for those that need it
            myItem9.saveItemVariable = true;
            // Set only for the nine items that get a weapon component further down: simple weapons
            // on 9, 11 and 14, continuous weapons on 12, 13 and 15, and projectile weapons on 23,
            // 24 and 25. The two sets match item for item, so a new weapon item would need an
            // entry in both places.
            myItem11.saveItemVariable = true;
            myItem12.saveItemVariable = true;
            myItem13.saveItemVariable = true;
            myItem14.saveItemVariable = true;
            myItem15.saveItemVariable = true;
            myItem23.saveItemVariable = true;
            myItem24.saveItemVariable = true;
            myItem25.saveItemVariable = true;

            // Add damage reduction component to scrap item
            DamageModifierComponent modifier1 = myItem5.spawnPrefab.AddComponent<DamageModifierComponent>();
            // AddComponent acts on the prefab asset in memory, not on a spawned object. The 0.3
            // multiplier therefore becomes the starting value for objects created from myItem5's
            // prefab, and DamageModifierComponent decides how the value is applied.
            modifier1.damageReductionMultiplier = 0.3f;

            // Add flat damage reduction to item
            FlatDamageModifierComponent modifier2 = myItem6.spawnPrefab.AddComponent<FlatDamageModifierComponent>();
            // myItem6 gets a flat reduction of 15 instead of a multiplier. As with myItem5, the
            // component is attached before the prefab is registered and defined below, so both of
            // those steps see the finished prefab.
            modifier2.flatDamageReduction = 15;

            // Add weapons
            // Golden luger
            SimpleWeaponComponent simpleWeaponComponent3 = myItem9.spawnPrefab.AddComponent<SimpleWeaponComponent>();
            // Each simple weapon sets ammo, player damage and entity damage as three separate
            // fields, so the damage against players and against entities is tuned independently:
            // 30 and 2 for this weapon.
            simpleWeaponComponent3.ammo = 6;
            simpleWeaponComponent3.playerDamage = 30;
            simpleWeaponComponent3.entityDamage = 2;
            // sound
            AudioClip golden_luger_shot_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/GoldenLugerScrap/GoldenLugerShot.mp3");
            // particle
            GameObject golden_luger_particle = MyAssetBundle.LoadAsset<GameObject>("Assets/GoldenLugerScrap/GoldenLugerParticle.prefab");
            // The shot sound and particle loaded just above are reused later. The sound becomes
            // myItem23's shootSound, and the particle becomes the projectileParticlePrefab of all
            // three projectile weapons. Moving or removing these loads breaks those later blocks.
            simpleWeaponComponent3.shootSound = golden_luger_shot_sound;
            simpleWeaponComponent3.shootParticlePrefab = golden_luger_particle;
            // Transform.Find given a plain name searches only the direct children of the prefab
            // root, so BarrelTip must sit directly under the root to be found.
            Transform exit_point_3 = myItem9.spawnPrefab.transform.Find("BarrelTip");
            // Without a BarrelTip child, the prefab's root transform becomes the barrel, so
            // barrelLocation is still set. Every weapon block below repeats this same fallback.
            simpleWeaponComponent3.barrelLocation = exit_point_3 != null ? exit_point_3 : myItem9.spawnPrefab.transform;

            // Katzen Railgun
            SimpleWeaponComponent simpleWeaponComponent4 = myItem11.spawnPrefab.AddComponent<SimpleWeaponComponent>();
            // As plain field arithmetic, ammo times playerDamage is 2 × 150 = 300 for this weapon,
            // against 6 × 30 = 180 for myItem9 above.
            simpleWeaponComponent4.ammo = 2;
            simpleWeaponComponent4.playerDamage = 150;
            simpleWeaponComponent4.entityDamage = 20;
            // sound
            AudioClip railgun_shot_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenRailgunScrap/KatzenRailgunShot.mp3");
            // particle
            GameObject railgun_particle = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenRailgunScrap/KatzenRailgunParticle.prefab");
            simpleWeaponComponent4.shootSound = railgun_shot_sound;
            simpleWeaponComponent4.shootParticlePrefab = railgun_particle;
            Transform exit_point_4 = myItem11.spawnPrefab.transform.Find("BarrelTip");
            simpleWeaponComponent4.barrelLocation = exit_point_4 != null ? exit_point_4 : myItem11.spawnPrefab.transform;

            // Katzen Bolter
            SimpleWeaponComponent simpleWeaponComponent6 = myItem14.spawnPrefab.AddComponent<SimpleWeaponComponent>();
            // This block follows the same order as the two simple weapons above: set the numbers,
            // load the sound and particle, assign them, then resolve the barrel.
            simpleWeaponComponent6.ammo = 8;
            simpleWeaponComponent6.playerDamage = 50;
            simpleWeaponComponent6.entityDamage = 3;
            // sound
            AudioClip bolter_shot_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenBolterScrap/KatzenBolterShot.mp3");
            // particle
            GameObject bolter_particle = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenBolterScrap/KatzenBolterParticle.prefab");
            // bolter_particle is also reused as the shootParticlePrefab of all three projectile
            // weapons further down, so this load must stay ahead of those blocks.
            simpleWeaponComponent6.shootSound = bolter_shot_sound;
            simpleWeaponComponent6.shootParticlePrefab = bolter_particle;
            Transform exit_point_6 = myItem14.spawnPrefab.transform.Find("BarrelTip");
            simpleWeaponComponent6.barrelLocation = exit_point_6 != null ? exit_point_6 : myItem14.spawnPrefab.transform;

            // Katzen Flamethrower
            ContinuousWeaponComponent continuousWeaponComponent1 = myItem12.spawnPrefab.AddComponent<ContinuousWeaponComponent>();
            // currentAmmo is set equal to maxAmmoSeconds so the prefab starts full. The laser and
            // heavy blocks below follow the same pairing (6 and 6, 12 and 12). Changing one value
            // without the other makes them disagree.
            continuousWeaponComponent1.maxAmmoSeconds = 15f;
            continuousWeaponComponent1.currentAmmo = 15f;
            // This hitbox is 0.5 wide by 5 long. The laser below uses 0.2 by 50 and the heavy
            // variant 1 by 15, so the three continuous weapons differ mainly in this shape, their
            // ammo seconds and their damage interval.
            continuousWeaponComponent1.hitboxWidth = 0.5f;
            continuousWeaponComponent1.hitboxLength = 5f;
            // All three continuous weapons use the same damage values, 5 against players and 1
            // against entities. Only the interval, the hitbox and the ammo seconds set them apart.
            continuousWeaponComponent1.playerDamage = 5;
            continuousWeaponComponent1.entityDamage = 1;
            continuousWeaponComponent1.damageInterval = 0.5f;
            // sound
            AudioClip flame_thrower_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenFlamethrowerScrap/KatzenFlamethrowerSound.mp3");
            // particle
            GameObject flame_thrower_particle = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenFlamethrowerScrap/KatzenFlamethrowerParticle.prefab");
            // Continuous weapons take their sound through firingSound, not the shootSound field
            // used by the simple and projectile weapons.
            continuousWeaponComponent1.firingSound = flame_thrower_sound;
            continuousWeaponComponent1.shootParticlePrefab = flame_thrower_particle;
            Transform exit_point_12 = myItem12.spawnPrefab.transform.Find("BarrelTip");
            continuousWeaponComponent1.barrelLocation = exit_point_12 != null ? exit_point_12 : myItem12.spawnPrefab.transform;

            // Katzen Laser
            ContinuousWeaponComponent continuousWeaponComponent2 = myItem13.spawnPrefab.AddComponent<ContinuousWeaponComponent>();
            // The laser starts full at 6, the smallest of the three continuous maxima (15, 6 and
            // 12).
            continuousWeaponComponent2.maxAmmoSeconds = 6f;
            continuousWeaponComponent2.currentAmmo = 6f;
            continuousWeaponComponent2.hitboxWidth = 0.2f;
            continuousWeaponComponent2.hitboxLength = 50f;
            continuousWeaponComponent2.playerDamage = 5;
            continuousWeaponComponent2.entityDamage = 1;
            // At 0.33 this is the shortest interval of the three continuous weapons; the other two
            // use 0.5.
            continuousWeaponComponent2.damageInterval = 0.33f;
            // sound
            AudioClip laser_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenLaserScrap/KatzenLaserSound.mp3");
            // particle
            GameObject laser_particle = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenLaserScrap/KatzenLaserParticle.prefab");
            continuousWeaponComponent2.firingSound = laser_sound;
            continuousWeaponComponent2.shootParticlePrefab = laser_particle;
            Transform exit_point_13 = myItem13.spawnPrefab.transform.Find("BarrelTip");
            continuousWeaponComponent2.barrelLocation = exit_point_13 != null ? exit_point_13 : myItem13.spawnPrefab.transform;

            // Katzen Heavy Flamethrower
            ContinuousWeaponComponent continuousWeaponComponent3 = myItem15.spawnPrefab.AddComponent<ContinuousWeaponComponent>();
            // The heavy variant starts full at 12. Its 1 by 15 hitbox is both wider and longer
            // than myItem12's 0.5 by 5.
            continuousWeaponComponent3.maxAmmoSeconds = 12f;
            continuousWeaponComponent3.currentAmmo = 12f;
            continuousWeaponComponent3.hitboxWidth = 1f;
            continuousWeaponComponent3.hitboxLength = 15f;
            continuousWeaponComponent3.playerDamage = 5;
            continuousWeaponComponent3.entityDamage = 1;
            continuousWeaponComponent3.damageInterval = 0.5f;
            // sound
            AudioClip heavy_flame_thrower_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenHeavyFlamethrowerScrap/KatzenHeavyFlamethrowerSound.mp3");
            // particle
            GameObject heavy_flame_thrower_particle = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenHeavyFlamethrowerScrap/KatzenHeavyFlamethrowerParticle.prefab");
            continuousWeaponComponent3.firingSound = heavy_flame_thrower_sound;
            continuousWeaponComponent3.shootParticlePrefab = heavy_flame_thrower_particle;
            Transform exit_point_15 = myItem15.spawnPrefab.transform.Find("BarrelTip");
            continuousWeaponComponent3.barrelLocation = exit_point_15 != null ? exit_point_15 : myItem15.spawnPrefab.transform;

            // Katzen AMR
            ProjectileWeaponComponent projectileWeaponComponent1 = myItem23.spawnPrefab.AddComponent<ProjectileWeaponComponent>();
            // sounds
            AudioClip AMR_impact_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenAMRScrap/KatzenAMRImpactExplosion.mp3");
            // particles
            GameObject AMR_impact_particle = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenAMRScrap/KatzenAMRImpactParticle.prefab");
            // models
            GameObject AMR_bullet_model = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenAMRScrap/KatzenAMRBullet.prefab");

            // The three projectile blocks set identical ammo, cooldown, damage and radius values.
            // They differ only in speed, gravity, tracking values, shoot sound and projectile
            // model.
            projectileWeaponComponent1.ammo = 2;
            projectileWeaponComponent1.fireCooldown = 1.5f;
            projectileWeaponComponent1.projectileSpeed = 20f;
            // Gravity is 0 here and for myItem25. Only myItem24 uses a nonzero value (0.5).
            projectileWeaponComponent1.projectileGravity = 0f;
            // This reuses the shot sound loaded in the myItem9 block rather than a sound from this
            // item's own folder, so that load has to run first.
            projectileWeaponComponent1.shootSound = golden_luger_shot_sound;
            projectileWeaponComponent1.shootParticlePrefab = bolter_particle;
            projectileWeaponComponent1.projectileModelPrefab = AMR_bullet_model;
            projectileWeaponComponent1.projectileParticlePrefab = golden_luger_particle;
            // projectileLoopSound is set to null explicitly in all three projectile blocks.
            projectileWeaponComponent1.projectileLoopSound = null;
            projectileWeaponComponent1.impactParticlePrefab = AMR_impact_particle;
            projectileWeaponComponent1.impactSound = AMR_impact_sound;
            // Impact and explosion damage are separate pairs: 500 and 50 on a direct hit, and 90
            // and 20 within the 5.0 radius. All three projectile weapons use the same values.
            projectileWeaponComponent1.impactDamagePlayer = 500;
            projectileWeaponComponent1.impactDamageEntity = 50;
            projectileWeaponComponent1.explosionRadius = 5.0f;
            projectileWeaponComponent1.explosionDamagePlayer = 90;
            projectileWeaponComponent1.explosionDamageEntity = 20;
            // This weapon uses tracking range 15 with strength 5. myItem24 sets both to 0, and
            // myItem25 sets both to 20.
            projectileWeaponComponent1.trackingRange = 15f;
            projectileWeaponComponent1.trackingStrength = 5.0f;
            Transform exit_point_23 = myItem23.spawnPrefab.transform.Find("BarrelTip");
            projectileWeaponComponent1.barrelLocation = exit_point_23 != null ? exit_point_23 : myItem23.spawnPrefab.transform;

            // Katzen Recoilless
            ProjectileWeaponComponent projectileWeaponComponent2 = myItem24.spawnPrefab.AddComponent<ProjectileWeaponComponent>();
            // sounds
            AudioClip recoilless_impact_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenAMRScrap/KatzenAMRImpactExplosion.mp3");
            // The impact sound on the line above and the impact particle below load the same
            // bundle paths as the myItem23 block. All three projectile weapons therefore use one
            // impact sound and one impact particle asset, and replacing those two files changes
            // every one of them. Only the launch sound comes from this item's own folder.
            AudioClip recoilless_launch_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenRecoillessScrap/KatzenRecoillessLaunchSound.mp3");
            // particles
            GameObject recoilless_impact_particle = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenAMRScrap/KatzenAMRImpactParticle.prefab");
            // models
            GameObject recoilless_bullet_model = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenRecoillessScrap/KatzenRecoillessBullet_Model.prefab");

            projectileWeaponComponent2.ammo = 2;
            projectileWeaponComponent2.fireCooldown = 1.5f;
            // A speed of 200 is ten times myItem23's 20. Together with the 0.5 gravity on the next
            // line, this is the only projectile weapon whose values include gravity.
            projectileWeaponComponent2.projectileSpeed = 200f;
            projectileWeaponComponent2.projectileGravity = 0.5f;
            projectileWeaponComponent2.shootSound = recoilless_launch_sound;
            projectileWeaponComponent2.shootParticlePrefab = bolter_particle;
            projectileWeaponComponent2.projectileModelPrefab = recoilless_bullet_model;
            projectileWeaponComponent2.projectileParticlePrefab = golden_luger_particle;
            projectileWeaponComponent2.projectileLoopSound = null;
            projectileWeaponComponent2.impactParticlePrefab = recoilless_impact_particle;
            projectileWeaponComponent2.impactSound = recoilless_impact_sound;
            projectileWeaponComponent2.impactDamagePlayer = 500;
            projectileWeaponComponent2.impactDamageEntity = 50;
            projectileWeaponComponent2.explosionRadius = 5.0f;
            projectileWeaponComponent2.explosionDamagePlayer = 90;
            projectileWeaponComponent2.explosionDamageEntity = 20;
            // Both tracking fields are 0 for this weapon, unlike the other two projectile weapons.
            projectileWeaponComponent2.trackingRange = 0f;
            projectileWeaponComponent2.trackingStrength = 0f;
            Transform exit_point_24 = myItem24.spawnPrefab.transform.Find("BarrelTip");
            projectileWeaponComponent2.barrelLocation = exit_point_24 != null ? exit_point_24 : myItem24.spawnPrefab.transform;

            // Katzen Spear
            ProjectileWeaponComponent projectileWeaponComponent3 = myItem25.spawnPrefab.AddComponent<ProjectileWeaponComponent>();
            // sounds
            AudioClip spear_impact_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenAMRScrap/KatzenAMRImpactExplosion.mp3");
            // As with myItem24, the impact assets are loaded from the myItem23 folder paths. The
            // launch sound and the missile model are this item's own.
            AudioClip spear_launch_sound = MyAssetBundle.LoadAsset<AudioClip>("Assets/KatzenSpearScrap/KatzenSpearMissileLaunchSound.mp3");
            // particles
            GameObject spear_impact_particle = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenAMRScrap/KatzenAMRImpactParticle.prefab");
            // models
            GameObject spear_bullet_model = MyAssetBundle.LoadAsset<GameObject>("Assets/KatzenSpearScrap/KatzenSpearMissile_Model.prefab");

            projectileWeaponComponent3.ammo = 2;
            projectileWeaponComponent3.fireCooldown = 1.5f;
            // A speed of 100 lies between the other two projectile weapons, 20 for myItem23 and
            // 200 for myItem24.
            projectileWeaponComponent3.projectileSpeed = 100f;
            projectileWeaponComponent3.projectileGravity = 0f;
            projectileWeaponComponent3.shootSound = spear_launch_sound;
            projectileWeaponComponent3.shootParticlePrefab = bolter_particle;
            projectileWeaponComponent3.projectileModelPrefab = spear_bullet_model;
            projectileWeaponComponent3.projectileParticlePrefab = golden_luger_particle;
            projectileWeaponComponent3.projectileLoopSound = null;
            projectileWeaponComponent3.impactParticlePrefab = spear_impact_particle;
            projectileWeaponComponent3.impactSound = spear_impact_sound;
            projectileWeaponComponent3.impactDamagePlayer = 500;
            projectileWeaponComponent3.impactDamageEntity = 50;
            projectileWeaponComponent3.explosionRadius = 5.0f;
            projectileWeaponComponent3.explosionDamagePlayer = 90;
            projectileWeaponComponent3.explosionDamageEntity = 20;
            // These are the highest tracking values of the three: range 20 and strength 20,
            // against 15 and 5 for myItem23 and 0 for myItem24.
            projectileWeaponComponent3.trackingRange = 20f;
            projectileWeaponComponent3.trackingStrength = 20f;
            Transform exit_point_25 = myItem25.spawnPrefab.transform.Find("BarrelTip");
            projectileWeaponComponent3.barrelLocation = exit_point_25 != null ? exit_point_25 : myItem25.spawnPrefab.transform;

            // Register items as networks
            NetworkPrefabs.RegisterNetworkPrefab(myItem1.spawnPrefab);
            // Registration runs only after every component has been added, so the prefabs handed
            // to LethalLib already carry their components and values. All twenty-four loaded items
            // are registered, in numeric order except that myItem24 comes before myItem23.
            NetworkPrefabs.RegisterNetworkPrefab(myItem2.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem3.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem4.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem5.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem6.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem7.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem9.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem10.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem11.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem12.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem13.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem14.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem15.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem16.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem17.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem18.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem19.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem20.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem21.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem22.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem24.spawnPrefab);
            NetworkPrefabs.RegisterNetworkPrefab(myItem23.spawnPrefab);
            // A new item needs a registration line here as well as its own DefineItem call below.
            // The two lists currently cover the same twenty-four items.
            NetworkPrefabs.RegisterNetworkPrefab(myItem25.spawnPrefab);

            // Item keys must be unique within the "melmetec" namespace. Renaming one makes it a
            // different item for DawnLib.
            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "laurentscrap"), myItem1, builder =>
            {
                // DefineScrap marks the item as scrap, and the nested SetWeights callback sets its
                // spawn weight. Every definition below repeats this same three-level builder
                // shape, with only the key, the item and the weight changing.
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        // 100 is the weight of every item without a weapon component, including
                        // myItem5 and myItem6, which only carry damage-reduction components.
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "goldmacronscrap"), myItem2, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "lorisfigurinescrap"), myItem3, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "meopaskullscrap"), myItem4, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            // myItem5's definition is the same as the plain items' because its damage-reduction
            // component is already attached to the prefab, so nothing extra is passed here.
            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "katzenhelmetscrap"), myItem5, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "medievalshieldscrap"), myItem6, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "loriskatanascrap"), myItem7, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "goldenlugerscrap"), myItem9, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        // Weapon items use 50, half the 100 given to the rest. All nine items with
                        // weapon components get this value, and no other item does.
                        weightBuilder.SetGlobalWeight(50);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "cromwellheadscrap"), myItem10, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "katzenrailgunscrap"), myItem11, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(50);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "katzenflamethrowerscrap"), myItem12, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(50);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "katzenlaserscrap"), myItem13, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(50);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "katzenbolterscrap"), myItem14, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(50);
                    });
                });
            });

            // Each key, this one included, must stay exactly as written; keys don't all follow the
            // same suffix pattern, so check a key before using one as a template.
            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "katzenheavyflamethrower"), myItem15, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(50);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "pimoussebustscrap"), myItem16, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "bluechickenscrap"), myItem17, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "lostgourdscrap"), myItem18, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "forestplushiescrap"), myItem19, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "sonicplushiescrap"), myItem20, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "petainplatescrap"), myItem21, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "blahajplushiescrap"), myItem22, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(100);
                    });
                });
            });

            // The three projectile weapons are the last three definitions, each with the weapon
            // weight of 50.
            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "katzenamrscrap"), myItem23, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(50);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "katzenrecoillessscrap"), myItem24, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(50);
                    });
                });
            });

            DawnLib.DefineItem(NamespacedKey<DawnItemInfo>.From("melmetec", "katzenspearscrap"), myItem25, builder =>
            {
                builder.DefineScrap(scrapBuilder =>
                {
                    scrapBuilder.SetWeights(weightBuilder =>
                    {
                        weightBuilder.SetGlobalWeight(50);
                    });
                });
            });

            // This is reached only if every load, registration and definition above finished
            // without throwing. If it is missing from the log, Awake stopped somewhere earlier.
            Logger.LogInfo("TelviTor finished loading!");
        }
    }
}
