// The start: does the host's part for the plug-in and no more. Loads TonySoprano.dll as BepInEx
// does, finishes loading the game, runs as Tony with the loadout given (a variant digit per skill
// slot, e.g. 1010) for the seconds given, ends the run and destroys the plug-in.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;

var loadout = args.Length > 0 ? args[0] : "0000";
var seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 10f;
var plugins = Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "TonySoprano.dll"));
RoR2Application.FinishLoading();
var survivor = GameAssets.survivors.FirstOrDefault(s => s.cachedName == "TonySoprano") ?? GameAssets.survivors[0];
Debug.Log($"Run started as {survivor.cachedName} with loadout {loadout}");
var run = Run.Begin(survivor, loadout);
Loop.Run(seconds);
run.End();
Debug.Log($"Run ended after {seconds} s");
foreach (var plugin in plugins) UnityEngine.Object.DestroyImmediate(plugin);
