/*
 * Tests voice timing, clip choice, shared cooldowns and failure handling by watching the private
 * map of last-chosen clips in SopranoVoice and the NativeVoice busy flag, with a native frame
 * counter showing how much audio reached the device.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using RoR2;
using UnityEngine;
using Xunit;

namespace TonySoprano.Tests;

public sealed class VoiceTests : RunTest
{
	[DllImport("winmm")] static extern ulong standin_frames_received();
	/// <summary>
	/// Maps a voice key to the index of its last chosen clip, read by reflection; Chosen gives -1
	/// for a key not yet played.
	/// </summary>
	static readonly Dictionary<string, int> Last = (Dictionary<string, int>)typeof(SopranoVoice).GetField("last", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
	static int Chosen(string key) => Last.TryGetValue(key, out var index) ? index : -1;

	/// <summary>
	/// Steps frames until any key appears in Last or limit seconds of fixed time pass, and returns
	/// the time taken.
	/// </summary>
	static float RunUntil(string[] keys, float limit)
	{
		var start = Time.fixedTime;
		while (!keys.Any(Last.ContainsKey) && Time.fixedTime - start < limit) Loop.Frame();
		return Time.fixedTime - start;
	}

	static void PlayOut()
	{
		// Waits up to 300 rounds of a 5 ms sleep plus one frame for playback to finish.
		for (var i = 0; i < 300 && NativeVoice.Busy; i++) { Thread.Sleep(5); Loop.Frame(); }
		Assert.False(NativeVoice.Busy);
	}

	[Fact]
	public void IdleLinesComeOnTimeAndPlayOnTheDevice()
	{
		Game.Start("1000");
		var begin = Time.fixedTime;
		var frames = standin_frames_received();
		Assert.InRange(RunUntil(new[] { "tony/General" }, 130), 60, 120);
		Assert.True(NativeVoice.Busy);
		PlayOut();
		// The device must have received the chosen clip's length times 22050 frames, for example
		// 4410 when index 0, the 0.2-second clip, was picked.
		Assert.Contains((ulong)new[] { 0.2f, 0.26f }.Select(d => d * 22050).ElementAt(Chosen("tony/General")), new[] { standin_frames_received() - frames });
		RunUntil(new[] { "paulie/General", "silvio/General", "christopher/General" }, 260);
		Assert.InRange(Time.fixedTime - begin, 120, 241);
	}

	[Fact]
	public void DamageLinesWaitTwentySecondsAndNeverRepeatAClip()
	{
		Game.Start("0000");
		var enemy = Game.Enemy(new Vector3(0, 0, 10));
		Game.Hit(enemy, Game.Player, 1);
		var first = Chosen("tony/DamageTaken");
		Assert.InRange(first, 2, 3);
		PlayOut();
		Loop.Run(2);
		Game.Hit(enemy, Game.Player, 1);
		Assert.False(NativeVoice.Busy);
		Loop.Run(18);
		Game.Hit(enemy, Game.Player, 1);
		// With the first pick 2 or 3, 5 - first is the other one, so the clip never repeats; the
		// hit at two seconds plays nothing because twenty seconds haven't passed.
		Assert.Equal(5 - first, Chosen("tony/DamageTaken"));
	}

	[Fact]
	public void MarkingAndEatingLinesShareATenSecondCooldown()
	{
		Game.Start("0000");
		var enemy = Game.Enemy(new Vector3(0, 0, 10));
		Game.Aim(enemy.corePosition);
		Game.Press(SkillSlot.Secondary);
		Assert.InRange(Chosen("tony/TargetMarked"), 4, 5);
		PlayOut();
		Game.Press(SkillSlot.Special);
		Loop.Run(1);
		// Eating one second after a mark line plays nothing, while after ten seconds in all the
		// eating line picks index 6 or 7.
		Assert.Equal(-1, Chosen("tony/EatingFood"));
		Loop.Run(9);
		Game.Press(SkillSlot.Special);
		Loop.Run(1);
		Assert.InRange(Chosen("tony/EatingFood"), 6, 7);
	}

	[Fact]
	public void BrokenClipsAreLoggedAndTheRunEndStopsTheVoice()
	{
		var folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets", "voice");
		var clips = new[] { Path.Combine(folder, "tony_general_1.wav"), Path.Combine(folder, "tony_general_2.wav") };
		// Both general clips are moved aside and the second is rewritten as text, so one is
		// missing and one unreadable; the finally block restores the originals.
		foreach (var clip in clips) File.Move(clip, clip + ".bak");
		var run = Game.Start("0000");
		try
		{
			File.WriteAllText(clips[1], "not a wave");
			SopranoVoice.Receive(0);
			SopranoVoice.Receive(1);
			Loop.Run(1);
		}
		finally
		{
			foreach (var clip in clips) { File.Delete(clip); File.Move(clip + ".bak", clip); }
		}
		// Both failed plays must be logged among the last three lines.
		Assert.Equal(2, Debug.Lines.TakeLast(3).Count(l => l.Contains("Tony voice could not play: ")));
		SopranoVoice.Receive(0);
		Assert.True(NativeVoice.Busy);
		run.End();
		Assert.False(NativeVoice.Busy);
	}
}
