/*
 * Drives simulated runs to check each skill of the survivor by pressing a slot, stepping frames or
 * seconds, and asserting on health, buffs, money, armor, entity states and camera outlines. Each
 * test starts its own run with a four-character start string, spawns enemies at fixed offsets and
 * aims at their core positions before pressing. Damage bonuses are read from the gap between the
 * amount passed to Game.Hit and the health actually lost, so a 10-point hit that removes 11 health
 * means a 10% bonus.
 */
using System.IO;
using System.Linq;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace TonySoprano.Tests;

public sealed class SkillTests : RunTest
{
	/// <summary>
	/// Ten units along +z, the offset most tests spawn their main enemy at.
	/// </summary>
	static readonly Vector3 Ahead = new(0, 0, 10);

	/// <summary>
	/// Reads the first Int32 the state writes in OnSerialize; the pistol test expects it to go from
	/// 0 on the first shot to 1 on the next.
	/// </summary>
	static int Step(EntityState state)
	{
		var writer = new NetworkWriter();
		state.OnSerialize(writer);
		return new NetworkReader(writer.ToArray()).ReadInt32();
	}

	[Fact]
	public void WasteManagementAlternatesPistolsAtItsCadence()
	{
		Game.Start("0000");
		var enemy = Game.Enemy(Ahead);
		Game.Aim(enemy.corePosition);
		var weapon = EntityStateMachine.FindByCustomName(Game.Player.gameObject, "Weapon");
		var health = enemy.healthComponent.health;
		Game.Press(SkillSlot.Primary);
		Loop.Frame();
		Assert.Equal(0, Step(Assert.IsType<WasteManagement>(weapon.state)));
		// The first shot lands in the same frame: health drops by player damage times
		// FirePistol2.damageCoefficient, compared to zero decimal places.
		Assert.Equal(health - Game.Player.damage * FirePistol2.damageCoefficient, enemy.healthComponent.health, 0);
		health = enemy.healthComponent.health;
		Game.Press(SkillSlot.Primary);
		Loop.Frame();
		// A second press one frame later deals no damage, so the skill does not fire faster than
		// its cadence.
		Assert.Equal(health, enemy.healthComponent.health, 0);
		// After one second of simulated time the next press fires and the step reads 1, so the
		// pistols alternate.
		Loop.Run(1);
		Game.Press(SkillSlot.Primary);
		Loop.Frame();
		Assert.Equal(1, Step(Assert.IsType<WasteManagement>(weapon.state)));
		Assert.True(enemy.healthComponent.health < health);
	}

	[Fact]
	public void KillsAndBossGroupsGiveScrapThatAddsStats()
	{
		var run = Game.Start("0000");
		var player = run.player;
		int Scrap() => new[] { "ScrapWhite", "ScrapGreen", "ScrapRed", "ScrapYellow" }.Sum(s => Game.Count(player, s));
		// A hundred kills credited to the player must give at least one and at most fifteen scrap
		// of any tier, so scrap from kills is a chance rather than one per kill.
		for (var i = 0; i < 100; i++) Game.Enemy(Ahead).healthComponent.Suicide(Game.Player.gameObject);
		var fromKills = Scrap();
		Assert.InRange(fromKills, 1, 15);
		var boss = new GameObject("Boss").AddComponent<BossGroup>();
		boss.AddBossMember(Game.Enemy(Ahead).master);
		// Killing the only boss member defeats the group, and after one second exactly one more
		// scrap has arrived.
		boss.members[0].GetBody().healthComponent.Suicide();
		Loop.Run(1);
		Assert.Equal(1, Scrap() - fromKills);
		var before = Game.Player.maxHealth;
		player.inventory.GiveItemPermanent(ItemCatalog.FindItemIndex("ScrapRed"));
		Loop.Frame();
		// One red scrap raises max health by exactly 60, compared to two decimals.
		Assert.Equal(before + 60, Game.Player.maxHealth, 2);
	}

