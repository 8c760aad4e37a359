/*
 * Checks GameState's rules directly, without the network. Each test builds a world and a
 * GameState, calls the checks, adders, timers and updates one at a time, and reads the world after
 * each call. Timed effects are driven through their Update methods with explicit seconds and a
 * running flag, so pausing, resuming and ending can be placed exactly. The Thread.Sleep calls
 * cover cooldowns and expiries that are measured in wall time. InputHooks is static and is tested
 * through the argument spans and ref values its hooks receive.
 */
using offline.gamemastering;
using RE3;
using RE3DotNet_CC.Effects;
using Xunit;

namespace RE3DotNet_CC.Tests;

/// <summary>
/// The rules, branches and error paths the jobs rest on, through GameState's public calls and the
/// input hooks, against a ready world of the game stand-in.
/// </summary>
public sealed class RuleTests
{
    /// <summary>
    /// The world and the state are new for each test because xUnit builds a new instance per test.
    /// </summary>
    private readonly GameWorld _world = GameWorld.Build();
    private readonly GameState _state = new();

    private List<InventorySlot> Slots => _world.Inventory._Slots;

    [Fact]
    public void CanHealHurtKill_FollowHealthFlagsAndReadiness()
    {
        // Heal is refused at full health. At 100 heal is allowed but hurt is not, while 151 allows
        // hurt, so the hurt floor lies between those two values.
        Assert.False(_state.CanHeal());
        _world.PlayerHitPoint.CurrentHitPoint = 100;
        Assert.True(_state.CanHeal());
        Assert.False(_state.CanHurt());
        _world.PlayerHitPoint.CurrentHitPoint = 151;
        Assert.True(_state.CanHurt());
        Assert.True(_state.CanKill());

        // Invulnerability blocks heal, hurt and kill alike.
        _state.SetInvulnerable(true);
        Assert.False(_state.CanHeal());
        Assert.False(_state.CanHurt());
        Assert.False(_state.CanKill());
        _state.SetInvulnerable(false);

        // During an event, kill and enemy_damage are refused but hurt still runs. Main state 4
        // blocks poison, and state 6 with the inventory open blocks it as well.
        _world.Condition.IsEvent = true;
        Assert.False(_state.CanExecuteEffect("kill"));
        Assert.False(_state.CanExecuteEffect("enemy_damage"));
        Assert.True(_state.CanExecuteEffect("hurt"));
        _world.Condition.IsEvent = false;
        _world.MainFlow._CurrentMainState = 4;
        Assert.False(_state.CanExecuteEffect("poison"));
        _world.MainFlow._CurrentMainState = 6;
        _world.GuiMaster.IsOpenInventory = true;
        Assert.False(_state.CanExecuteEffect("poison"));

        // Without a current player, heal and hurt are both refused.
        _world.PlayerManager.CurrentPlayer = null;
        Assert.False(_state.CanHeal());
        Assert.False(_state.CanHurt());
    }

    [Fact]
    public void SetHealth_ClampsToMax_AndZeroTakesTheKillPathThroughInvincibility()
    {
        _world.PlayerHitPoint.CurrentHitPoint = 300;
        // 5000 is clamped to the 1200 maximum.
        Assert.True(_state.SetHealth(5000));
        Assert.Equal(1200, _world.PlayerHitPoint.CurrentHitPoint);

        // Even with Invincible set, a value of zero or below takes the kill path: the player dies
        // and IsPlayerAlive goes false.
        _world.PlayerHitPoint.Invincible = true;
        Assert.True(_state.SetHealth(-5));
        Assert.True(_world.PlayerHitPoint.IsDead);
        Assert.False(_state.IsPlayerAlive);
    }

    [Fact]
    public void AddAmmoItem_FillsAStackOnlyWhenTheWholeAmountFits_ElseANewSlot_ElseFails()
    {
        // Slot 1 holds 50, and adding 10 fills it to 60. The next 10 would overflow that stack, so
        // all 10 go to the first blank slot, slot 4, rather than being split.
        Slots[1].Number = 50;
        Assert.True(_state.AddAmmoItem(31, 10));
        Assert.Equal(60, Slots[1].Number);
        Assert.True(_state.AddAmmoItem(31, 10));
        Assert.Equal((60, 31, 10), (Slots[1].Number, Slots[4].ItemID, Slots[4].Number));

        // Once every blank slot holds a one-item stack there is no room, and a new ammo type
        // fails.
        foreach (var slot in Slots.Where(s => s.IsBlank))
            (slot.ItemID, slot.Number) = (2, 1);
        Assert.False(_state.AddAmmoItem(32, 6));
    }

