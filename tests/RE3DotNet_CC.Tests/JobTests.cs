/*
 * Drives the plug-in end to end. Each test starts its own GameRun, sends job requests over the TCP
 * link through _run.Request or _run.App, advances game frames, and then reads the world or the
 * response statuses. Timed jobs go through AssertStartsAndFinishes, which checks the start reply
 * and runs the checks made while the effect is active. It then frames until the matching FINISHED
 * response arrives and runs the checks made after the effect. The expected numbers follow from a
 * player at 1200 of 1200 hit points and three enemies at 600, 600 and 1000. Test parallelization
 * is off for the assembly because static state such as PluginHost.Log and the Logger switch is
 * changed by some tests.
 */
using Host;
using RE3DotNet_CC;
using REFrameworkNET;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RE3DotNet_CC.Tests;

/// <summary>
/// One test a job: the plug-in loaded as REFramework.NET loads it, requests from the Crowd Control
/// app stand-in over TCP, the game stand-in's state checked after.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own run and world; Dispose
    /// tears the run down afterwards.
    /// </summary>
    private readonly GameRun _run = GameRun.Start();

    private RE3.GameWorld World => _run.World;

    public void Dispose() => _run.Dispose();

    /// <summary>
    /// Returns only the status code of the reply; the duration defaults to 0 for instant jobs.
    /// </summary>
    private int Status(string code, int duration = 0) => _run.Request(code, duration).Status;

    /// <summary>
    /// Requests the job for 300 ms and expects RESULT_OK with all 300 ms remaining. It then runs
    /// the checks made while the effect is active and frames for up to five seconds until a
    /// response with the same Id reports RESULT_FINISHED. A null result means the job never ended
    /// and fails the test.
    /// </summary>
    private void AssertStartsAndFinishes(string code, Action whileRunning, Action afterEnd)
    {
        var started = _run.Request(code, 300);
        Assert.Equal(CCResponse.RESULT_OK, started.Status);
        Assert.Equal(300, started.TimeRemaining);
        whileRunning();
        Assert.NotNull(_run.FramesUntil(r => r.Id == started.Id && r.Status == CCResponse.RESULT_FINISHED, null, TimeSpan.FromSeconds(5)));
        afterEnd();
    }

    [Fact]
    public void Heal_AddsAQuarterOfMaxHealth_AndRetriesAtFullHealth()
    {
        // The world starts at full health, so heal has nothing to add and asks to be retried.
        Assert.Equal(CCResponse.RESULT_RETRY, Status("heal"));
        World.PlayerHitPoint.CurrentHitPoint = 600;
        // A heal adds a quarter of the 1200 maximum: 600 + 300 = 900.
        Assert.Equal(CCResponse.RESULT_OK, Status("heal"));
        Assert.Equal(900, World.PlayerHitPoint.CurrentHitPoint);
    }

    [Fact]
    public void HurtAndDamage_TakeAQuarter_OrLeaveOne_AndRetryWhenTooLow()
    {
        // Hurt takes a quarter of the maximum: 1200 − 300 = 900.
        Assert.Equal(CCResponse.RESULT_OK, Status("hurt"));
        Assert.Equal(900, World.PlayerHitPoint.CurrentHitPoint);
        World.PlayerHitPoint.CurrentHitPoint = 200;
        // 200 − 300 would fall below one, so damage stops at 1 instead of killing.
        Assert.Equal(CCResponse.RESULT_OK, Status("damage"));
        Assert.Equal(1, World.PlayerHitPoint.CurrentHitPoint);
        // At 1 hit point there is nothing left to take, so hurt retries and health stays at 1.
        Assert.Equal(CCResponse.RESULT_RETRY, Status("hurt"));
        Assert.Equal(1, World.PlayerHitPoint.CurrentHitPoint);
    }

    [Fact]
    public void Kill_KillsThePlayer()
    {
        Assert.Equal(CCResponse.RESULT_OK, Status("kill"));
        Assert.True(World.PlayerHitPoint.IsDead);
    }

    [Fact]
    public void Ohko_LeavesOneHitPoint_ThenGivesTheHealthBack()
    {
        // Health is pinned at 1 while the effect runs, and the 1000 held at the start comes back
        // once it finishes.
        World.PlayerHitPoint.CurrentHitPoint = 1000;
        AssertStartsAndFinishes("ohko",
            () => Assert.Equal(1, World.PlayerHitPoint.CurrentHitPoint),
            () => Assert.Equal(1000, World.PlayerHitPoint.CurrentHitPoint));
    }

    [Fact]
    public void Invul_HoldsHealthAndRefusesHurt_UntilItsTimeRunsOut()
    {
        AssertStartsAndFinishes("invul", () =>
        {
            // The 500 damage is undone by the next frame, leaving 1200, and hurt is refused while
            // invulnerable; after the finish hurt works again.
            World.PlayerHitPoint.addDamage(500);
            _run.Frame();
            Assert.Equal(1200, World.PlayerHitPoint.CurrentHitPoint);
            Assert.Equal(CCResponse.RESULT_RETRY, Status("hurt"));
        }, () => Assert.Equal(CCResponse.RESULT_OK, Status("hurt")));
    }

    [Fact]
    public void Statuses_ApplyAtTheStart_AndClearWhenTheTimeRunsOut()
    {
        // Each status is set when its job starts and cleared when it finishes; the three run one
        // after another because each waits for its own FINISHED.
        AssertStartsAndFinishes("poison", () => Assert.True(World.Condition.IsPoison), () => Assert.False(World.Condition.IsPoison));
        AssertStartsAndFinishes("doping", () => Assert.True(World.Condition.DopingTimer > 0), () => Assert.Equal(0, World.Condition.DopingTimer));
        AssertStartsAndFinishes("burn", () => Assert.True(World.Condition.UserVariablesUpdater.Burn), () => Assert.False(World.Condition.UserVariablesUpdater.Burn));
    }

    [Fact]
    public void EnemyHealthCodes_ChangeEveryEnemy()
    {
        // Damage takes a quarter of each maximum (450, 450, 750). One_hp sets every enemy to 1,
        // and heal adds a quarter back (151, 151, 251). Full heal restores the maximum, and a
        // second full heal finds nothing to do and retries.
        var enemies = World.EnemyManager.ActiveEnemyList;
        Assert.Equal(CCResponse.RESULT_OK, Status("enemy_damage"));
        Assert.Equal(new[] { 450, 450, 750 }, enemies.Select(e => e.HitPoint.CurrentHitPoint));
        Assert.Equal(CCResponse.RESULT_OK, Status("enemy_one_hp"));
        Assert.All(enemies, e => Assert.Equal(1, e.HitPoint.CurrentHitPoint));
        Assert.Equal(CCResponse.RESULT_OK, Status("enemy_heal"));
        Assert.Equal(new[] { 151, 151, 251 }, enemies.Select(e => e.HitPoint.CurrentHitPoint));
        Assert.Equal(CCResponse.RESULT_OK, Status("enemy_full_heal"));
        Assert.Equal(new[] { 600, 600, 1000 }, enemies.Select(e => e.HitPoint.CurrentHitPoint));
        Assert.Equal(CCResponse.RESULT_RETRY, Status("enemy_full_heal"));
    }

    [Fact]
    public void EnemySize_ScalesEnemies_RefusesTheOtherSize_AndRestores()
    {
        // Giant doubles the scale while it runs, tiny is refused while the other size is active,
        // and the scale returns to 1 at the end.
        var enemy = World.EnemyManager.ActiveEnemyList[0].GameObject.Transform;
        AssertStartsAndFinishes("enemy_giant", () =>
        {
            Assert.Equal(2f, enemy.LocalScale.x);
            Assert.Equal(CCResponse.RESULT_RETRY, Status("enemy_tiny"));
        }, () => Assert.Equal(1f, enemy.LocalScale.x));
    }

    [Fact]
    public void EnemySpeed_ChangesMotionSpeed_AndRestores()
    {
        // The enemy's first component is cast to its motion so that the secondary play speed can
        // be read: 0.5 while slowed, 1 afterwards.
        var motion = (via.motion.Motion)World.EnemyManager.ActiveEnemyList[2].GameObject.Components[0];
        AssertStartsAndFinishes("enemy_slow", () => Assert.Equal(0.5f, motion.SecondaryPlaySpeed), () => Assert.Equal(1f, motion.SecondaryPlaySpeed));
    }

    [Fact]
    public void PlayerTiny_ShrinksThePlayerAndLowersTheCamera_ThenRestores()
    {
        AssertStartsAndFinishes("player_tiny", () =>
        {
            // The player scale halves and the camera drops to 0.85, compared to three places;
            // afterwards the scale is back to 1.
            Assert.Equal(0.5f, World.PlayerTransform.LocalScale.x);
            Assert.Equal(0.85f, World.CameraTransform.Position.y, 3);
        }, () => Assert.Equal(1f, World.PlayerTransform.LocalScale.x));
    }

    [Fact]
    public void GiveAmmo_StacksOnAHeldStack_OrTakesANewSlot()
    {
        // The held handgun stack in slot 1 grows to 30. Acid rounds have no stack, so they take
        // the first blank slot, slot 4, as item 38 with 3.
        Assert.Equal(CCResponse.RESULT_OK, Status("give_ammo_handgun"));
        Assert.Equal(30, World.Inventory._Slots[1].Number);
        Assert.Equal(CCResponse.RESULT_OK, Status("give_ammo_acid"));
        Assert.Equal((38, 3), (World.Inventory._Slots[4].ItemID, World.Inventory._Slots[4].Number));
    }

    [Fact]
    public void GiveWeapon_AddsAndEquips_AndRetriesWhenHeld()
    {
        // cqbr is added and equipped as weapon type 31; asking again while it is held retries.
        Assert.Equal(CCResponse.RESULT_OK, Status("give_cqbr"));
        Assert.Equal(31, World.Inventory.MainSlot.WeaponType);
        Assert.Equal(CCResponse.RESULT_RETRY, Status("give_cqbr"));
    }

    [Fact]
    public void TakeAmmo_TakesFromTheStack_AndRetriesWithoutAmmo()
    {
        // Ammo comes off the handgun stack and leaves 0 to 8 rounds; once the slot is cleared
        // there is no ammo and the job retries.
        Assert.Equal(CCResponse.RESULT_OK, Status("take_ammo"));
        Assert.InRange(World.Inventory._Slots[1].Number, 0, 8);
        World.Inventory._Slots[1].clear();
        Assert.Equal(CCResponse.RESULT_RETRY, Status("take_ammo"));
    }

    [Fact]
    public void TakeHealing_TakesOneHealingItem()
    {
        // Of the healing stacks with item IDs 1 and 2, exactly one remains.
        Assert.Equal(CCResponse.RESULT_OK, Status("take_healing"));
        Assert.Single(World.Inventory._Slots, s => s.ItemID is 1 or 2);
    }

    [Fact]
    public void RemoveWeapon_RemovesTheEquippedWeapon_AndRetriesWithNone()
    {
        // The equipped weapon sits in slot 0, which goes blank; with nothing equipped the job
        // retries.
        Assert.Equal(CCResponse.RESULT_OK, Status("remove_weapon"));
        Assert.True(World.Inventory._Slots[0].IsBlank);
        Assert.Equal(CCResponse.RESULT_RETRY, Status("remove_weapon"));
    }

    [Fact]
    public void HealingItems_UpgradeToSprays_ThenDowngradeToGreenHerbs()
    {
        // Slots 2 and 3 hold the healing items. Upgrade turns both to ID 1, a second upgrade has
        // nothing to change, and downgrade turns both to ID 2.
        Assert.Equal(CCResponse.RESULT_OK, Status("upgrade_healing"));
        Assert.Equal(new[] { 1, 1 }, World.Inventory._Slots.Skip(2).Take(2).Select(s => s.ItemID));
        Assert.Equal(CCResponse.RESULT_RETRY, Status("upgrade_healing"));
        Assert.Equal(CCResponse.RESULT_OK, Status("downgrade_healing"));
        Assert.Equal(new[] { 2, 2 }, World.Inventory._Slots.Skip(2).Take(2).Select(s => s.ItemID));
    }

    [Fact]
    public void InvertControls_SwapsKeysAndInvertsTheStick_ForItsDuration()
    {
        // LastInput records one frame's reads: while inverted, W reads as S and every stick vector
        // flips its sign.
        Assert.Equal(CCResponse.RESULT_OK, Status("invert_controls", 300));
        _run.Frame();
        Assert.Equal("W held->S stick (0, 1)->(-0, -1) lstick->(-0, -1) again->(-0, -1) axis->(-0, -1)", World.LastInput);
        // 350 ms passes the 300 ms duration, and two frames later the keys and the stick read
        // unchanged.
        Thread.Sleep(350);
        _run.Frame();
        _run.Frame();
        Assert.Equal("W held->W stick (0, 1)->(0, 1) lstick->(0, 1) again->(0, 1) axis->(0, 1)", World.LastInput);
    }

    [Fact]
    public void Filters_ApplyTheirNamedParameter()
    {
        // Each filter code applies the post-effect parameter whose name it carries.
        Assert.Equal(CCResponse.RESULT_OK, Status("filter_noir"));
        Assert.Equal("Filter_Noir", World.PostEffects.CustomLayer.Applied.Name);
        Assert.Equal(CCResponse.RESULT_OK, Status("filter_classic"));
        Assert.Equal("Filter_Classic", World.PostEffects.CustomLayer.Applied.Name);
    }

    [Fact]
    public void SpawnCostume_ChangesTheCostume()
    {
        // The 2.1 s wait lets the costume job's cooldown pass before the request.
        Thread.Sleep(2100);
        Assert.Equal(CCResponse.RESULT_OK, Status("spawn_costume"));
        Assert.NotEqual(0, World.Costumes.CurrentCostumeID);
    }

    [Fact]
    public void EveryJobCodeIsRegistered_AndAnUnknownCodeIsUnavailable()
    {
        // The expected codes are the fixed jobs, one give_ammo_ code per ItemData.AmmoItems key,
        // and one give_ code per weapon key.
        var codes = new[] { "invert_controls", "filter_classic", "filter_noir", "filter_vivid", "spawn_costume", "heal", "hurt", "damage", "kill",
            "ohko", "invul", "poison", "doping", "burn", "enemy_damage", "enemy_heal", "enemy_one_hp", "enemy_full_heal", "enemy_giant", "enemy_tiny",
            "enemy_fast", "enemy_slow", "player_giant", "player_tiny", "take_ammo", "take_healing", "remove_weapon", "downgrade_healing", "upgrade_healing" }
            .Concat(ItemData.AmmoItems.Keys.Select(k => "give_ammo_" + k))
            .Concat(new[] { "g19", "burst", "g18", "edge", "mup", "m3", "cqbr", "lightning", "raiden", "mgl", "grenade", "flash" }.Select(k => "give_" + k));
        // The pause menu stays open while every code is sent. The only check is that each
        // registered code answers something other than RESULT_UNAVAILABLE.
        World.GuiMaster.IsOpenPause = true;
        Assert.All(codes, code => Assert.NotEqual(CCResponse.RESULT_UNAVAILABLE, Status(code, 100)));
        World.GuiMaster.IsOpenPause = false;

        World.PlayerHitPoint.CurrentHitPoint = 600;
        // An unknown code answers UNAVAILABLE and changes nothing: health stays at 600.
        Assert.Equal(CCResponse.RESULT_UNAVAILABLE, Status("no_such_code"));
        Assert.Equal(600, World.PlayerHitPoint.CurrentHitPoint);
    }

    [Fact]
    public void TimedEffect_PausesWhileAMenuIsOpen_ThenResumesAndFinishes()
    {
        // enemy_fast is used because the speed effect resumes as soon as the menu closes, without
        // the two-second wait the size effect has.
        var started = _run.Request("enemy_fast", 300);
        World.GuiMaster.IsOpenPause = true;
        var statuses = new List<int>();
        // Frames run until the job reports PAUSED. After the menu closes every later response is
        // recorded, and the list must be exactly RESUMED then FINISHED.
        _run.FramesUntil(r => r.Id == started.Id && r.Status == CCResponse.RESULT_PAUSED, null, TimeSpan.FromSeconds(5));
        World.GuiMaster.IsOpenPause = false;
        Assert.NotNull(_run.FramesUntil(r => { statuses.Add(r.Status); return r.Status == CCResponse.RESULT_FINISHED; }, null, TimeSpan.FromSeconds(5)));
        Assert.Equal(new[] { CCResponse.RESULT_RESUMED, CCResponse.RESULT_FINISHED }, statuses);
    }

    [Fact]
    public void Client_ReadsEachZeroTerminatedRequest_SkippingBadJsonAndOtherTypes()
    {
        // Requests are zero-terminated JSON. The malformed text is dropped, ids 41 and 43 (type 1)
        // run, and 42 (type 2) gets no response.
        _run.App.Send("{not json");
        _run.App.Send("{\"id\":41,\"code\":\"hurt\",\"type\":1}\0{\"id\":42,\"code\":\"hurt\",\"type\":2}\0{\"id\":43,\"code\":\"hurt\",\"type\":1}");
        var ids = new List<int>();
        Assert.NotNull(_run.FramesUntil(r => { ids.Add(r.Id); return r.Id == 43; }, null, TimeSpan.FromSeconds(5)));
        Assert.Equal(new[] { 41, 43 }, ids);
        // Two hurts took health from 1200 to 900 to 600, so exactly the two type-1 requests ran.
        Assert.Equal(600, World.PlayerHitPoint.CurrentHitPoint);
    }

    [Fact]
    public void Connection_IsTakenUpAgainAfterTheAppGoesAway()
    {
        // After the app side drops the link, the plug-in must connect again within ten seconds and
        // serve requests as before.
        _run.App.Drop();
        Assert.True(_run.App.Accept(TimeSpan.FromSeconds(10)));
        Assert.Equal(CCResponse.RESULT_OK, Status("hurt"));
    }

    [Fact]
    public void Logger_SetEnabled_TurnsLoggingOffAndOn()
    {
        var log = new StringWriter();
        // PluginHost.Log is static, so the finally block resets it and turns logging back on for
        // the tests that follow.
        PluginHost.Log = log;
        try
        {
            Logger.SetEnabled(false);
            Status("hurt");
            Assert.Equal("", log.ToString());
            Logger.SetEnabled(true);
            Status("hurt");
            // With logging back on, the line for the hurt request appears in the captured output.
            Assert.Contains("[info] RE3CrowdControlPlugin: hurt from host -> 0", log.ToString());
        }
        finally
        {
            Logger.SetEnabled(true);
            PluginHost.Log = TextWriter.Null;
        }
    }
}
