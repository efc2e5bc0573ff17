/*
 * Checks the pure rule types with small hand-worked numbers and no run: the mark, shakedown,
 * payroll and food formulas, the mark ledger, and the crew's ledgers, timers, item choice and
 * voice gate.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TonySoprano.Tests;

public class BalanceRulesTests
{
    /// <summary>
    /// Values fit 1 − 0.99^stacks: two stacks give 1 − 0.9801 = 0.0199. Stacks above 100 count as
    /// 100, and negatives give 0.
    /// </summary>
    [Theory]
    [InlineData(1, 0.01f)]
    [InlineData(2, 0.0199f)]
    [InlineData(100, 0.634f)]
    [InlineData(150, 0.634f)]
    [InlineData(-3, 0f)]
    public void MarkScalingIsDiminishingAndCappedAt100Stacks(int stacks, float fraction)
        => Assert.Equal(fraction, MarkBalance.ScaledFraction(stacks), 3);

    /// <summary>
    /// Chance is 9 plus stacks and the reward equals stacks; negatives give 0.
    /// </summary>
    [Theory]
    [InlineData(1, 10f, 1u)]
    [InlineData(2, 11f, 2u)]
    [InlineData(5, 14f, 5u)]
    [InlineData(-1, 0f, 0u)]
    public void ShakedownChanceAndRewardGrowByOnePerStack(int stacks, float chance, uint reward)
    {
        Assert.Equal(chance, MarkBalance.ProcChance(stacks));
        Assert.Equal(reward, MarkBalance.CurrencyReward(stacks));
    }

    /// <summary>
    /// Consistent with 1 + 99 × roll², rounded: a roll of 0.5 gives 25.75, so 26.
    /// </summary>
    [Theory]
    [InlineData(0f, 1u)]
    [InlineData(0.5f, 26u)]
    [InlineData(0.999f, 100u)]
    public void PayrollPaysOneToAHundredDollarsSmallAmountsMoreOften(float roll, uint payout)
        => Assert.Equal(payout, OnThePayroll.Payout(roll));

    /// <summary>
    /// Cost is 2^stacks percent of the 100 maximum: 2, 4, 8, and 16 taken from 50 leaves 34.
    /// </summary>
    [Theory]
    [InlineData(100f, 1, 98f)]
    [InlineData(100f, 2, 96f)]
    [InlineData(100f, 3, 92f)]
    [InlineData(50f, 4, 34f)]
    public void FoodCostDoublesWithEachStack(float health, int stacks, float after)
        => Assert.Equal(after, FoodBalance.HealthAfterCost(health, 100f, stacks), 3);

    /// <summary>
    /// Each stack adds 0.15 barrier and 0.05 damage.
    /// </summary>
    [Theory]
    [InlineData(1, 0.15f, 0.05f)]
    [InlineData(2, 0.30f, 0.10f)]
    [InlineData(4, 0.60f, 0.20f)]
    [InlineData(-2, 0f, 0f)]
    public void FoodBarrierAndDamageScaleWithStacks(int stacks, float barrier, float damage)
    {
        Assert.Equal(barrier, FoodBalance.BarrierFraction(stacks), 4);
        Assert.Equal(damage, FoodBalance.DamageBonus(stacks), 4);
    }
}

public class MarkLedgerTests
{
    const int Tony = 11, Other = 12, Enemy = 13;
    const int Players = 1, Monsters = 2;

    [Fact]
    public void NewSingleTargetMarkReplacesTheCallersOldOne()
    {
        var ledger = new MarkLedger();
        ledger.SetNormal(Tony, Players, 3, false);
        ledger.SetNormal(Tony, Players, 2, true);
        ledger.SetNormal(Other, Players, 1, true);
        Assert.Equal(0, ledger.Count(Players, false, 0f));
        Assert.Equal(3, ledger.Count(Players, true, 0f));
        ledger.RemoveNormal(Tony);
        Assert.Equal(1, ledger.Total(true, 0f));
    }

    [Fact]
    public void MarksOfDifferentCallersOnOneTeamAddUp()
    {
        var ledger = new MarkLedger();
        ledger.SetNormal(Tony, Players, 3, false);
        ledger.SetNormal(Other, Players, 2, false);
        ledger.SetNormal(Enemy, Monsters, 4, false);
        ledger.SetNormal(Enemy + 1, Monsters, 5, true);
        Assert.Equal(5, ledger.Count(Players, false, 0f));
        Assert.Equal(4, ledger.Count(Monsters, false, 0f));
        Assert.Equal(0, ledger.Count(Players, true, 0f));
        Assert.Equal(9, ledger.Total(false, 0f));
        Assert.Equal(5, ledger.Total(true, 0f));
    }

    [Fact]
    public void AreaMarksStackBesideTheSingleTargetMarkAndLapse()
    {
        var ledger = new MarkLedger();
        ledger.SetNormal(Tony, Players, 2, false);
        ledger.AddArea(Tony, Players, 2, false, 30f);
        ledger.AddArea(Tony, Players, 2, false, 40f);
        Assert.Equal(6, ledger.Count(Players, false, 29.9f));
        Assert.Equal(4, ledger.Count(Players, false, 30f));
        Assert.Equal(2, ledger.Total(false, 40f));
        ledger.Prune(30f);
        Assert.Equal(4, ledger.Count(Players, false, 0f));
    }

    [Fact]
    public void CurrencyOwnersAreTheDistinctLiveShakedownCallersOfTheTeam()
    {
        var ledger = new MarkLedger();
        ledger.SetNormal(Tony, Players, 1, true);
        ledger.AddArea(Tony, Players, 1, true, 30f);
        ledger.AddArea(Other, Players, 1, true, 10f);
        ledger.SetNormal(Other + 1, Players, 1, false);
        ledger.SetNormal(Enemy, Monsters, 1, true);
        Assert.Equal(new[] { Tony, Other }, ledger.CurrencyOwners(Players, 5f).OrderBy(x => x));
        Assert.Equal(new[] { Tony }, ledger.CurrencyOwners(Players, 10f));
        Assert.Equal(new[] { Enemy }, ledger.CurrencyOwners(Monsters, 10f));
    }
}

public class CrewLedgerTests
{
    [Fact]
    public void BossScrapIsClaimedOncePerBossAndPlayer()
    {
        var ledger = new BossScrapLedger();
        Assert.True(ledger.Claim(1, 10));
        Assert.False(ledger.Claim(1, 10));
        Assert.True(ledger.Claim(1, 20));
        Assert.True(ledger.Claim(2, 10));
        ledger.Clear();
        Assert.True(ledger.Claim(1, 10));
    }

    [Fact]
    public void GoonRespawnsFifteenSecondsAfterItFirstDied()
    {
        var timers = new GoonRespawnTimers();
        Assert.False(timers.Ready(0, 100f));
        timers.Died(0, 100f);
        timers.Died(0, 110f);
        Assert.False(timers.Ready(0, 114.9f));
        Assert.True(timers.Ready(0, 115f));
        Assert.False(timers.Ready(1, 115f));
        timers.Died(1, 100f);
        timers.Alive(0);
        Assert.False(timers.Ready(0, 200f));
        Assert.True(timers.Ready(1, 200f));
        timers.Died(0, 200f);
        Assert.False(timers.Ready(0, 214.9f));
    }

    [Fact]
    public void CopiesAreTakenBackNewestFirst()
    {
        var copies = new CrewCopyLedger();
        copies.Granted(7, 0);
        copies.Granted(7, 2);
        copies.Granted(8, 1);
        copies.Granted(7, 1);
        Assert.Equal(3, copies.Count(7));
        Assert.Equal(new[] { 1, 2, 0 }, new[] { copies.RemoveLast(7), copies.RemoveLast(7), copies.RemoveLast(7) });
        Assert.Equal(0, copies.Count(7));
        Assert.Equal(1, copies.Count(8));
    }

    [Fact]
    public void SnapshotReportsOnlyCountsBelowTheSavedOnes()
    {
        var snapshot = new CrewInventorySnapshot();
        snapshot.Capture(new Dictionary<int, int> { [1] = 9, [2] = 4, [4] = 2 });
        snapshot.Capture(new Dictionary<int, int> { [1] = 3, [3] = 1, [4] = 0, [5] = 2 });
        var current = new Dictionary<int, int> { [1] = 1, [5] = 6 };
        var missing = snapshot.MissingFrom(item => current.TryGetValue(item, out var n) ? n : 0);
        Assert.Equal(new Dictionary<int, int> { [1] = 2, [3] = 1 }, missing.ToDictionary(p => p.Key, p => p.Value));
    }

    /// <summary>
    /// The flags make Paulie, Silvio and Christopher eligible, in that order. The eligible one with
    /// the fewest items wins, ties go to the earlier role, and none eligible gives −1.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, 0, 0, 0, 0)]
    [InlineData(true, true, true, 2, 1, 1, 1)]
    [InlineData(false, true, true, 0, 3, 3, 1)]
    [InlineData(false, false, true, 9, 9, 5, 2)]
    [InlineData(false, false, false, 0, 0, 0, -1)]
    public void CopiesGoToTheEligibleRoleWithFewestItems(bool utility, bool healing, bool damage, int paulie, int silvio, int christopher, int role)
        => Assert.Equal(role, Balance.ChooseRole(utility, healing, damage, paulie, silvio, christopher));

    [Fact]
    public void ScrapRarityAndInheritanceFollowTheirThresholds()
    {
        // Rolls below 0.8 give rarity 0; 0.8 and 0.95 give 1, 0.96 gives 2 and 0.99 gives 3.
        Assert.Equal(new[] { 0, 1, 1, 2, 3 }, new[] { 0.79f, 0.8f, 0.95f, 0.96f, 0.99f }.Select(Balance.ScrapRarity));
        // Inherit passes on a third of a gain over base, so 130 over 100 gives 10, and a loss
        // gives nothing.
        Assert.Equal(10f, Balance.Inherit(130, 100));
        Assert.Equal(0f, Balance.Inherit(90, 100));
    }

    [Fact]
    public void VoiceGateKeepsOneLineAtATimeAndItsCooldowns()
    {
        var gate = new VoiceGate();
        gate.Started(10, 3);
        Assert.False(gate.Free(13.4f));
        Assert.True(gate.Free(13.5f));
        gate.Started(20, 3, goon: true);
        Assert.False(gate.Free(23.9f));
        Assert.True(gate.Free(24));
        gate.DamageStarted(1, 24);
        gate.AbilityStarted(1, 24);
        Assert.False(gate.DamageReady(1, 43.9f) || gate.AbilityReady(1, 33.9f));
        Assert.True(gate.DamageReady(1, 44) && gate.AbilityReady(1, 34) && gate.DamageReady(2, 24));
    }
}
