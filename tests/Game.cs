/*
 * Shared helpers for the crew tests: they load the TonySoprano plug-in once, start a seeded run as
 * Tony, summon and toughen bodies, press skills, deal hits, build walls and count items. Runs
 * share Run.instance, so the assembly disables parallel tests and RunTest ends each run.
 * UnloadLast puts collections whose names contain Unload after the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("TonySoprano.Tests.UnloadLast", "TonySoprano.Tests")]

namespace TonySoprano.Tests;

/// <summary>The plug-in loaded once, as the start loads it, and a run set up as the start sets it up.</summary>
static class Game
{
	internal static readonly BaseUnityPlugin Plugin = Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "TonySoprano.dll")).Single();
	/// <summary>
	/// Static field initializers run before this body, so the plug-in is loaded before
	/// FinishLoading.
	/// </summary>
	static Game() => RoR2Application.FinishLoading();
	internal static SurvivorDef Tony => GameAssets.survivors.Single(s => s.cachedName == "TonySoprano");
	internal static CharacterBody Player => Run.instance.player.GetBody();

	internal static Run Start(string loadout)
	{
		// A fixed seed makes random rolls repeat from test to test.
		UnityEngine.Random.InitState(7);
		var run = Run.Begin(Tony, loadout);
		// Zero base crit keeps Tony's hits from critting.
		Player.baseCrit = 0;
		Player.RecalculateStats();
		Loop.Frame();
		return run;
	}

	internal static CharacterBody Summon(string master, Vector3 at, TeamIndex team = TeamIndex.Monster, bool ai = false)
	{
		var prefab = GameAssets.masters.Single(p => p.name == master);
		var spawned = new MasterSummon { masterPrefab = prefab, position = at, rotation = Quaternion.identity, teamIndexOverride = team }.Perform();
		// Summons stand idle unless ai is true.
		spawned.GetComponent<RoR2.CharacterAI.BaseAI>().enabled = ai;
		return spawned.GetBody();
	}
	internal static CharacterBody Enemy(Vector3 at, bool ai = false) => Summon("BeetleMaster", at, TeamIndex.Monster, ai);
	internal static CharacterBody Tough(CharacterBody body)
	{
		body.baseMaxHealth = 1e6f;
		body.RecalculateStats();
		return body;
	}

	internal static void Aim(Vector3 point) => Player.inputBank.aimDirection = (point - Player.corePosition).normalized;
	internal static void Press(SkillSlot slot)
	{
		Run.instance.player.playerCharacterMasterController.Press(slot);
		// One frame lets the press take effect, so callers can assert on it straight away.
		Loop.Frame();
	}
	internal static void Hit(CharacterBody attacker, CharacterBody victim, float damage)
		=> victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, position = victim.corePosition });
	internal static GameObject Wall(Vector3 center, Vector3 size)
	{
		// The wall object sits at the origin on the world layer, so the box center is its world
		// position.
		var wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
		var box = wall.AddComponent<BoxCollider>();
		box.center = center; box.size = size;
		return wall;
	}
	internal static int Count(CharacterMaster master, string item) => master.inventory.GetItemCountPermanent(ItemCatalog.FindItemIndex(item));
}

/// <summary>Each test ends the run it started.</summary>
public abstract class RunTest : IDisposable
{
	public void Dispose() { if (Run.instance) Run.instance.End(); }
}

public sealed class UnloadLast : ITestCollectionOrderer
{
	public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
		=> collections.OrderBy(c => c.DisplayName.Contains("Unload") ? 1 : 0);
}