    [Fact]
    public void AddWeapon_RefusesAHeldWeapon_AndABigOneWithoutTwoBlankSlots()
    {
        // g19 is already held. Filling the even-indexed blank slots leaves no two free slots for
        // the big m3, while the small g18 still fits and is equipped as type 3.
        Assert.False(_state.AddWeapon("g19", 1, false, 15));
        foreach (var slot in Slots.Where((s, i) => i % 2 == 0 && s.IsBlank))
            (slot.ItemID, slot.Number) = (2, 1);
        Assert.False(_state.AddWeapon("m3", 21, true, 6));
        Assert.True(_state.AddWeapon("g18", 3, false, 18));
        Assert.Equal(3, _world.Inventory.MainSlot.WeaponType);
    }

    [Fact]
    public void TryTakeRandomAmmo_NeverTakesMoreThanHeld_AndFailsWithNone()
    {
        // With only 3 rounds held, the take is capped at 3 and the slot goes blank. With no ammo
        // left, the next try fails.
        Slots[1].Number = 3;
        Assert.True(_state.TryTakeRandomAmmo(out var key, out var removed));
        Assert.Equal(("handgun", 3), (key, removed));
        Assert.True(Slots[1].IsBlank);
        Assert.False(_state.TryTakeRandomAmmo(out _, out _));
    }

    [Fact]
    public void HealingItems_ChangeOtherHealingStacksToOne_AndCountNothingAlreadyThere()
    {
        // One healing stack is already ID 1, so upgrade changes only slot 2 and turns its 3 into a
        // single ID 1; the second call changes nothing. Downgrade changes both stacks and then
        // none, and the handgun stack's 15 is left untouched.
        Slots[2].Number = 3;
        Assert.Equal(1, _state.UpgradeHealingItems());
        Assert.Equal((1, 1), (Slots[2].ItemID, Slots[2].Number));
        Assert.Equal(0, _state.UpgradeHealingItems());
        Assert.Equal(2, _state.DowngradeHealingItems());
        Assert.Equal(0, _state.DowngradeHealingItems());
        Assert.Equal(15, Slots[1].Number);
    }

    [Fact]
    public void DamageAllEnemies_SparesEnemiesBelowAnEighth_AndLeavesOneForLowOnes()
    {
        var enemies = _world.EnemyManager.ActiveEnemyList;
        // An eighth of 600 is 75, so 70 is spared. 100 − 150 falls below one, so that enemy drops
        // to 1. 1000 loses 250 and falls to 750.
        enemies[0].HitPoint.CurrentHitPoint = 70;
        enemies[1].HitPoint.CurrentHitPoint = 100;
        Assert.True(_state.DamageAllEnemies());
        Assert.Equal(new[] { 70, 1, 750 }, enemies.Select(e => e.HitPoint.CurrentHitPoint));

        // Heal adds a quarter of the maximum to 70, giving 220, but leaves 560 of 600 and the full
        // 1000 as they are.
        enemies[1].HitPoint.CurrentHitPoint = 560;
        enemies[2].HitPoint.CurrentHitPoint = 1000;
        Assert.True(_state.HealAllEnemies());
        Assert.Equal(new[] { 220, 560, 1000 }, enemies.Select(e => e.HitPoint.CurrentHitPoint));

        // With no enemies there is nothing to damage, so the call fails.
        enemies.Clear();
        Assert.False(_state.DamageAllEnemies());
    }

    [Fact]
    public void EnemySize_RestoresWhilePaused_WaitsTwoSecondsBeforeResuming_AndRestoresLateAfterAResumedEnd()
    {
        var enemy = _world.EnemyManager.ActiveEnemyList[0].GameObject.Transform;
        // A second size is refused while one is running.
        Assert.True(_state.StartEnemySize(2.0f, 10000, true));
        Assert.False(_state.StartEnemySize(0.5f, 10000, false));
        Assert.True(_state.UpdateEnemySize(0.1f, true, out _, out _));
        Assert.Equal(2f, enemy.LocalScale.x);

        // A call with running set to false pauses the effect and puts the scale back to 1.
        Assert.True(_state.UpdateEnemySize(0.1f, false, out var paused, out _));
        Assert.True(paused);
        Assert.Equal(1f, enemy.LocalScale.x);
        // 1.5 s of running is under the two-second wait, so the effect has not resumed yet. After
        // another 1.5 s and a 20 s step that ends the 10 s effect, it reports resumed with the
        // scale back at 2.
        Assert.True(_state.UpdateEnemySize(1.5f, true, out _, out var resumed));
        Assert.False(resumed);
        _state.UpdateEnemySize(1.5f, true, out _, out _);
        Assert.False(_state.UpdateEnemySize(20f, true, out _, out resumed));
        Assert.True(resumed);
        Assert.Equal(2f, enemy.LocalScale.x);
        // The restore after that end comes late: the Update after 2.1 s of wall time brings the
        // scale back to 1.
        Thread.Sleep(2100);
        _state.Update();
        Assert.Equal(1f, enemy.LocalScale.x);
    }

