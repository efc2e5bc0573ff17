using System;
using System.Linq;
using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace TonySoprano;

/// <summary>
/// A crew member may shoot the crew's called target, else its AI's enemy, while it is alive, hostile,
/// within pistol range and in sight; with aim, the member's aim is turned onto it.
/// </summary>
internal static class GoonTargeting
{
	internal const float Range = 80f;
	internal static CharacterBody Target(CharacterBody goon)
	{
		var ai = goon.master ? goon.master.GetComponent<BaseAI>() : null;
		return SopranoCrew.Target(goon) ?? (ai ? ai.currentEnemy.characterBody : null);
	}
	internal static bool CanAttack(CharacterBody goon, bool aim)
	{
		var target = Target(goon);
		if (!target || !target.healthComponent.alive || target.teamComponent.teamIndex == goon.teamComponent.teamIndex
			|| (target.corePosition - goon.corePosition).sqrMagnitude > Range * Range
			|| Physics.Linecast(goon.corePosition, target.corePosition, LayerIndex.world.mask))
			return false;
		if (aim && goon.inputBank) goon.inputBank.aimDirection = (target.corePosition - goon.corePosition).normalized;
		return true;
	}
}

/// <summary>
/// A goon skill is ready only when its state's own rule allows it.
/// </summary>
public sealed class GoonSkillDef : SkillDef
{
	public override bool IsReady(GenericSkill slot) => base.IsReady(slot) && slot.characterBody
		&& ((GoonAbilityState)Activator.CreateInstance(activationState.stateType)).CanUse(slot.characterBody);
}

public abstract class GoonAbilityState : BaseState
{
	internal const float Nearby = 30f;
	protected float duration = 0.3f;
	internal virtual bool CanUse(CharacterBody body) => true;
	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
	}
	public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
	protected void Shoot(float coefficient)
	{
		GoonTargeting.CanAttack(characterBody, true);
		var ray = GetAimRay();
		new BulletAttack
		{
			owner = gameObject, weapon = gameObject, origin = ray.origin, aimVector = ray.direction,
			damage = damageStat * coefficient, isCrit = RollCrit(), force = FirePistol2.force, procCoefficient = 1f, radius = 0.1f
		}.Fire();
		Util.PlaySound(FirePistol2.firePistolSoundString, gameObject);
	}
	/// <summary>Living crew members on this goon's team within reach, the goon itself included.</summary>
	protected CharacterBody[] Crew(CharacterBody body) => CharacterBody.readOnlyInstancesList.Where(b => b && b.healthComponent.alive
		&& b.GetComponent<SopranoIdentity>() is { IsTony: false } && b.teamComponent.teamIndex == body.teamComponent.teamIndex
		&& (b.corePosition - body.corePosition).sqrMagnitude <= Nearby * Nearby).ToArray();
}

/// <summary>Christopher: six rapid pistol shots.</summary>
public sealed class TriggerHappy : GoonAbilityState
{
	private int fired;
	internal override bool CanUse(CharacterBody body) => GoonTargeting.CanAttack(body, false);
	public override void OnEnter()
	{
		base.OnEnter();
		duration = 6 * 0.1f / Mathf.Max(0.01f, attackSpeedStat);
	}
	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (NetworkServer.active && fired < 6 && fixedAge >= fired * duration / 6)
		{
			fired++;
			Shoot(FirePistol2.damageCoefficient);
		}
	}
}

/// <summary>Christopher: 50% more damage for 6 s, applied by SopranoCombat while the buff lasts.</summary>
public sealed class LooseCannon : GoonAbilityState
{
	internal override bool CanUse(CharacterBody body) => GoonTargeting.CanAttack(body, false);
	public override void OnEnter()
	{
		base.OnEnter();
		if (NetworkServer.active) characterBody.AddTimedBuff(SopranoCombat.LooseCannonBuff, 6f);
	}
}

/// <summary>Paulie: a shot that slows its target by 60% for 4 s.</summary>
public sealed class WatchYourStep : GoonAbilityState
{
	internal override bool CanUse(CharacterBody body) => GoonTargeting.CanAttack(body, false);
	public override void OnEnter()
	{
		base.OnEnter();
		if (!NetworkServer.active) return;
		var target = GoonTargeting.Target(characterBody);
		Shoot(FirePistol2.damageCoefficient);
		if (target && target.healthComponent.alive) target.AddTimedBuff(SopranoCombat.GoonSlow, 4f);
	}
}

/// <summary>Paulie: pays Tony $1 to $100, smaller amounts more often.</summary>
public sealed class OnThePayroll : GoonAbilityState
{
	internal static uint Payout(float roll) => 1u + (uint)(99f * roll * roll + 0.5f);
	internal override bool CanUse(CharacterBody body) => SopranoCrew.Owner(body);
	public override void OnEnter()
	{
		base.OnEnter();
		var owner = SopranoCrew.Owner(characterBody);
		if (NetworkServer.active && owner) owner.GiveMoney(Payout(UnityEngine.Random.value));
	}
}

/// <summary>Silvio: heals the most injured other goon nearby for 10% of its maximum health.</summary>
public sealed class TakeABreather : GoonAbilityState
{
	private CharacterBody Patient(CharacterBody body) => Crew(body).Where(b => b != body && b.healthComponent.health < b.healthComponent.fullHealth)
		.OrderBy(b => b.healthComponent.health / b.healthComponent.fullHealth).FirstOrDefault();
	internal override bool CanUse(CharacterBody body) => Patient(body);
	public override void OnEnter()
	{
		base.OnEnter();
		var patient = Patient(characterBody);
		if (NetworkServer.active && patient) patient.healthComponent.HealFraction(0.1f, default);
	}
}

/// <summary>Silvio: heals nearby goons for 3% of their maximum health each second for 6 s.</summary>
public sealed class BingsHospitality : GoonAbilityState
{
	private int ticks;
	public override void OnEnter()
	{
		base.OnEnter();
		duration = 6f;
	}
	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (NetworkServer.active && ticks < 6 && fixedAge >= ticks + 1f)
		{
			ticks++;
			foreach (var goon in Crew(characterBody)) goon.healthComponent.HealFraction(0.03f, default);
		}
	}
}
