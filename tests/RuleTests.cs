/*
 * Checks rule parsing and storage and the input helpers of WslCommands without opening a window.
 * Rules round-trip between the pipe-separated text form and ForwardRule, and the rules file at
 * ConfigPath keeps saved order while skipping lines that do not parse.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace WslManager.Tests
{
    public class RuleTests
    {
        [Fact]
        public void RuleLinesParseCompactOrSpacedAndRejectBadOnes()
        {
            // Spaces around each field are trimmed.
            var r = ForwardRule.Parse(" 8080 | 80 | dev | 1 ");
            Assert.Equal("8080|80|dev|1", r.ToString());
            Assert.Equal(r.ToString(), ForwardRule.Parse("8080|80|dev|1").ToString());
            // Three fields or a non-numeric port give null rather than a rule.
            Assert.Null(ForwardRule.Parse("8080|80|dev"));
            Assert.Null(ForwardRule.Parse("8080|http|dev|1"));
            // A flag other than 1 is accepted but reads as disabled.
            Assert.False(ForwardRule.Parse("8080|80|dev|yes").Enabled);
        }

        [Fact]
        public void RulesFileKeepsOrderAndSkipsBadLines()
        {
            TestEnv.Fresh();
            // A missing rules file loads as an empty list.
            File.Delete(WslCommands.ConfigPath);
            Assert.Empty(WslCommands.LoadRules());
            WslCommands.SaveRules(new List<ForwardRule> {
                new ForwardRule { ListenPort = 9000, TargetPort = 90, Distro = "b", Enabled = false },
                new ForwardRule { ListenPort = 8000, TargetPort = 80, Distro = "a", Enabled = true } });
            // Blank and unparsable lines appended after the saved ones are skipped.
            File.AppendAllText(WslCommands.ConfigPath, "\n   \nnot a rule\n", Encoding.UTF8);
            Assert.Equal(new[] { "9000|90|b|0", "8000|80|a|1" }, WslCommands.LoadRules().Select(x => x.ToString()));
        }

        [Fact]
        public void DecodeBytesTellsUtf16FromUtf8()
        {
            Assert.Equal("OK", WslCommands.DecodeBytes(Encoding.Unicode.GetBytes("OK")));
            Assert.Equal("名称", WslCommands.DecodeBytes(Encoding.UTF8.GetBytes("名称")));
            // Two of five pairs with a zero second byte is 40%, not more: UTF-8, with the NULs dropped.
            Assert.Equal("ABCDEFGH", WslCommands.DecodeBytes(new byte[] { 65, 0, 66, 0, 67, 68, 69, 70, 71, 72 }));
            // No bytes decode to an empty string.
            Assert.Equal("", WslCommands.DecodeBytes(new byte[0]));
        }

        [Fact]
        public void NamesPasswordsAndQuoting()
        {
            Assert.True(WslCommands.ValidDistroName("Ubuntu-24.04"));
            // A leading hyphen and a 32-character name are rejected.
            Assert.False(WslCommands.ValidDistroName("-x"));
            Assert.False(WslCommands.ValidDistroName(new string('a', 32)));
            Assert.True(WslCommands.ValidUserName("_dev-1"));
            Assert.False(WslCommands.ValidUserName("Dev"));
            Assert.False(WslCommands.ValidUserName(null));
            Assert.True(WslCommands.ValidPassword("p@ss#1"));
            // Each character shown is rejected, and the failing sample is the assert message.
            foreach (var bad in new[] { "", "a b", "a'b", "a\"b", "a\\b", "a%b", "a`b", "a$b" }) Assert.False(WslCommands.ValidPassword(bad), bad);
            // Quote wraps in double quotes and escapes an inner quote with a backslash; null gives
            // two quotes.
            Assert.Equal("\"a\\\"b\"", WslCommands.Quote("a\"b"));
            Assert.Equal("\"\"", WslCommands.Quote(null));
        }
    }
}