    [Fact]
    public void EnemySpeed_ResumesAtOnce_AndEndsWhenTheTimeRunsOut()
    {
        var motion = (via.motion.Motion)_world.EnemyManager.ActiveEnemyList[0].GameObject.Components[0];
        // Speed pauses and then resumes on the next running call, with no wait, at 0.5. The 0.6 s
        // step carries it past its 1000 ms, and the speed returns to 1.
        Assert.True(_state.StartEnemySpeed(0.5f, 1000, false));
        Assert.True(_state.UpdateEnemySpeed(0.5f, false, out var paused, out _));
        Assert.True(paused);
        Assert.True(_state.UpdateEnemySpeed(0.5f, true, out _, out var resumed));
        Assert.True(resumed);
        Assert.Equal(0.5f, motion.SecondaryPlaySpeed);
        Assert.False(_state.UpdateEnemySpeed(0.6f, true, out _, out _));
        Assert.Equal(1f, motion.SecondaryPlaySpeed);
    }

    [Fact]
    public void StartOHKO_IsRefusedWhileActive_AndItsTimerWaitsWhilePaused()
    {
        // The 5 s passed while paused do not count. After 0.5 s of running, health is still held
        // at 1. The next 0.6 s makes 1.1 s of running in all, which ends the effect and restores
        // the 1200 given at the start.
        _state.Update();
        Assert.True(_state.StartOHKO(1200, 1000));
        Assert.False(_state.StartOHKO(1, 1000));
        Assert.True(_state.UpdateOHKO(5f, false, out var paused, out _));
        Assert.True(paused);
        Assert.True(_state.UpdateOHKO(0.5f, true, out _, out _));
        Assert.Equal(1, _world.PlayerHitPoint.CurrentHitPoint);
        Assert.False(_state.UpdateOHKO(0.6f, true, out _, out _));
        Assert.Equal(1200, _world.PlayerHitPoint.CurrentHitPoint);
        Assert.False(_state.IsOneHitKO);
    }

    [Fact]
    public void InputHooks_SwapKeysBothWays_InvertVectorsAndAngles_OnlyWhileOn()
    {
        // A 1 ms inversion has expired by the Tick after a 5 ms sleep, so the key argument stays
        // as it was.
        InputHooks.EnableInvert(1);
        Thread.Sleep(5);
        InputHooks.Tick();
        Span<ulong> args = stackalloc ulong[] { 0, 0x57, 0 };
        InputHooks.PreGetKey(args);
        Assert.Equal(0x57ul, args[1]);

        InputHooks.EnableInvert(5000);
        // Each key in the table maps to its partner in both directions; the last key has no
        // partner and is left as it is.
        foreach (var (key, swapped) in new[] { (0x57, 0x53), (0x53, 0x57), (0x41, 0x44), (0x27, 0x25), (0x26, 0x28), (0x45, 0x45) })
        {
            args[2] = (ulong)key;
            InputHooks.PreKeyboardIsDown(args);
            Assert.Equal((ulong)swapped, args[2]);
        }

        // The stick vector is packed into one ulong, and both of its components flip sign.
        ulong vector = via.vec2.Of(0.5f, -1f).Pack();
        InputHooks.PostGetAxisRawL(ref vector);
        Assert.Equal("(-0.5, 1)", via.vec2.Unpack(vector).ToString());

        // Angles turn by half a circle. Radian-sized values shift by π, so 1.0 + π ≈ 4.1416 and
        // 4.0 − π ≈ 0.8584. Degree-sized values shift by 180, so 90 becomes 270 and 200 becomes
        // 20. Results are compared to three places.
        foreach (var (angle, inverted) in new[] { (1.0f, 4.1416f), (4.0f, 0.8584f), (90f, 270f), (200f, 20f) })
        {
            ulong raw = BitConverter.SingleToUInt32Bits(angle);
            InputHooks.PostAnalogStickAngle(ref raw);
            Assert.Equal(inverted, BitConverter.UInt32BitsToSingle((uint)raw), 3);
        }

        // PreIsFront flips its angle while inversion is on; once inversion has expired, the same
        // 0.8584 passes through unchanged.
        args[2] = BitConverter.SingleToUInt32Bits(4.0f);
        InputHooks.PreIsFront(args);
        Assert.Equal(0.8584f, BitConverter.UInt32BitsToSingle((uint)args[2]), 3);
        InputHooks.EnableInvert(1);
        Thread.Sleep(5);
        InputHooks.Tick();
        InputHooks.PreIsFront(args);
        Assert.Equal(0.8584f, BitConverter.UInt32BitsToSingle((uint)args[2]), 3);
    }

