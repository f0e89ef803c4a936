/*
 * Replaces the game's skill penalty on death with a configurable percentage for each skill, loaded
 * through BepInEx. Awake binds one float setting per listed skill type and then applies the
 * Harmony patches. Update polls the config file every two seconds and reloads it when its write
 * time moves forward, with a debounce after each reload. On death the prefix reads the private
 * skill dictionary by reflection, cuts each level by its configured fraction, resets the
 * accumulator and skips the original method. If the dictionary can't be reached, the game's own
 * logic runs instead.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HarmonyLib.Tools;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CustomSkillLoss
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class CustomSkillLossPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "CustomSkillLoss";
        public const string PluginName = "Custom Skill Loss";
        public const string PluginVersion = "1.1.1";
        
        private static CustomSkillLossPlugin _instance;
        private Harmony _harmony;
        /// <summary>
        /// Write time of the config file as last applied; a reload happens only when the file's
        /// time is strictly later than this.
        /// </summary>
        private DateTime _lastConfigWriteTime;
        /// <summary>
        /// Starts at MinValue so the debounce never holds back the first detected change.
        /// </summary>
        private DateTime _lastConfigReloadTime = DateTime.MinValue;
        /// <summary>
        /// Accumulates scaled frame time between file checks.
        /// </summary>
        private float _configCheckTimer = 0f;
        private const float CONFIG_CHECK_INTERVAL = 2f;
        private const double CONFIG_RELOAD_DEBOUNCE_SECONDS = 3.0;
        
        // Simple config - just skill percentages
        private static Dictionary<Skills.SkillType, ConfigEntry<float>> _skillLossConfig;

        void Awake()
        {
            _instance = this;
            // Binding comes before PatchAll so the dictionary exists by the time the prefix first
            // runs.
            InitializeConfig();
            SetupConfigMonitoring();
            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll();
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded!");
        }
        
        void Update()
        {
            // The timer is reset to zero, not reduced by the interval, so overshoot is dropped:
            // 2.03 s of accumulated time becomes 0, not 0.03.
            _configCheckTimer += Time.deltaTime;
            if (_configCheckTimer >= CONFIG_CHECK_INTERVAL)
            {
                _configCheckTimer = 0f;
                CheckConfigFileForChanges();
            }
        }

        private void SetupConfigMonitoring()
        {
            try
            {
                // Baseline for change detection; if the file is absent, MinValue makes any later
                // file count as newer.
                if (File.Exists(Config.ConfigFilePath))
                {
                    _lastConfigWriteTime = File.GetLastWriteTime(Config.ConfigFilePath);
                }
                else
                {
                    _lastConfigWriteTime = DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error setting up config monitoring: {ex.Message}");
            }
        }

        private void CheckConfigFileForChanges()
        {
            try
            {
                if (!File.Exists(Config.ConfigFilePath))
                    return;
                DateTime currentWriteTime = File.GetLastWriteTime(Config.ConfigFilePath);
                // Equal or older times mean nothing new to apply.
                if (currentWriteTime <= _lastConfigWriteTime)
                    return;

                // A write within 3 s of the last reload is left for a later check. For example,
                // after a reload at 0 s, an edit at 2 s is applied by the first check after 3 s.
                if ((DateTime.Now - _lastConfigReloadTime).TotalSeconds < CONFIG_RELOAD_DEBOUNCE_SECONDS)
                {
                    return;
                }

                // Both timestamps are recorded before the reload, so a reload that throws is not
                // retried for the same write time.
                _lastConfigWriteTime = currentWriteTime;
                _lastConfigReloadTime = DateTime.Now;
                // Blocks the Unity main thread for 100 ms before the file is read, stalling that
                // frame.
                Thread.Sleep(100);
                // Re-reads the file into the existing bound entries, so _skillLossConfig sees the
                // new values.
                Config.Reload();
                Logger.LogInfo("Config file reloaded successfully!");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error checking config file: {ex.Message}");
            }
        }
        
        void OnDestroy()
        {
            // Null-conditional covers the case where Awake failed before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }

        private void InitializeConfig()
        {
            _skillLossConfig = new Dictionary<Skills.SkillType, ConfigEntry<float>>();
            
            // Maps 24 skill types to a config section and display name; any type not listed here
            // has no setting and falls back to 5%.
            var skillInfo = new Dictionary<Skills.SkillType, (string category, string name)>
            {
                // Combat Skills
                [Skills.SkillType.Swords] = ("Combat Skills", "Swords"),
                [Skills.SkillType.Knives] = ("Combat Skills", "Knives"),
                [Skills.SkillType.Clubs] = ("Combat Skills", "Clubs"),
                [Skills.SkillType.Polearms] = ("Combat Skills", "Polearms"),
                [Skills.SkillType.Spears] = ("Combat Skills", "Spears"),
                [Skills.SkillType.Blocking] = ("Combat Skills", "Blocking"),
                [Skills.SkillType.Axes] = ("Combat Skills", "Axes"),
                [Skills.SkillType.Bows] = ("Combat Skills", "Bows"),
                [Skills.SkillType.Crossbows] = ("Combat Skills", "Crossbows"),
                [Skills.SkillType.ElementalMagic] = ("Combat Skills", "Elemental Magic"),
                [Skills.SkillType.BloodMagic] = ("Combat Skills", "Blood Magic"),
                [Skills.SkillType.Unarmed] = ("Combat Skills", "Unarmed"),
                
                // Utility Skills
                [Skills.SkillType.Pickaxes] = ("Utility Skills", "Pickaxes"),
                [Skills.SkillType.WoodCutting] = ("Utility Skills", "Woodcutting"),
                [Skills.SkillType.Fishing] = ("Utility Skills", "Fishing"),
                
                // Crafting Skills
                [Skills.SkillType.Cooking] = ("Crafting Skills", "Cooking"),
                [Skills.SkillType.Crafting] = ("Crafting Skills", "Crafting"),
                [Skills.SkillType.Farming] = ("Crafting Skills", "Farming"),
                
                // Movement Skills
                [Skills.SkillType.Jump] = ("Movement Skills", "Jump"),
                [Skills.SkillType.Run] = ("Movement Skills", "Run"),
                [Skills.SkillType.Sneak] = ("Movement Skills", "Sneak"),
                [Skills.SkillType.Swim] = ("Movement Skills", "Swim"),
                [Skills.SkillType.Ride] = ("Movement Skills", "Ride"),
                [Skills.SkillType.Dodge] = ("Movement Skills", "Dodge"),
            };

            foreach (var kvp in skillInfo)
            {
                var skillType = kvp.Key;
                var category = kvp.Value.category;
                var skillName = kvp.Value.name;
                
                // Creates keys such as "Swords Loss %" under the section name, defaulting to 5 and
                // limited to 0–100 by AcceptableValueRange.
                _skillLossConfig[skillType] = Config.Bind(
                    category,
                    $"{skillName} Loss %",
                    5f,
                    new ConfigDescription(
                        $"Percentage of {skillName.ToLower()} skill lost on death (0-100)",
                        new AcceptableValueRange<float>(0f, 100f)
                    )
                );
            }
        }

        /// <summary>
        /// Returns a fraction, not a percent: a setting of 25 yields 0.25, and an unlisted skill
        /// yields 0.05.
        /// </summary>
        public static float GetSkillLossPercentage(Skills.SkillType skillType)
        {
            if (_skillLossConfig.TryGetValue(skillType, out var config))
            {
                return config.Value / 100f; // Convert percentage to decimal
            }
            return 0.05f; // Default 5%
        }
    }

    [HarmonyPatch(typeof(Skills), "OnDeath")]
    public static class SkillsOnDeathPatch
    {
        /// <summary>
        /// Returning false suppresses the original method; the early true returns let the game's
        /// own loss run when the data can't be reached.
        /// </summary>
        static bool Prefix(Skills __instance)
        {
            // The field is looked up by reflection on every death; a null result means the name
            // was not found.
            var skillDataField = typeof(Skills).GetField("m_skillData", BindingFlags.NonPublic | BindingFlags.Instance);
            
            if (skillDataField == null)
            {
                Debug.LogError("CustomSkillLoss: Could not find skill data field");
                return true;
            }

            // The non-generic IDictionary view allows iteration without naming the value type.
            var skillData = skillDataField.GetValue(__instance) as IDictionary;
            if (skillData == null)
            {
                Debug.LogError("CustomSkillLoss: Skill data is not a dictionary");
                return true;
            }

            int affected = 0;
            
            // Simple loop - just loop through skills
            foreach (DictionaryEntry entry in skillData)
            {
                // Entries whose key is not a SkillType are skipped.
                if (!(entry.Key is Skills.SkillType skillType))
                    continue;

                var skillValue = entry.Value;
                if (skillValue == null)
                    continue;

                // Only the value object's fields change, not the dictionary itself, so the
                // enumeration stays valid.
                if (ProcessSkillData(skillValue, skillType))
                {
                    affected++;
                }
            }

            // The message is shown only when a local player exists and at least one skill actually
            // dropped.
            if (Player.m_localPlayer != null && affected > 0)
            {
                try
                {
                    ShowSkillsLoweredMessage();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"CustomSkillLoss: Could not show skills lowered message: {ex.Message}");
                }
            }

            return false; // Skip original method
        }

        /// <summary>
        /// NoInlining keeps the message call in its own frame, so any exception it throws reaches
        /// the try/catch around the call site in Prefix.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowSkillsLoweredMessage()
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered", 0, null, false);
        }

        private static bool ProcessSkillData(object skillData, Skills.SkillType skillType)
        {
            try
            {
                var skillDataType = skillData.GetType();
                // Both are public instance fields; a missing accumulator is tolerated, but a
                // missing level makes the skill count as unaffected.
                var levelField = skillDataType.GetField("m_level", BindingFlags.Public | BindingFlags.Instance);
                var accumulatorField = skillDataType.GetField("m_accumulator", BindingFlags.Public | BindingFlags.Instance);
                
                if (levelField == null)
                    return false;

                // The unboxing cast throws if the field is not a float; the catch below turns that
                // into an unaffected skill.
                float currentLevel = (float)levelField.GetValue(skillData);
                
                // Calculate new level using config
                float skillLossPercent = CustomSkillLossPlugin.GetSkillLossPercentage(skillType);
                
                // A 0% setting or a level of zero or below leaves the skill unchanged and
                // uncounted.
                if (skillLossPercent > 0f && currentLevel > 0f)
                {
                    // For example, level 40 at 0.05 loses 2 and becomes 38; with the range capped
                    // at 100%, Max only guards the floor at zero.
                    float skillLoss = currentLevel * skillLossPercent;
                    float newLevel = Mathf.Max(0f, currentLevel - skillLoss);
                    
                    // Set new level
                    levelField.SetValue(skillData, newLevel);
                    
                    // Reset accumulator
                    accumulatorField?.SetValue(skillData, 0f);
                    // True increments the affected count in Prefix.
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // A failure on one skill is logged and the loop continues with the remaining
                // skills.
                Debug.LogError($"CustomSkillLoss: Error processing {skillType}: {ex.Message}");
                return false;
            }
        }
    }
}
