// Plain stand-in for the game's own classes that the plug-in patches and calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    public enum SkillType
    {
        Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Fishing,
        Cooking, Crafting, Farming,
        Jump, Run, Sneak, Swim, Ride, Dodge,
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out var skill))
            m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    /// <summary>
    /// The game's own loss on death: each skill loses a quarter of its level.
    /// </summary>
    public void OnDeath()
    {
        foreach (var skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * 0.25f;
            skill.m_accumulator = 0f;
        }
    }
}

public class Character
{
    /// <summary>
    /// Writes the message as the HUD would show it.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool flag)
    {
        Console.WriteLine($"{type}: {msg}");
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
    }
}
