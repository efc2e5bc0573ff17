/*
 * Drives whole runs through the Game and Loop helpers: each test starts a run from a loadout
 * string, advances it with Loop, and acts as Tony by pressing skills, aiming or moving him. It
 * then checks the crew's positions, items, targets, money and chat lines. Crew sorts the owned
 * goon masters by SopranoIdentity role, which the first test pins as Paulie, Silvio, Christopher,
 * so crew[0] to crew[2] name them throughout; RunTest ends each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace TonySoprano.Tests;

public sealed class CrewTests : RunTest
{
	static CharacterMaster[] Crew(Run run) => SopranoCrew.OwnedMembers(run.player)
		.OrderBy(m => m.bodyPrefab.GetComponent<SopranoIdentity>().role).ToArray();
	/// <summary>
	/// Gives null while the goon is dead, which the respawn test asserts.
	/// </summary>
	static CharacterBody Body(CharacterMaster goon) => goon.GetBody();
	static float Distance(CharacterBody a, CharacterBody b) => (a.footPosition - b.footPosition).magnitude;
	static int Copies(CharacterMaster[] crew, string item) => crew.Sum(m => Game.Count(m, item));

	[Fact]
	public void MadeMenSummonsTheCrewAndCyclesItsMode()
	{
		var run = Game.Start("1000");
		Loop.Run(1);
		var crew = Crew(run);
		Assert.Equal(new[] { "SopranoPaulieMaster", "SopranoSilvioMaster", "SopranoChristopherMaster" }, crew.Select(m => m.name));
		Assert.All(crew, m => Assert.InRange(Distance(Body(m), Game.Player), 1.5f, 4.5f));
		Assert.All(crew, m => Assert.Equal(TeamIndex.Player, Body(m).teamComponent.teamIndex));
		// Tony moves 20 units off first, so goons still at x −5 to 5 afterwards have held
		// position.
		Game.Player.transform.position = new Vector3(20, 0, 0);
		Game.Press(SkillSlot.Primary);
		Assert.Equal("[Chat] Tony Soprano: crew holding position.", Debug.Lines.Last());
		Loop.Run(3);
		Assert.All(crew, m => Assert.InRange(Body(m).footPosition.x, -5, 5));
		// A million max health keeps this enemy alive as a target for the rest of the test.
		var enemy = Game.Tough(Game.Enemy(new Vector3(-30, 0, 0)));
		Loop.Run(1);
		Game.Press(SkillSlot.Primary);
		Assert.Equal("[Chat] Tony Soprano: crew free roaming.", Debug.Lines.Last());
		Loop.Run(3);
		// Free roaming brings every goon within 20 of the enemy, which stands 50 units from Tony.
		Assert.All(crew, m => Assert.True(Distance(Body(m), enemy) < 20));
		Loop.Run(1);
		Game.Press(SkillSlot.Primary);
		Assert.Equal("[Chat] Tony Soprano: crew following.", Debug.Lines.Last());
		Loop.Run(8);
		Assert.All(crew, m => Assert.True(Distance(Body(m), Game.Player) < 8));
		for (var i = 0; i < 120; i++)
		{
			Loop.Frame();
			Assert.All(crew, m => Assert.InRange(Vector3.Angle(Body(m).inputBank.aimDirection, enemy.corePosition - Body(m).corePosition), 0, 10));
		}
	}

	[Fact]
	public void CrewGetsCopiesAndAThirdOfTonysGains()
	{
		var run = Game.Start("1000");
		Loop.Run(1);
		var crew = Crew(run);
		foreach (var item in new[] { "Syringe", "Hoof", "Medkit", "ScrapWhite", "BoostHp", "ExtraLife", "TreasureCache" })
			run.player.inventory.GiveItemPermanent(ItemCatalog.FindItemIndex(item));
		run.player.inventory.GiveItemPermanent(ItemCatalog.FindItemIndex("Crowbar"), 2);
		Loop.Run(1);
		// Copies land by kind: both Crowbars on Christopher, the Hoof on Paulie, the Medkit on
		// Silvio, one Syringe on some goon, and none of the other four items.
		Assert.Equal(new[] { 0, 0, 2 }, crew.Select(m => Game.Count(m, "Crowbar")));
		Assert.Equal(new[] { 1, 0, 0 }, crew.Select(m => Game.Count(m, "Hoof")));
		Assert.Equal(new[] { 0, 1, 0 }, crew.Select(m => Game.Count(m, "Medkit")));
		Assert.All(new[] { "ScrapWhite", "BoostHp", "ExtraLife", "TreasureCache" }, item => Assert.Equal(0, Copies(crew, item)));
		Assert.Equal(1, Copies(crew, "Syringe"));
		// Each goon gains a third of Tony's gain, whichever goon holds the copy: Tony's 0.15
		// attack speed gives each goon 0.05, and move speed is expected at 7 × (1 + 0.14 / 3).
		Assert.Equal(1.15f, Game.Player.attackSpeed, 3);
		Assert.All(crew, m => Assert.Equal(1.05f, Body(m).attackSpeed, 3));
		Assert.All(crew, m => Assert.Equal(1 + 0.14f / 3, Body(m).moveSpeed / 7, 3));
		// Removing one of the two Crowbars takes back one copy.
		run.player.inventory.RemoveItemPermanent(ItemCatalog.FindItemIndex("Crowbar"));
		Loop.Run(1);
		Assert.Equal(1, Copies(crew, "Crowbar"));
	}

	[Fact]
	public void DeadGoonsReturnAfterFifteenSecondsAndANewStageRecallsTheCrew()
	{
		var run = Game.Start("1000");
		Loop.Run(1);
		var crew = Crew(run);
		run.player.inventory.GiveItemPermanent(ItemCatalog.FindItemIndex("Medkit"));
		Loop.Run(1);
		// Silvio dies holding the Medkit copy and keeps it after returning and after the stage
		// change.
		Body(crew[1]).healthComponent.Suicide();
		Loop.Run(14);
		Assert.Null(Body(crew[1]));
		// Dead after Loop.Run(14) and alive after 1.5 more, so the return falls between those two
		// points.
		Loop.Run(1.5f);
		Assert.True(Body(crew[1]).healthComponent.alive);
		Assert.Equal(1, Game.Count(crew[1], "Medkit"));
		Game.Press(SkillSlot.Primary);
		Loop.Run(1);
		run.AdvanceStage();
		// Tony is moved far off after the stage change, so the same masters standing near him show
		// the recall.
		Game.Player.transform.position = new Vector3(50, 0, 50);
		Loop.Run(1);
		Assert.Equal(crew, Crew(run));
		Assert.All(crew, m => Assert.InRange(Distance(Body(m), Game.Player), 1.5f, 5.5f));
		Assert.Equal(1, Game.Count(crew[1], "Medkit"));
		// The earlier press had already chosen holding, so reporting it again means the new stage
		// reset the mode.
		Game.Press(SkillSlot.Primary);
		Assert.Equal("[Chat] Tony Soprano: crew holding position.", Debug.Lines.Last());
	}

	[Fact]
	public void StragglersAreBroughtBackAndEnemiesTurnOnTheCrew()
	{
		var run = Game.Start("1000");
		Loop.Run(1);
		var crew = Crew(run);
		// Paulie is left 100 units away while the enemy AI is pointed at Tony. One unit of
		// Loop.Run later, Paulie is back and the enemy targets a goon.
		Body(crew[0]).transform.position = new Vector3(100, 0, 0);
		var enemy = Game.Enemy(new Vector3(0, 0, 15), ai: true);
		var ai = enemy.master.GetComponent<BaseAI>();
		Loop.Frame();
		ai.currentEnemy.gameObject = Game.Player.gameObject;
		Loop.Run(1);
		Assert.InRange(Distance(Body(crew[0]), Game.Player), 1.5f, 6);
		Assert.Contains(ai.currentEnemy.characterBody, crew.Select(Body));
	}

	[Fact]
	public void CrewFocusesTheCalledTargetAndSharesGabagool()
	{
		var run = Game.Start("1000");
		Loop.Run(1);
		var crew = Crew(run);
		var near = Game.Tough(Game.Enemy(new Vector3(4, 0, 8)));
		var called = Game.Tough(Game.Enemy(new Vector3(0, 0, 30)));
		// Tony calls the far enemy rather than the nearer one, and every goon must switch to it.
		Game.Aim(called.corePosition);
		Game.Press(SkillSlot.Secondary);
		Loop.Run(0.5f);
		Assert.All(crew, m => Assert.Same(called, m.GetComponent<BaseAI>().currentEnemy.characterBody));
		Game.Press(SkillSlot.Special);
		Loop.Run(0.6f);
		var health = near.healthComponent.health;
		// With Gabagool shared, Paulie's 10 damage removes 10.5, the 0.05 that
		// FoodBalance.DamageBonus gives for one stack.
		Game.Hit(Body(crew[0]), near, 10);
		Assert.Equal(health - 10.5f, near.healthComponent.health, 1);
	}

	[Fact]
	public void GoonHitsOnAShakedownMarkPayTony()
	{
		var run = Game.Start("1100");
		Loop.Run(1);
		var enemy = Game.Tough(Game.Enemy(new Vector3(0, 0, 10)));
		Game.Aim(enemy.corePosition);
		Game.Press(SkillSlot.Secondary);
		var goon = Body(Crew(run)[2]);
		var money = run.player.money;
		// Sixty tiny hits on the marked enemy raise Tony's money by 1 to 20, while Christopher's
		// own money stays 0.
		for (var i = 0; i < 60; i++) Game.Hit(goon, enemy, 0.01f);
		Assert.InRange(run.player.money - money, 1u, 20u);
		Assert.Equal(0u, Crew(run)[2].money);
	}

	[Fact]
	public void CrewLeavesWithMadeMenOrItsOwner()
	{
		var run = Game.Start("1000");
		Loop.Run(1);
		var crew = Crew(run);
		// Changing Tony's loadout and respawning him destroys the old masters, which then compare
		// false, and leaves him owning none.
		run.player.loadout.bodyLoadoutManager.SetSkillVariant(BodyCatalog.FindBodyIndex(Game.Tony.bodyPrefab), 0, 0);
		run.player.Respawn(Vector3.zero, Quaternion.identity);
		Loop.Run(1);
		Assert.All(crew, m => Assert.False(m));
		Assert.Empty(Crew(run));
	}

	[Fact]
	public void GoonsUseBothAbilitiesInFullOnAnEnemyBesideThem()
	{
		var run = Game.Start("1000");
		var crew = Crew(run).Select(Body).ToArray();
		var enemy = Game.Tough(Game.Enemy(new Vector3(3, 0, 15)));
		var chris = crew[2].healthComponent;
		// Christopher starts at 40 percent health so his heals show.
		chris.health = 0.4f * chris.fullHealth;
		var hits = new List<(CharacterBody by, EntityState state, float damage, bool cannon)>();
		void Hit(DamageReport r)
		{
			// Crits are skipped so the damage values compared below are not mixed with crit hits.
			if (r.victimBody == enemy && !r.damageInfo.crit)
				hits.Add((r.attackerBody, EntityStateMachine.FindByCustomName(r.attackerBody.gameObject, "Weapon").state, r.damageDealt, r.attackerBody.HasBuff(SopranoCombat.LooseCannonBuff)));
		}
		var payouts = new List<uint>(); var heals = new List<float>();
		var (money, health, slowed) = (run.player.money, chris.health, false);
		GlobalEventManager.onServerDamageDealt += Hit;
		for (var i = 0; i < 12 * 60; i++)
		{
			Loop.Frame();
			if (run.player.money != money) payouts.Add(run.player.money - money);
			// Only rises above 1 percent of full health count, rounded to three places so they can
			// match 0.03 and 0.1.
			if (chris.health - health > 0.01f * chris.fullHealth) heals.Add((float)Math.Round((chris.health - health) / chris.fullHealth, 3));
			(money, health) = (run.player.money, chris.health);
			if (enemy.HasBuff(SopranoCombat.GoonSlow)) Assert.Equal(0.4f, enemy.moveSpeed / enemy.baseMoveSpeed, 3);
			slowed |= enemy.HasBuff(SopranoCombat.GoonSlow);
		}
		GlobalEventManager.onServerDamageDealt -= Hit;
		Assert.True(slowed);
		Assert.Contains(hits, h => h.by == crew[0] && h.state is WatchYourStep);
		Assert.NotEmpty(payouts);
		Assert.All(payouts, p => Assert.InRange(p, 1u, 100u));
		Assert.Equal(6, heals.Count(h => h == 0.03f));
		Assert.Contains(0.1f, heals);
		// Grouping by state object makes each TriggerHappy instance one burst, and each burst must
		// land exactly six hits.
		var bursts = hits.Where(h => h.state is TriggerHappy).GroupBy(h => h.state).ToArray();
		Assert.NotEmpty(bursts);
		Assert.All(bursts, b => Assert.Equal(6, b.Count()));
		var pistol = hits.Where(h => h.by == crew[2] && h.state is WasteManagement).ToArray();
		// Single() requires exactly one plain pistol damage value, and Loose Cannon hits must be
		// 1.5 times it.
		var plain = pistol.Where(h => !h.cannon).Select(h => h.damage).Distinct().Single();
		Assert.Contains(pistol, h => h.cannon);
		Assert.All(pistol.Where(h => h.cannon), h => Assert.Equal(1.5f * plain, h.damage, 3));
	}

	[Fact]
	public void GoonsAttackOnlyHostilesInRangeAndSight()
	{
		var run = Game.Start("1000");
		var paulie = Body(Crew(run)[0]);
		var ai = paulie.master.GetComponent<BaseAI>();
		var at = paulie.footPosition;
		bool Attacks(CharacterBody target)
		{
			ai.currentEnemy.gameObject = target.gameObject;
			return GoonTargeting.CanAttack(paulie, false);
		}
		Assert.True(Attacks(Game.Enemy(at + new Vector3(0, 0, 20))));
		Assert.False(Attacks(Game.Enemy(at + new Vector3(0, 0, 85))));
		Assert.False(Attacks(Game.Summon("BeetleMaster", at + new Vector3(0, 0, 20), TeamIndex.Player)));
		// This wall stands between Paulie and an enemy at z 20, so the same range that passed
		// above now fails for lack of sight.
		Game.Wall(at + new Vector3(0, 1, 10), new Vector3(4, 4, 0.5f));
		Assert.False(Attacks(Game.Enemy(at + new Vector3(0, 0, 20))));
	}

	[Fact]
	public void AiTonyCallsEachNewTargetOnceAndEatsWhenHurt()
	{
		Game.Start("0000");
		// Being on the player team makes this beetle hostile to the monster-team Tony.
		var first = Game.Tough(Game.Summon("BeetleMaster", new Vector3(5, 0, 15), TeamIndex.Player));
		var tony = Game.Summon("TonySopranoMonsterMaster", new Vector3(0, 0, 30), TeamIndex.Monster, ai: true);
		var ai = tony.master.GetComponent<BaseAI>();
		var call = tony.master.GetComponents<AISkillDriver>().Single(d => d.customName == "ShotCaller");
		Loop.Run(2);
		Assert.Same(first, ai.currentEnemy.characterBody);
		Assert.Equal(1, call.timesSelected);
		Assert.Equal(1, first.GetBuffCount(SopranoCombat.CalledMark));
		Assert.Equal(0, tony.GetBuffCount(SopranoCombat.GabagoolBuff));
		var second = Game.Tough(Game.Summon("BeetleMaster", new Vector3(-5, 0, 20), TeamIndex.Player));
		// A new target makes Tony call again, moving the single mark from the first beetle to the
		// second.
		ai.currentEnemy.gameObject = second.gameObject;
		ai.enemyAttention = 10;
		Loop.Run(1);
		Assert.Equal(0, first.GetBuffCount(SopranoCombat.CalledMark));
		Assert.Equal(1, second.GetBuffCount(SopranoCombat.CalledMark));
		// At 70 percent health Tony eats, gaining the Gabagool stack that was 0 before.
		tony.healthComponent.health = 0.7f * tony.healthComponent.fullHealth;
		Loop.Run(1);
		Assert.Equal(1, tony.GetBuffCount(SopranoCombat.GabagoolBuff));
	}
}
