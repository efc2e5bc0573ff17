/*
 * Checks that the plugin registers the survivor and its allies with the game's catalogs, that the
 * game keeps running without them when the voice manifest is broken, that the model follows the
 * native rig, and that destroying the plugin unhooks it. Registration is checked through log lines
 * in Debug.Lines, catalog lookups, GameAssets collections and language tokens. The manifest test
 * runs the example game as a separate dotnet process from a temporary copy of the build output.
 * The unload test finds handlers by reading static delegate fields through reflection and matching
 * their declaring assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;
using Debug = UnityEngine.Debug;

namespace TonySoprano.Tests;

public sealed class StartTests : RunTest
{
	[Fact]
	public void LoadRegistersTheSurvivorAndItsParts()
	{
		var tony = Game.Tony;
		Assert.Contains(Debug.Lines, l => l.Contains("Tony Soprano 0.11.0 registered"));
		// Exactly one log line must carry the body and survivor indices, and both must match what
		// the catalogs hold.
		var check = Debug.Lines.Select(l => Regex.Match(l, @"Tony catalog check: body=(\d+); survivor=(\d+)")).Single(m => m.Success);
		Assert.Equal((int)BodyCatalog.FindBodyIndex(tony.bodyPrefab), int.Parse(check.Groups[1].Value));
		Assert.Equal((int)tony.survivorIndex, int.Parse(check.Groups[2].Value));
		Assert.Equal("TonySopranoDisplay", tony.displayPrefab.name);
		foreach (var name in new[] { "TonySopranoBody", "SopranoPaulieBody", "SopranoSilvioBody", "SopranoChristopherBody" })
			Assert.True(BodyCatalog.FindBodyPrefab(name));
		foreach (var name in new[] { "TonySopranoMonsterMaster", "SopranoPaulieMaster", "SopranoSilvioMaster", "SopranoChristopherMaster" })
			Assert.Contains(GameAssets.masters, m => m.name == name);
		// Exactly six buffs with the Soprano prefix and thirteen entity states are registered.
		Assert.Equal(6, GameAssets.buffs.Count(b => b.name.StartsWith("Soprano")));
		Assert.Equal(13, GameAssets.states.Length);
		var families = tony.bodyPrefab.GetComponent<SkillLocator>();
		// Variant counts per slot, in the order primary, secondary, utility, special, must be 2,
		// 2, 1, 2.
		Assert.Equal(new[] { 2, 2, 1, 2 }, new[] { families.primary, families.secondary, families.utility, families.special }.Select(s => s.skillFamily.variants.Length));
		Assert.All(new[] { families.primary, families.secondary, families.utility, families.special }, s => Assert.Contains(s.skillFamily, GameAssets.families));
		Assert.All(families.primary.skillFamily.variants, v => Assert.Contains(v.skillDef, GameAssets.skills));
		Assert.Equal("Tony Soprano", Language.GetString("TONY_NAME"));
		Assert.Equal("The Bing's Hospitality", Language.GetString("GOON_HOSPITALITY"));
	}

	/// <summary>
	/// The null case deletes the manifest; the other case overwrites it with a schema 3 manifest
	/// listing one clip.
	/// </summary>
	[Theory]
	[InlineData(null)]
	[InlineData("{\"schema\":3,\"clips\":[{\"actor\":\"tony\",\"category\":\"General\",\"file\":\"a.wav\",\"duration\":1}]}")]
	public void BrokenVoiceManifestLeavesTheGameRunningWithoutTony(string manifest)
	{
		// The whole build output is copied to a unique temp folder so the manifest can be deleted
		// or rewritten without touching the copy the test process loads.
		var folder = Path.Combine(Path.GetTempPath(), "tony-" + Guid.NewGuid().ToString("N"));
		foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
		{
			var target = Path.Combine(folder, Path.GetRelativePath(AppContext.BaseDirectory, file));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target);
		}
		var path = Path.Combine(folder, "assets", "voice", "manifest.json");
		if (manifest == null) File.Delete(path); else File.WriteAllText(path, manifest);
		// Runs example.dll with arguments 0000 and 1; the output must show registration failing,
		// no catalog check, and a Commando run that ends after one second with exit code 0.
		var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(folder, "example.dll")}\" 0000 1") { RedirectStandardOutput = true };
		using var process = Process.Start(start);
		var output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		// The folder is deleted before the asserts, so a failing assertion still leaves no temp
		// copy behind.
		Directory.Delete(folder, true);
		Assert.Equal(0, process.ExitCode);
		Assert.Contains("Tony Soprano could not register", output);
		Assert.DoesNotContain("Tony catalog check", output);
		Assert.Contains("Run started as Commando", output);
		Assert.Contains("Run ended after 1 s", output);
	}

	[Fact]
	public void ModelCopiesTheNativePoseAndHidesPistolsForMadeMen()
	{
		Game.Start("0000");
		var model = Game.Player.modelLocator.modelTransform;
		var infos = model.GetComponent<CharacterModel>().baseRendererInfos;
		Assert.Equal(new[] { "TonyMesh_0", "TonyPistol_l", "TonyPistol_r" }, infos.Select(i => i.renderer.name));
		// Every renderer besides the three base infos must be hidden.
		Assert.All(model.GetComponentsInChildren<Renderer>(true).Except(infos.Select(i => i.renderer)), r => Assert.False(r.isVisible));
		var mesh = ((SkinnedMeshRenderer)infos[0].renderer).sharedMesh;
		// For each triangle the face normal from the cross product of two edges must point the
		// same way as the sum of its three vertex normals, so winding and normals agree.
		for (var i = 0; i < mesh.triangles.Length; i += 3)
		{
			var (a, b, c) = (mesh.triangles[i], mesh.triangles[i + 1], mesh.triangles[i + 2]);
			var face = Vector3.Cross(mesh.vertices[b] - mesh.vertices[a], mesh.vertices[c] - mesh.vertices[a]);
			Assert.True(Vector3.Dot(face, mesh.normals[a] + mesh.normals[b] + mesh.normals[c]) > 0);
		}
		var skins = model.GetComponent<ModelSkinController>();
		Assert.Equal("TonySoprano_Default", skins.skins[skins.currentSkinIndex].name);
		var native = model.GetComponentsInChildren<Transform>().Single(t => t.name == "upper_arm.l");
		var rig = model.GetComponentsInChildren<Transform>().Single(t => t.name == "ValveBiped.Bip01_L_UpperArm");
		var before = rig.rotation;
		// Turning the native upper arm 30° about forward must turn the rig's upper arm by the same
		// 30° after one frame, within one degree.
		native.localRotation = Quaternion.AngleAxis(30, Vector3.forward) * native.localRotation;
		Loop.Frame();
		Assert.Equal(30, Quaternion.Angle(before, rig.rotation), 1);
		Assert.True(infos[1].renderer.isVisible);
		// The run is ended so a second run can start with another string, where the body mesh
		// shows and both pistols are hidden.
		Run.instance.End();

		Game.Start("1000");
		infos = Game.Player.modelLocator.modelTransform.GetComponent<CharacterModel>().baseRendererInfos;
		Assert.True(infos[0].renderer.isVisible);
		Assert.False(infos[1].renderer.isVisible || infos[2].renderer.isVisible);
	}
}

[Collection("Unload")]
public sealed class UnloadTests : RunTest
{
	/// <summary>
	/// Reads a static delegate field by name and returns its invocation list, or an empty array
	/// when the field doesn't exist or holds null.
	/// </summary>
	static Delegate[] Handlers(Type type, string name)
		=> (type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(null) as Delegate)?.GetInvocationList() ?? Array.Empty<Delegate>();

	[Fact]
	public void DestroyingThePluginRemovesEveryHandlerAndStopsTheVoice()
	{
		var hooks = new (Type, string)[]
		{
			(typeof(On.RoR2.HealthComponent), "TakeDamage"), (typeof(On.RoR2.Inventory), "GetItemCountEffective_ItemIndex"),
			(typeof(On.RoR2.CharacterBody), "RecalculateStats"), (typeof(GlobalEventManager), "onServerDamageDealt"),
			(typeof(GlobalEventManager), "onCharacterDeathGlobal"), (typeof(Inventory), "onInventoryChangedGlobal"),
			(typeof(RecalculateStatsAPI), "GetStatCoefficients"), (typeof(BossGroup), "onBossGroupDefeatedServer"),
			(typeof(OutlineHighlight), "onPreRenderOutlineHighlight"), (typeof(RoR2Application), "onLoad"),
			(typeof(Run), "onRunStartGlobal"), (typeof(Run), "onRunDestroyGlobal"), (typeof(Stage), "onServerStageComplete")
		};
		// A handler counts as the plugin's when its method is declared in the plugin's assembly.
		bool Ours(Delegate d) => d.Method.DeclaringType.Assembly == typeof(Plugin).Assembly;
		Game.Start("1000");
		Loop.Run(1);
		// At least one hook must carry a plugin handler first, so the final check can't pass on
		// lists that were never filled.
		Assert.Contains(hooks, h => Handlers(h.Item1, h.Item2).Any(Ours));
		SopranoVoice.Receive(0);
		Assert.True(NativeVoice.Busy);
		// Destroying the plugin component must stop a playing line at once, before the run ends.
		UnityEngine.Object.DestroyImmediate(Game.Plugin);
		Assert.False(NativeVoice.Busy);
		Run.instance.End();
		Assert.All(hooks, h => Assert.DoesNotContain(Handlers(h.Item1, h.Item2), Ours));
	}
}
