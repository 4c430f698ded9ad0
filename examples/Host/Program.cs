// The host's part and no more: BepInEx's chainloader is handed the plug-in assemblies (the
// stand-in mods first, then CyveTix.dll), the engine runs some frames, the log is printed.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

string dir = AppContext.BaseDirectory;
Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
StandInWorld.Lay();
string[] plugins = { "TalmeVik-UI", "Chatter", "SkillsReworked", "EpicLoot", "BetterArchery", "AdventureBackpacks", "TalentTree", "PassivePowers", "CyveTix" };
Chainloader.Start(plugins.Select(p => Path.Combine(dir, p + ".dll")));
Frame.Steps(10);
System.Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, "pelsavex.CyveTix.cfg"));
