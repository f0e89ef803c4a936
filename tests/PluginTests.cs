/*
 * Runs the plug-in under xUnit against the stubs, giving each test a fresh plug-in, a fresh Skills
 * and a config file that was deleted or written by hand, and capturing console output to check the
 * messages. Start writes any config text before Awake, so that Bind reads it. SetShare edits one
 * share on disk, Frame advances time and calls Update, and Die sets a level, runs the game's
 * OnDeath and reads the level back. Dispose sends OnDestroy, so one test's changed death loss does
 * not carry into the next.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace CustomSkillLoss.Tests
{
    /// <summary>
    /// Drives the plug-in as the host does: Awake, Update and OnDestroy, and the game's own OnDeath.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// This path has to match the one the stub BaseUnityPlugin builds from the plug-in's GUID,
        /// so the tests touch the same file the plug-in binds.
        /// </summary>
        private static readonly string ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config", "CustomSkillLoss.cfg"));
        private readonly StringWriter _output = new StringWriter();
        private readonly Skills _skills = new Skills();
        private CustomSkillLossPlugin _plugin;

        public PluginTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // With the file deleted, each test starts from the defaults unless Start writes one;
            // SetOut sends the stub loggers and Character.Message into _output.
            File.Delete(ConfigPath);
            Console.SetOut(_output);
            Player.m_localPlayer = new Player();
        }

        public void Dispose() => _plugin?.SendMessage("OnDestroy");

        private void Start(string config = null)
        {
            if (config != null)
                File.WriteAllText(ConfigPath, config);
            _plugin = new CustomSkillLossPlugin();
            _plugin.SendMessage("Awake");
        }

        private static void SetShare(string skill, string share)
        {
            var writeTime = File.GetLastWriteTime(ConfigPath);
            // The regex's ".*" runs to the end of the line, so it replaces the whole old value:
            // "Swords Loss % = 5" becomes "Swords Loss % = 50".
            File.WriteAllText(ConfigPath, Regex.Replace(File.ReadAllText(ConfigPath), $"{skill} Loss % = .*", $"{skill} Loss % = {share}"));
            // The last-write time moves one second past the old one, so the rewrite counts as
            // newer even when it lands within the same clock tick as the save.
            File.SetLastWriteTime(ConfigPath, writeTime.AddSeconds(1));
        }

        private void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            _plugin.SendMessage("Update");
        }

        private float Die(Skills.SkillType skillType, float level)
        {
            _skills.GetSkill(skillType).m_level = level;
            _skills.OnDeath();
            return _skills.GetSkill(skillType).m_level;
        }

        [Fact]
        public void Load_BindsEachSkillAndKeepsTheFilesShares()
        {
            Start("[Combat Skills]\nKnives Loss % = 25\n");

            var config = File.ReadAllText(ConfigPath);
            Assert.Contains("[Combat Skills]", config);
            Assert.Contains("Swords Loss % = 5", config);
            Assert.Contains("Knives Loss % = 25", config);
            Assert.Contains("[Movement Skills]", config);
            Assert.Contains("Dodge Loss % = 5", config);
            Assert.Contains("Custom Skill Loss 1.1.1 loaded!", _output.ToString());
        }

        [Fact]
        public void Death_LowersEachSkillByItsShareInPlaceOfTheGames()
        {
            Start("[Combat Skills]\nSwords Loss % = 25\n");
            var swords = _skills.GetSkill(Skills.SkillType.Swords);
            var run = _skills.GetSkill(Skills.SkillType.Run);
            swords.m_level = 40f;
            swords.m_accumulator = 0.5f;
            run.m_level = 10f;
            run.m_accumulator = 0.5f;

            _skills.OnDeath();

            // Swords loses 25% of 40, leaving 30. Run has no share in the file, so it takes the
            // default 5% of 10 and is left at 9.5, not the game's 7.5. Both accumulators are
            // cleared.
            Assert.Equal((30f, 0f, 9.5f, 0f), (swords.m_level, swords.m_accumulator, run.m_level, run.m_accumulator));
            Assert.Contains("TopLeft: $msg_skills_lowered", _output.ToString());
        }

        [Fact]
        public void Update_ReloadsTheWrittenFile()
        {
            Start();
            SetShare("Swords", "50");

            Frame(2f);

            Assert.Contains("Config file reloaded successfully!", _output.ToString());
            // The reloaded 50% share halves 40 to 20.
            Assert.Equal(20f, Die(Skills.SkillType.Swords, 40f));
        }

        [Fact]
        public void Destroy_LeavesTheGamesOwnLoss()
        {
            Start();

            _plugin.SendMessage("OnDestroy");

            // After OnDestroy only the game's quarter applies: 40 - 10 = 30.
            Assert.Equal(30f, Die(Skills.SkillType.Swords, 40f));
        }

        [Fact]
        public void Death_LeavesSkillsAtZeroShareOrLevelUncountedAndUnannounced()
        {
            Start("[Combat Skills]\nSwords Loss % = 0\n");
            // This creates Knives at level 0, so a skill with a zero level is present alongside
            // the zero-share Swords, and neither may bring up the message.
            _skills.GetSkill(Skills.SkillType.Knives);

            Assert.Equal(40f, Die(Skills.SkillType.Swords, 40f));
            Assert.DoesNotContain("$msg_skills_lowered", _output.ToString());
        }

        [Fact]
        public void Death_WithoutPlayer_ClampsSharesAndGivesUnlistedSkillsFivePercent()
        {
            Player.m_localPlayer = null;
            Start("[Combat Skills]\nAxes Loss % = 150\n");
            // 100 is not a SkillType member; such a skill still loses 5%: 40 - 2 = 38.
            var unlisted = _skills.GetSkill((Skills.SkillType)100);
            unlisted.m_level = 40f;

            // The share of 150 is clamped to 100, so Axes drops to 0, and Bind's save writes the
            // clamped 100 back to the file.
            Assert.Equal(0f, Die(Skills.SkillType.Axes, 40f));
            Assert.Equal(38f, unlisted.m_level);
            Assert.Contains("Axes Loss % = 100", File.ReadAllText(ConfigPath));
            // Neither the message nor a warning that it could not be shown.
            Assert.DoesNotContain("lowered", _output.ToString());
        }

        [Fact]
        public void Update_ChecksEveryTwoSecondsAndDefersWritesWithinThreeSecondsOfAReload()
        {
            Start();
            SetShare("Swords", "x");
            // A 1.5 s frame alone stays under the two-second interval, so nothing is checked yet;
            // the next 0.5 s brings the total to 2.
            Frame(1.5f);
            Assert.DoesNotContain("Error checking config file: ", _output.ToString());
            Frame(0.5f);
            Assert.Contains("Error checking config file: ", _output.ToString());
            // The value "x" fails to convert, so the error is logged and Swords keeps its 5%
            // share.
            Assert.Equal(38f, Die(Skills.SkillType.Swords, 40f));

            SetShare("Swords", "50");
            Frame(2f);
            Assert.Equal(38f, Die(Skills.SkillType.Swords, 40f));
            // Frame only adds up deltaTime, yet the deferral needs a real three-second sleep, so
            // that window is measured on the clock; only then does the next check apply 50%.
            Thread.Sleep(3000);
            Frame(2f);
            Assert.Equal(20f, Die(Skills.SkillType.Swords, 40f));
        }
    }
}