	[Fact]
	public void ShotCallerMarksAmplifiesExecutesAndOutlinesRed()
	{
		Game.Start("0000");
		var first = Game.Enemy(Ahead);
		var second = Game.Enemy(new Vector3(3, 0, 10));
		Game.Aim(first.corePosition);
		Game.Press(SkillSlot.Secondary);
		Assert.Equal(1, first.GetBuffCount(SopranoCombat.CalledMark));
		var health = first.healthComponent.health;
		Game.Hit(Game.Player, first, 10);
		// A 10-damage hit on the marked enemy removes 11 health, a 10% bonus.
		Assert.Equal(health - 11, first.healthComponent.health, 2);
		Loop.Frame();
		var outline = Camera.main.GetComponent<OutlineHighlight>();
		// After a frame the marked body has a red entry in the camera's highlight queue.
		Assert.Contains(outline.highlightQueue, h => h.color.Equals(Color.red) && h.renderer.GetComponentInParent<CharacterBody>() == first);
		// At 0.5% of full health a 0.001 hit still kills, and the death report must name the
		// player as attacker; the handler is removed right after so it can't fire in later tests.
		first.healthComponent.health = first.healthComponent.fullHealth * 0.005f;
		DamageReport death = null;
		void Died(DamageReport report) => death = report;
		GlobalEventManager.onCharacterDeathGlobal += Died;
		Game.Hit(Game.Player, first, 0.001f);
		GlobalEventManager.onCharacterDeathGlobal -= Died;
		Assert.Same(Game.Player, death?.attackerBody);
		Loop.Run(0.5f);
		Game.Aim(second.corePosition);
		var third = Game.Enemy(new Vector3(-3, 0, 10));
		Game.Press(SkillSlot.Secondary);
		Assert.Equal(1, second.GetBuffCount(SopranoCombat.CalledMark));
		Loop.Run(0.5f);
		Game.Aim(third.corePosition);
		Game.Press(SkillSlot.Secondary);
		// Marking the third enemy clears the mark on the second, so in this sequence one called
		// mark stands at a time.
		Assert.Equal(0, second.GetBuffCount(SopranoCombat.CalledMark));
		Assert.Equal(1, third.GetBuffCount(SopranoCombat.CalledMark));
	}

	[Fact]
	public void ShotCallerNeedsSightAndTheCone()
	{
		Game.Start("0000");
		var hidden = Game.Enemy(Ahead);
		var wide = Game.Enemy(new Vector3(5, 0, 5));
		// The wall stands between the player and the hidden enemy, while the wide enemy sits 45
		// degrees off the aim line; neither may be marked.
		Game.Wall(new Vector3(0, 1, 5), new Vector3(2, 3, 0.5f));
		Game.Aim(hidden.corePosition);
		Game.Press(SkillSlot.Secondary);
		Assert.All(new[] { hidden, wide }, e => Assert.Equal(0, e.GetBuffCount(SopranoCombat.CalledMark)));
		var far = Game.Enemy(new Vector3(-60, 0, 115));
		var near = Game.Enemy(new Vector3(-16.7f, 0, 36.4f));
		Loop.Run(0.5f);
		// Aiming at the far enemy, about 130 units out, marks the near one at about 40 units
		// instead and leaves the far one unmarked.
		Game.Aim(far.corePosition);
		Game.Press(SkillSlot.Secondary);
		Assert.Equal(0, far.GetBuffCount(SopranoCombat.CalledMark));
		Assert.Equal(1, near.GetBuffCount(SopranoCombat.CalledMark));
	}

	[Fact]
	public void ShakedownAddsTheOwnersMoneyAndPays()
	{
		var run = Game.Start("0100");
		var enemy = Game.Enemy(Ahead);
		Game.Aim(enemy.corePosition);
		// Under this start string the secondary applies ShakedownBuff and no CalledMark.
		Game.Press(SkillSlot.Secondary);
		Assert.Equal(1, enemy.GetBuffCount(SopranoCombat.ShakedownBuff));
		Assert.Equal(0, enemy.GetBuffCount(SopranoCombat.CalledMark));
		run.player.money = 1000;
		var health = enemy.healthComponent.health;
		Game.Hit(Game.Player, enemy, 10);
		var paid = run.player.money - 1000;
		// A 10-damage hit removes 20 health, so the shakedown doubles damage; whatever that hit
		// paid is kept in paid.
		Assert.Equal(health - 20, enemy.healthComponent.health, 2);
		Game.Tough(enemy);
		// Sixty tiny hits on a toughened enemy must add between 1 and 20 money beyond the first
		// payment.
		for (var i = 0; i < 60; i++) Game.Hit(Game.Player, enemy, 0.01f);
		Assert.InRange(run.player.money - 1000 - paid, 1u, 20u);
		Loop.Frame();
		var outline = Camera.main.GetComponent<OutlineHighlight>();
		// The shakedown target is outlined in a gold-orange (1, .75, .15).
		Assert.Contains(outline.highlightQueue, h => h.color.Equals(new Color(1, .75f, .15f)));
	}

