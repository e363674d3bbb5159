using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlderelCoop.Core;
using Xunit;

namespace AlderelCoop.Tests
{
    public class GameCheckTests
    {
        static (bool ok, List<(int row, CheckState state, string detail)> rows) Run(string game, EftPin pin, List<double> hashed = null)
        {
            var rows = new List<(int, CheckState, string)>();
            bool ok = GameCheck.Validate(game, pin, (i, r) => rows.Add((i, r.State, r.Detail)), f => hashed?.Add(f));
            return (ok, rows);
        }

        [Fact]
        public void Validate_PassesThePinnedCleanGame()
        {
            var game = Fake.Game(out var pin);
            var hashed = new List<double>();
            var (ok, rows) = Run(game, pin, hashed);

            Assert.True(ok);
            Assert.Equal(new[] { 0, 1, 2, 3 }, rows.Where(r => r.state != CheckState.Running).Select(r => r.row));
            Assert.All(rows.Where(r => r.state != CheckState.Running), r => Assert.Equal(CheckState.Ok, r.state));
            Assert.Equal(1.0, hashed.Last(), 3);
        }

        [Theory]
        [InlineData("no exe", 0)]
        [InlineData("modded", 0)]
        [InlineData("other version", 1)]
        [InlineData("changed file", 2)]
        [InlineData("missing file", 2)]
        public void Validate_ReportsTheFailingRow(string fault, int failingRow)
        {
            var game = Fake.Game(out var pin);
            var managed = Path.Combine(game, "EscapeFromTarkov_Data/Managed/Assembly-CSharp.dll");
            switch (fault)
            {
                case "no exe": File.Delete(Path.Combine(game, "EscapeFromTarkov.exe")); break;
                case "modded": Directory.CreateDirectory(Path.Combine(game, "BepInEx")); break;
                case "other version": pin.ProductVersion = "0.0.1-1"; break;
                case "changed file": File.WriteAllText(managed, "game cod3"); break;   // same size, other hash
                case "missing file": File.Delete(managed); break;
            }

            var (ok, rows) = Run(game, pin);

            Assert.False(ok);
            var failed = Assert.Single(rows, r => r.state == CheckState.Fail);
            Assert.Equal(failingRow, failed.row);
            if (failingRow == 2)
            {
                Assert.Contains("Assembly-CSharp.dll", failed.detail);
                Assert.Contains(rows, r => r.row == 3 && r.state == CheckState.Ok);   // the later check still runs
            }
            else
                Assert.DoesNotContain(rows, r => r.row > failingRow);
        }
    }
}
