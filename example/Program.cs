// Plays the host's part: loads the plug-in as the mod loader does, then one death for each line of
// input, with the skills and levels that the arguments give (e.g. Swords=40 Run=12.5).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using CustomSkillLoss;
using UnityEngine;

var plugin = new CustomSkillLossPlugin();
plugin.SendMessage("Awake");

Player.m_localPlayer = new Player();
var skills = new Skills();
var types = new List<Skills.SkillType>();
foreach (var parts in args.Select(arg => arg.Split('=')))
{
    var type = Enum.Parse<Skills.SkillType>(parts[0]);
    skills.GetSkill(type).m_level = float.Parse(parts[1], CultureInfo.InvariantCulture);
    types.Add(type);
}

var frame = Stopwatch.StartNew();
while (Console.ReadLine() != null)
{
    Time.deltaTime = (float)frame.Elapsed.TotalSeconds;
    frame.Restart();
    plugin.SendMessage("Update");
    skills.OnDeath();
    foreach (var type in types)
        Console.WriteLine($"{type} {skills.GetSkill(type).m_level.ToString(CultureInfo.InvariantCulture)}");
}

plugin.SendMessage("OnDestroy");