	[Fact]
	public void VarsityAthleteStrikesOnceWithStunButNotThroughWalls()
	{
		Game.Start("0000");
		var struck = Game.Enemy(new Vector3(0, 0, 4));
		var shielded = Game.Enemy(new Vector3(1.6f, 0, 6));
		// The wall spans x 0.8 to 1.0 and z 0 to 10, between the dash path and the shielded enemy,
		// while the struck enemy sits 4 units ahead on the path.
		Game.Wall(new Vector3(0.9f, 1.5f, 5), new Vector3(0.2f, 3, 10));
		Game.Aim(new Vector3(0, 1, 20));
		var full = struck.healthComponent.health;
		Game.Press(SkillSlot.Utility);
		Loop.Run(0.1f);
		// A tenth of a second into the dash the player has 100 armor and the struck enemy is in
		// StunState.
		Assert.Equal(100, Game.Player.armor, 1);
		Assert.IsType<StunState>(EntityStateMachine.FindByCustomName(struck.gameObject, "Body").state);
		Loop.Run(1);
		// After the dash the struck enemy has lost between 3× damage minus 1.5 and 3× damage, a
		// single strike; the shielded one is untouched, the player ends past z 6 and armor is back
		// to 0.
		Assert.InRange(full - struck.healthComponent.health, 3 * Game.Player.damage - 1.5f, 3 * Game.Player.damage);
		Assert.Equal(shielded.healthComponent.fullHealth, shielded.healthComponent.health, 1);
		Assert.True(Game.Player.corePosition.z > 6);
		Assert.Equal(0, Game.Player.armor, 1);
	}

	[Fact]
	public void GabagoolCostsHealthGivesBarrierAndDamageAndCanKill()
	{
		Game.Start("0000");
		var body = Game.Player;
		var self = body.healthComponent;
		var enemy = Game.Enemy(Ahead);
		Game.Press(SkillSlot.Special);
		var before = body.healthComponent.health;
		Loop.Run(0.5f);
		Assert.Equal(1, body.GetBuffCount(SopranoCombat.GabagoolBuff));
		// Half a second after the cast the buff is up, 2% of full health was spent, and barrier
		// sits between 14% and 15% of full health.
		Assert.Equal(before - 0.02f * body.healthComponent.fullHealth, body.healthComponent.health, 0);
		Assert.InRange(body.healthComponent.barrier, 0.14f * body.healthComponent.fullHealth, 0.15f * body.healthComponent.fullHealth);
		var health = enemy.healthComponent.health;
		Game.Hit(body, enemy, 10);
		// A 10-damage hit removes 10.5 health, a 5% bonus.
		Assert.Equal(health - 10.5f, enemy.healthComponent.health, 2);
		Loop.Run(5);
		// At 1% health with no barrier, a second cast five seconds later costs 2% and must kill
		// the player.
		body.healthComponent.health = 0.01f * body.healthComponent.fullHealth;
		body.healthComponent.barrier = 0;
		Game.Press(SkillSlot.Special);
		Loop.Run(0.6f);
		Assert.False(self.alive);
	}

	[Fact]
	public void TheDonMarksEveryEnemyForThirtySecondsAndHealsGoons()
	{
		Game.Start("0001");
		var enemies = new[] { Game.Enemy(Ahead), Game.Enemy(new Vector3(-40, 0, -40)) };
		// The goon is summoned on the player team and dropped to 1 health, so the full-health
		// check proves the cast healed it.
		var goon = Game.Summon("SopranoPaulieMaster", new Vector3(2, 0, 0), TeamIndex.Player);
		goon.healthComponent.health = 1;
		Game.Press(SkillSlot.Special);
		Loop.Frame();
		Assert.All(enemies, e => Assert.Equal(1, e.GetBuffCount(SopranoCombat.CalledMark)));
		Assert.Equal(0, goon.GetBuffCount(SopranoCombat.CalledMark));
		Assert.Equal(goon.healthComponent.fullHealth, goon.healthComponent.health, 1);
		// Advancing fixedTime by 30 puts the clock past the marks' lifetime, so one frame later
		// both marks are gone.
		Time.fixedTime += 30;
		Loop.Frame();
		Assert.All(enemies, e => Assert.Equal(0, e.GetBuffCount(SopranoCombat.CalledMark)));
	}
}
