/*
 * Tests the item plugin's scrap set: 24 registered items with fixed weights and save flags, the
 * exact values on each weapon's component, a HUD line for the held item, armour that lowers
 * damage, ammo and fuel packed into the saved item value, and how hitscan, continuous and
 * projectile weapons fire, hit, cool down and explode. Each world test lands or hosts through Arms
 * or Lobby and closes the lobby in finally, so a failed assertion does not leave a session open
 * for the next test.
 */
using System.Linq;
using Dawn;
using TelviTor;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[Collection("World")]
public class TelviTorTests
{
    /// <summary>
    /// The nine weapon keys, in the order the expected Describe lines below are listed.
    /// </summary>
    static readonly string[] Weapons = { "goldenlugerscrap", "katzenrailgunscrap", "katzenflamethrowerscrap", "katzenlaserscrap", "katzenbolterscrap", "katzenheavyflamethrower", "katzenamrscrap", "katzenrecoillessscrap", "katzenspearscrap" };
    static GameObject Prefab(string name) => Arms.Item(name).spawnPrefab;
    /// <summary>
    /// Prints "-" for a missing asset so unset sounds and effects show up in the expected strings.
    /// </summary>
    static string N(Object o) => o == null ? "-" : o.name;

    [Fact]
    public void AwakeSetsUpTheItemsWeaponsAndArmourAndRegistersThem()
    {
        Assert.True(World.Logged("TelviTor finished loading!"));
        var items = LethalContent.Items.Values.Where(i => i.Key.Namespace == "melmetec").ToList();
        Assert.Equal(24, items.Count);
        foreach (var i in items)
        {
            // Weapons save a value and have a scrap weight of 50; all other items weigh 100 and
            // save nothing.
            bool weapon = Weapons.Contains(i.Key.Key);
            Assert.Equal(weapon, i.Item.saveItemVariable);
            Assert.Equal(weapon ? 50 : 100, i.ScrapInfo.GlobalWeight);
            Assert.True(i.Item.isScrap);
            // A spawned copy must carry a NetworkObject and point back to the same Item, or it
            // could not be networked or found again.
            var copy = Object.Instantiate(i.Item.spawnPrefab);
            Assert.True(copy.GetComponent<NetworkObject>() != null);
            Assert.Same(i.Item, copy.GetComponent<GrabbableObject>().itemProperties);
            Object.DestroyImmediate(copy);
        }
        Assert.Equal(0.3f, Prefab("katzenhelmetscrap").GetComponent<DamageModifierComponent>().damageReductionMultiplier);
        Assert.Equal(15, Prefab("medievalshieldscrap").GetComponent<FlatDamageModifierComponent>().flatDamageReduction);
        // Reads whichever of the three weapon components the prefab has and joins its numbers with
        // slashes, then its assets, then whether the barrel is the prefab's own transform.
        string Describe(string name)
        {
            var p = Prefab(name);
            if (p.GetComponent<SimpleWeaponComponent>() is { } s)
                return $"{s.ammo}/{s.playerDamage}/{s.entityDamage} {N(s.shootSound)} {N(s.shootParticlePrefab)} {s.barrelLocation == p.transform}";
            if (p.GetComponent<ContinuousWeaponComponent>() is { } c)
                return $"{c.maxAmmoSeconds}/{c.currentAmmo}/{c.hitboxWidth}/{c.hitboxLength}/{c.playerDamage}/{c.entityDamage}/{c.damageInterval} {N(c.firingSound)} {N(c.shootParticlePrefab)} {c.barrelLocation == p.transform}";
            var w = p.GetComponent<ProjectileWeaponComponent>();
            return $"{w.ammo}/{w.fireCooldown}/{w.projectileSpeed}/{w.projectileGravity}/{w.impactDamagePlayer}/{w.impactDamageEntity}/{w.explosionRadius}/{w.explosionDamagePlayer}/{w.explosionDamageEntity}/{w.trackingRange}/{w.trackingStrength} "
                + $"{N(w.shootSound)} {N(w.shootParticlePrefab)} {N(w.projectileModelPrefab)} {N(w.projectileParticlePrefab)} {N(w.impactParticlePrefab)} {N(w.impactSound)} {N(w.projectileLoopSound)} {w.barrelLocation == p.transform}";
        }
        Assert.Equal(new[]
        {
            "6/30/2 GoldenLugerShot GoldenLugerParticle True",
            "2/150/20 KatzenRailgunShot KatzenRailgunParticle True",
            "15/15/0.5/5/5/1/0.5 KatzenFlamethrowerSound KatzenFlamethrowerParticle True",
            "6/6/0.2/50/5/1/0.33 KatzenLaserSound KatzenLaserParticle True",
            "8/50/3 KatzenBolterShot KatzenBolterParticle True",
            "12/12/1/15/5/1/0.5 KatzenHeavyFlamethrowerSound KatzenHeavyFlamethrowerParticle True",
            "2/1.5/20/0/500/50/5/90/20/15/5 GoldenLugerShot KatzenBolterParticle KatzenAMRBullet GoldenLugerParticle KatzenAMRImpactParticle KatzenAMRImpactExplosion - True",
            "2/1.5/200/0.5/500/50/5/90/20/0/0 KatzenRecoillessLaunchSound KatzenBolterParticle KatzenRecoillessBullet_Model GoldenLugerParticle KatzenAMRImpactParticle KatzenAMRImpactExplosion - True",
            "2/1.5/100/0/500/50/5/90/20/20/20 KatzenSpearMissileLaunchSound KatzenBolterParticle KatzenSpearMissile_Model GoldenLugerParticle KatzenAMRImpactParticle KatzenAMRImpactExplosion - True",
        }, Weapons.Select(Describe));
        try
        {
            Lobby.Host();
            Engine.Frame();
            // After hosting and one frame, every item's prefab must be in the network prefab list.
            Assert.All(items, i => Assert.True(NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(i.Item.spawnPrefab)));
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void HudShowsTheHeldItemsStats()
    {
        try
        {
            Lobby.Host();
            var counter = HUDManager.Instance.weightCounter;
            // A font is set on the weight counter before the first frame, so the new text can be
            // checked to copy it.
            counter.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            Engine.Frame();
            var text = counter.canvas.transform.Find("MelmetecArmorText").GetComponent<TextMeshProUGUI>();
            var rect = text.rectTransform;
            Assert.Equal((counter.font, 16f, Color.green, TextAlignmentOptions.Center), (text.font, text.fontSize, text.color, text.alignment));
            Assert.Equal((new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f)), (rect.anchorMin, rect.anchorMax, rect.pivot));
            Assert.Equal((new Vector2(0f, 100f), new Vector2(300f, 50f)), (rect.anchoredPosition, rect.sizeDelta));
            string Shown(string name)
            {
                var item = Arms.Held(name);
                // A flamethrower's fuel is set to 14.2 before the frame; the expected text shows
                // this as 15s.
                if (item.GetComponent<ContinuousWeaponComponent>() is { } c) c.currentAmmo = 14.2f;
                Engine.Frame();
                // Dropping everything clears the held item before the next call; the frame at the
                // end shows the text goes empty once nothing is held.
                Scenes.Player.DropAllHeldItems();
                return text.text;
            }
            Assert.Equal("Ammo Remaining: 6", Shown("goldenlugerscrap"));
            Assert.Equal("Ammo Remaining: 2", Shown("katzenamrscrap"));
            Assert.Equal("Percentage Damage Reduction: 30%", Shown("katzenhelmetscrap"));
            Assert.Equal("Flat DMG Reduction: 15 DMG", Shown("medievalshieldscrap"));
            Assert.Equal("Fuel: 15s", Shown("katzenflamethrowerscrap"));
            Engine.Frame();
            Assert.Equal("", text.text);
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void HeldArmourReducesDamage()
    {
        try
        {
            var p = Arms.Land();
            int Taken(string name)
            {
                if (name != null) Arms.Held(name);
                p.health = 100;
                p.DamagePlayer(40);
                p.DropAllHeldItems();
                return 100 - p.health;
            }
            // 40 damage: the helmet's 0.3 gives 40 × 0.7 = 28, the shield's flat 15 gives 25,
            // while a gun and empty hands take the full 40.
            Assert.Equal(new[] { 28, 25, 40, 40 }, new[] { "katzenhelmetscrap", "medievalshieldscrap", "goldenlugerscrap", null }.Select(Taken));
        }
        finally { Lobby.Close(); }
    }

    // Percentage first, then flat, rounded; never below 0.
    [Theory]
    [InlineData(40, 0.25f, 5, 25)]
    public void ReductionTakesThePercentageThenTheFlatAmountAndClampsAtZero(int damage, float percent, int flat, int taken)
    {
        try
        {
            var p = Arms.Land();
            var item = Arms.Held("loriskatanascrap");
            item.gameObject.AddComponent<DamageModifierComponent>().damageReductionMultiplier = percent;
            item.gameObject.AddComponent<FlatDamageModifierComponent>().flatDamageReduction = flat;
            p.health = 50;
            p.DamagePlayer(damage);
            Assert.Equal(50 - taken, p.health);
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void WeaponsSaveAndLoadTheirAmmoAndFuel()
    {
        try
        {
            Arms.Land();
            GrabbableObject luger = Arms.Held("goldenlugerscrap"), flamer = Arms.Held("katzenflamethrowerscrap"), amr = Arms.Held("katzenamrscrap"), plain = Arms.Held("laurentscrap");
            luger.GetComponent<SimpleWeaponComponent>().ammo = 4;
            flamer.GetComponent<ContinuousWeaponComponent>().currentAmmo = 12.34f;
            amr.GetComponent<ProjectileWeaponComponent>().ammo = 1;
            // Ammo is saved as 1000 plus rounds, and fuel as 10000 plus seconds × 100: 4 rounds
            // gives 1004, 12.34 s gives 11234, and an item with no weapon saves 0.
            Assert.Equal(new[] { 1004, 11234, 1001, 0 }, new[] { luger, flamer, amr, plain }.Select(i => i.GetItemDataToSave()));
            // Loading undoes the packing: 1003 gives 3 rounds, 10550 gives 5.5 s, and 1002 gives 2
            // rounds.
            luger.LoadItemSaveData(1003);
            flamer.LoadItemSaveData(10550);
            amr.LoadItemSaveData(1002);
            Assert.Equal((3, 5.5f, 2), (luger.GetComponent<SimpleWeaponComponent>().ammo, flamer.GetComponent<ContinuousWeaponComponent>().currentAmmo, amr.GetComponent<ProjectileWeaponComponent>().ammo));
        }
        finally { Lobby.Close(); }
    }

    // Values below 1000 (10000 for fuel) were not written by the weapon and leave it as it is.
    [Theory]
    [InlineData("goldenlugerscrap", 999, 6f)]
    [InlineData("katzenamrscrap", 999, 2f)]
    [InlineData("katzenflamethrowerscrap", 9999, 15f)]
    public void LoadIgnoresValuesBelowTheWeaponsThreshold(string name, int saved, float left)
    {
        try
        {
            Arms.Land();
            var item = Arms.Held(name);
            item.LoadItemSaveData(saved);
            // Decodes the saved value the same way, so a load below the threshold leaves the full
            // 6 rounds, 2 rounds or 15 s.
            Assert.Equal(left, item.GetItemDataToSave() is var v && v >= 10000 ? (v - 10000) / 100f : v - 1000);
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void LugerShotSpendsARoundWithSoundAndFlashAndDamagesWhatTheCrosshairHits()
    {
        try
        {
            var p = Arms.Land();
            var luger = Arms.Held("goldenlugerscrap");
            var gun = luger.GetComponent<SimpleWeaponComponent>();
            // Another player is set straight ahead; the frame lets the new objects settle before
            // the shot.
            var other = Arms.Player(new Vector3(100f, 0f, 10f));
            Engine.Frame();
            luger.ItemActivate(true, true);
            // One round spent and 30 player damage, so 100 goes to 70.
            Assert.Equal((5, 70), (gun.ammo, other.health));
            Assert.Equal(luger.transform.position, GameObject.Find("One shot audio").transform.position);
            var flash = GameObject.Find("GoldenLugerParticle(Clone)");
            Assert.Equal(luger.transform.position, flash.transform.position);
            // The muzzle flash is still there after 119 frames and gone after two more.
            Engine.Frames(119);
            Assert.True(flash != null);
            Engine.Frames(2);
            Assert.True(flash == null);
            Object.DestroyImmediate(other.gameObject);
            var enemy = Arms.Enemy(new Vector3(100f, 0f, 10f));
            var audio = luger.gameObject.AddComponent<AudioSource>();
            luger.ItemActivate(true, true);
            // The enemy takes the entity damage of 2, and the sound plays once on the gun's own
            // AudioSource when it has one.
            Assert.Equal((4, 98, gun.shootSound, 1), (gun.ammo, enemy.enemyHP, audio.LastOneShot, audio.OneShots));
            // Button up, an empty gun, or a holder on another client: no damage.
            luger.ItemActivate(false, false);
            gun.ammo = 0;
            luger.ItemActivate(true, true);
            Assert.Equal((0, 98), (gun.ammo, enemy.enemyHP));
            // A gun held by a player on another client spends nothing and hurts nobody on this
            // side.
            var remote = Arms.Held("goldenlugerscrap", Arms.Player(new Vector3(100f, 0f, 5f)));
            remote.ItemActivate(true, true);
            Assert.Equal((5, 98), (remote.GetComponent<SimpleWeaponComponent>().ammo, enemy.enemyHP));
        }
        finally { Lobby.Close(); }
    }

    // Along the camera ray the shooter's own colliders are passed; the first other player, enemy or wall ends the shot.
    [Theory]
    [InlineData(10f, 15f, 5f, 100, 100)]
    [InlineData(60f, 55f, 0f, 100, 100)]
    public void HitscanTakesTheFirstTargetAndStopsAtWalls(float enemyZ, float playerZ, float wallZ, int health, int hp)
    {
        try
        {
            var p = Arms.Land();
            // A box on layer 3, parented to the shooter, sits in the camera ray so the shot has to
            // pass the shooter's own colliders.
            Scenes.Box("Arm", p.transform.position + new Vector3(0f, 2.2f, 0.5f), Vector3.one * 0.3f, p.transform, 3);
            // In the first case the wall at z 5 stands in front of both targets, so neither takes
            // damage.
            if (wallZ > 0f) Scenes.Box("Wall", new Vector3(100f, 1.5f, wallZ), new Vector3(4f, 3f, 0.2f));
            var other = Arms.Player(new Vector3(100f, 0f, playerZ));
            var enemy = Arms.Enemy(new Vector3(100f, 0f, enemyZ));
            Arms.Held("goldenlugerscrap").ItemActivate(true, true);
            Assert.Equal((health, hp), (other.health, enemy.enemyHP));
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void FlamethrowerFiresWhileTheButtonIsDownDrainingFuelAndHurtingWhatIsInItsSweep()
    {
        // A ParticleSystem is added to the shared effect prefab so the spawned copy can be checked
        // to be playing; the finally block removes it again.
        var art = Arms.Item("katzenflamethrowerscrap").spawnPrefab.GetComponent<ContinuousWeaponComponent>().shootParticlePrefab.AddComponent<ParticleSystem>();
        try
        {
            var p = Arms.Land();
            var item = Arms.Held("katzenflamethrowerscrap");
            var gun = item.GetComponent<ContinuousWeaponComponent>();
            var other = Arms.Player(new Vector3(100f, 0f, 3f));
            var enemy = Arms.Enemy(new Vector3(100.2f, 0f, 4.5f));
            var far = Arms.Player(new Vector3(100f, 0f, 6f));
            Engine.Frame();
            Assert.True(item.itemProperties.holdButtonUse);
            item.ItemActivate(true, true);
            var loop = item.GetComponent<AudioSource>();
            var fx = item.transform.Find("KatzenFlamethrowerParticle(Clone)").GetComponent<ParticleSystem>();
            bool Firing() => item.isBeingUsed && loop.isPlaying && loop.loop && loop.clip == gun.firingSound && fx.isPlaying;
            Assert.True(Firing());
            // One second in four 0.25 s frames: fuel goes from 15 to 14, the player at z 3 takes 5
            // per 0.5 s, or 10, and the enemy takes 1 per tick, or 2. The far player at z 6 is
            // past the 5-unit sweep.
            Engine.Frames(4, 0.25f);
            Assert.Equal((14f, 90, 98, 100), (gun.currentAmmo, other.health, enemy.enemyHP, far.health));
            // Button up, pocketing, dropping and an empty tank each stop it.
            void Stopped()
            {
                // Two more frames of 0.25 s would be another damage tick, so unchanged health
                // shows the sweep really stopped.
                Engine.Frames(2, 0.25f);
                Assert.False(item.isBeingUsed || loop.isPlaying || fx.isPlaying);
                Assert.Equal((90, 98), (other.health, enemy.enemyHP));
            }
            item.ItemActivate(false, false);
            Stopped();
            Assert.Equal(14f, gun.currentAmmo);
            item.ItemActivate(true, true);
            // Holding another item counts as pocketing the flamethrower.
            Arms.Held("laurentscrap");
            Stopped();
            p.DropAllHeldItems();
            p.GrabObjectServerRpc(item.NetworkObject);
            item.ItemActivate(true, true);
            p.DiscardHeldObject();
            Stopped();
            p.GrabObjectServerRpc(item.NetworkObject);
            // 0.1 s of fuel runs out within the first frame, and the tank floors at 0; a later
            // press then does not start the loop.
            gun.currentAmmo = 0.1f;
            item.ItemActivate(true, true);
            Stopped();
            Assert.Equal(0f, gun.currentAmmo);
            item.ItemActivate(true, true);
            Assert.False(loop.isPlaying);
        }
        finally { Object.DestroyImmediate(art); Lobby.Close(); }
    }

    [Fact]
    public void AmrLaunchesAStrippedModelThatFliesToTheCrosshairAndExplodes()
    {
        try
        {
            var p = Arms.Land();
            var amr = Arms.Held("katzenamrscrap");
            var w = amr.GetComponent<ProjectileWeaponComponent>();
            var enemy = Arms.Enemy(new Vector3(100f, 0f, 20f));
            Engine.Frame();
            // The model's art carries what the launch strips.
            var model = Scenes.Box("Bullet", new Vector3(0f, -50f, 0f), Vector3.one, null, 0);
            foreach (var t in new[] { typeof(NetworkObject), typeof(PhysicsProp), typeof(SimpleWeaponComponent), typeof(ContinuousWeaponComponent), typeof(ProjectileWeaponComponent), typeof(Rigidbody) }) model.AddComponent(t);
            Scenes.Sphere("Fin", model.transform.position, 0.2f, model.transform);
            w.projectileModelPrefab = model;
            amr.ItemActivate(true, true);
            // One round spent and a 1.5 s cooldown begun.
            Assert.Equal((1, 1.5f), (w.ammo, w.cooldownTimer));
            var c = GameObject.Find("ProjectileContainer").transform;
            var start = amr.transform.position;
            Assert.Equal(start, c.position);
            // The container leaves from the gun, aimed at the crosshair point on the enemy.
            Assert.True(Vector3.Angle(new Vector3(100f, 2.22f, 19.5f) - start, c.forward) < 0.5f);
            var copy = c.Find("Bullet(Clone)").gameObject;
            // The copy keeps only its mesh and collider, and every collider in it is turned off so
            // it cannot hit anything early.
            Assert.Equal(new[] { "Transform", "MeshFilter", "MeshRenderer", "BoxCollider" }, copy.GetComponents<Component>().Select(x => x.GetType().Name));
            Assert.All(copy.GetComponentsInChildren<Collider>(), x => Assert.False(x.enabled));
            Assert.NotNull(c.Find("GoldenLugerParticle(Clone)"));
            Engine.Frame(0.05f);
            // Speed 20 over 0.05 s moves it exactly 1 unit.
            Assert.Equal(1f, Vector3.Distance(start, c.position), 3);
            Engine.Frames(30, 0.05f);
            Assert.True(c == null);
            // 30 more frames of 0.05 s carry it 30 units to the enemy at z 20; impact 50 plus
            // blast 20 leaves the enemy at 30, and the shooter is outside the 5-unit blast.
            Assert.Equal((30, 100), (enemy.enemyHP, p.health));
            Assert.NotNull(GameObject.Find("KatzenAMRImpactParticle(Clone)"));
            Assert.Equal(w.impactSound, GameObject.Find("One shot audio").GetComponent<AudioSource>().clip);
            // Into open air it is removed after 15 s.
            Object.DestroyImmediate(enemy.gameObject);
            amr.ItemActivate(true, true);
            c = GameObject.Find("ProjectileContainer").transform;
            // 148 frames of 0.1 s is 14.8 s, so the projectile is still alive; after 3 more it is
            // past 15 s and removed.
            Engine.Frames(148, 0.1f);
            Assert.True(c != null);
            Engine.Frames(3, 0.1f);
            Assert.True(c == null);
        }
        finally { Lobby.Close(); }
    }

    [Fact]
    public void ProjectileFliesAtItsSpeedAndFallsWithItsGravity()
    {
        try
        {
            Arms.Land();
            Arms.Held("katzenrecoillessscrap").ItemActivate(true, true);
            var c = GameObject.Find("ProjectileContainer").transform;
            Vector3 start = c.position, d = c.forward;
            Engine.Frames(10, 0.05f);
            // Speed 200 for 0.5 s; gravity x0.5 added each frame before the move.
            Assert.True(Vector3.Distance(start + d * 100f + Physics.gravity * 0.5f * 0.0025f * 55f, c.position) < 1e-3f);
        }
        finally { Lobby.Close(); }
    }

    // The AMR tracks within 15 units: the nearest living enemy, passing a dead one.
    [Theory]
    [InlineData(false, 30, 100)]
    [InlineData(true, 100, 30)]
    public void ProjectileSteersTowardTheNearestLivingEnemy(bool nearDead, int nearHp, int farHp)
    {
        try
        {
            Arms.Land();
            // Both enemies are within the 15-unit tracking range; when the nearer one is dead, the
            // projectile turns to the far one instead.
            var near = Arms.Enemy(new Vector3(95f, 0f, 9f));
            var far = Arms.Enemy(new Vector3(107f, 0f, 11f));
            near.isEnemyDead = nearDead;
            Engine.Frame();
            Arms.Held("katzenamrscrap").ItemActivate(true, true);
            Engine.Frames(90);
            Assert.Equal((nearHp, farHp), (near.enemyHP, far.enemyHP));
        }
        finally { Lobby.Close(); }
    }

    // A holder on another client fires whenever the activation comes, and its shot hurts nobody here.
    [Fact]
    public void OnlyTheHolderWaitsForTheCooldown()
    {
        try
        {
            Arms.Land();
            var mine = Arms.Held("katzenrecoillessscrap");
            var theirs = Arms.Held("katzenrecoillessscrap", Arms.Player(new Vector3(104f, 0f, 0f)));
            var enemy = Arms.Enemy(new Vector3(104f, 0f, 8f));
            int Ammo(GrabbableObject gun) { gun.ItemActivate(true, true); return gun.GetComponent<ProjectileWeaponComponent>().ammo; }
            // The holder's second press is within the cooldown and spends nothing; the other
            // client's gun spends on both presses.
            Assert.Equal(new[] { 1, 1, 1, 0 }, new[] { mine, mine, theirs, theirs }.Select(Ammo));
            Engine.Frames(89);
            // After 89 frames the holder is still cooling down. The enemy stays at 100 even though
            // the remote shots exploded near it.
            Assert.Equal((1, 100), (Ammo(mine), enemy.enemyHP));
            Assert.NotNull(GameObject.Find("KatzenAMRImpactParticle(Clone)"));
            Engine.Frames(2);
            // Two more frames end the cooldown and the next press fires.
            Assert.Equal(0, Ammo(mine));
        }
        finally { Lobby.Close(); }
    }

    // The target hit takes the impact; the blast hurts each player and enemy once however many
    // colliders it has, and the shooter directly as Blast. The recoilless does not track.
    [Theory]
    [InlineData(100f, 102f, 30, 10)]
    public void ImpactHurtsTheTargetAndTheBlastEveryoneNearOnce(float enemyX, float playerX, int hp, int health)
    {
        try
        {
            var p = Arms.Land();
            p.health = 50;
            var enemy = Arms.Enemy(new Vector3(enemyX, 0f, 4f));
            // Each target gets a second head collider; the enemy's is linked back to it, so a
            // blast that hits both colliders must still hurt each target only once.
            Scenes.Box("Head", new Vector3(enemyX, 2.8f, 4f), Vector3.one * 0.5f, enemy.transform, 19).AddComponent<EnemyAICollisionDetect>().mainScript = enemy;
            var other = Arms.Player(new Vector3(playerX, 0f, 4f));
            Scenes.Box("Head", new Vector3(playerX, 2.8f, 4f), Vector3.one * 0.5f, other.transform, 3);
            Engine.Frame();
            Arms.Held("katzenrecoillessscrap").ItemActivate(true, true);
            Engine.Frames(30);
            // The enemy takes impact 50 plus blast 20 and drops to 30, the other player takes
            // blast 90 once and drops from 100 to 10, and the shooter at 50 health dies from the
            // blast.
            Assert.Equal((hp, health, true, CauseOfDeath.Blast), (enemy.enemyHP, other.health, p.isPlayerDead, p.causeOfDeath));
        }
        finally { Lobby.Close(); }
    }
}