    [Fact]
    public void TryApplyPostEffectFilter_MatchesPartOfTheName_AndSkipsTheGameWhenAlreadyApplied()
    {
        var layer = _world.PostEffects.CustomLayer;
        // A blank name and a name with no match both fail. Matching is on any part of the name,
        // ignoring case, and the applied parameter becomes the current one.
        Assert.False(_state.TryApplyPostEffectFilter(" "));
        Assert.False(_state.TryApplyPostEffectFilter("Sepia"));
        Assert.True(_state.TryApplyPostEffectFilter("vIvId"));
        Assert.Equal("Filter_Vivid", layer.Applied.Name);
        Assert.Same(layer.Applied, layer.CurrentParam);

        // Applied is cleared by reflection. Asking again for the filter that is already current
        // still succeeds but does not apply it again, so Applied stays null.
        layer.GetType().GetProperty("Applied").SetValue(layer, null);
        Assert.True(_state.TryApplyPostEffectFilter("Vivid"));
        Assert.Null(layer.Applied);
    }

    [Fact]
    public void GetPlayerCharacterName_MapsPlayerIdBands()
    {
        // Numbered player ids map to bands of names. An id of 6500 or more, or one without digits,
        // falls back to the raw name, and a missing player gives Unknown.
        foreach (var (id, name) in new[] { ("pl0999", "Jill"), ("pl1000", "Carlos"), ("pl4150", "Tofu"), ("pl6499", "Katherine"), ("pl6500", "pl6500"), ("plx", "plx") })
        {
            _world.PlayerManager.CurrentPlayer.Name = id;
            Assert.Equal(name, _state.GetPlayerCharacterName());
        }
        _world.PlayerManager.CurrentPlayer = null;
        Assert.Equal("Unknown", _state.GetPlayerCharacterName());
    }

    [Fact]
    public async Task SpawnCostume_WaitsForItsCooldown_AndWrapsAroundTheVariants()
    {
        _world.PlayerManager.CurrentPlayer.Name = "pl1000";
        var effect = new SpawnCostumeEffect();
        var request = new CCRequest { Id = 1, Code = "spawn_costume", Type = 1 };
        // Each 2.1 s sleep waits out the cooldown, and a second request made straight after a
        // success retries.
        _state.Update();
        var seen = new List<int>();
        for (int i = 0; i < 3; i++)
        {
            Thread.Sleep(2100);
            Assert.Equal(CCResponse.RESULT_OK, await effect.ExecuteAsync(_state, request));
            seen.Add(_world.Costumes.CurrentCostumeID);
            if (i == 0)
                Assert.Equal(CCResponse.RESULT_RETRY, await effect.ExecuteAsync(_state, request));
        }
        // The first and third costumes match and the second differs, which fits two variants taken
        // in turn.
        Assert.Equal(seen[0], seen[2]);
        Assert.NotEqual(seen[0], seen[1]);

        // A running scale effect makes the costume job retry. After the scale stops and the
        // cooldown passes, a player with id pl3000 gets UNAVAILABLE.
        Assert.True(_state.StartScale(0.5f, 1000, false));
        Assert.Equal(CCResponse.RESULT_RETRY, await effect.ExecuteAsync(_state, request));
        _world.PlayerManager.CurrentPlayer.Name = "pl3000";
        _state.StopScale();
        Thread.Sleep(2100);
        Assert.Equal(CCResponse.RESULT_UNAVAILABLE, await effect.ExecuteAsync(_state, request));
    }
}
