/*
 * Checks the rules under the jobs: the key-log line syntax read by KeyLog_v2_0, the loading
 * errors, the alias table of MLPCManager and how Form_VisionStage drops and fits players. Read
 * writes lines to a file with the shared Write helper and returns ProcessedLines, one list of
 * key/value pairs per line, which is why expected results are written as Pair arrays. A command
 * and a player defined at the end let tests register an extra command and place players without
 * loading any video.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelreTra.Lib.Data.Files;
using WelreTra.Lib.Data.Project;
using WelreTra.Lib.Data.Project.MLPC_v2_0_Commands;
using WelreTra.Lib.Media.Vision;
using WelreTra.Lib.Media.Vision.VideoPlayers;
using Xunit;
using static WelreTra.Tests.TestProject;

namespace WelreTra.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The only first line that loads; LoadingErrors swaps in bad headers to test the header
        /// check.
        /// </summary>
        const string Header = "Project.Version = \"2.0\"\n";

        static List<List<KeyValuePair<string, string>>> Read(string lines)
        {
            var keyLog = new KeyLog_v2_0();
            keyLog.Load(Write(lines));
            return keyLog.ProcessedLines;
        }

        static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);

        [Fact]
        public void LineSyntaxReadsStringsEscapesCommentsAndSpacedValues()
        {
            var lines = Read("# a comment line\n\n" + @"a=""x y\t\""\\\x41\u0042\101"" b = c #comment" + "\nd=e#f\n");

            Assert.Equal(new[] { Pair("a", "x y\t\"\\ABA"), Pair("b", "c") }, lines[0]);
            Assert.Equal(new[] { Pair("d", "e#f") }, lines[1]);
            Assert.Equal(2, lines.Count);
        }

        [Fact]
        public void BlocksNumberTheirLinesOnFromTheHeadersAndTakeTrailingComments()
        {
            // Block headers make no line of their own: each inner line gets its headers' pairs in
            // front, and keyless values are numbered in order across the combined line, so d and e
            // are both Anony1.
            var lines = Read("a { # outer\n    b=c { # inner\n        d\n    } # inner\n    e\n} # outer\n");

            Assert.Equal(new[] { Pair("Anony0", "a"), Pair("b", "c"), Pair("Anony1", "d") }, lines[0]);
            Assert.Equal(new[] { Pair("Anony0", "a"), Pair("Anony1", "e") }, lines[1]);
            Assert.Equal(2, lines.Count);
        }

        [Fact]
        public void AFileThatAnotherReaderHoldsOpenStillLoads()
        {
            string path = Write("a=b\n");
            var keyLog = new KeyLog_v2_0();

            // The other stream holds read access and shares only Read, so Load can open the file
            // only by asking for read access alone and sharing Read.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                keyLog.Load(path);

            Assert.Equal(new[] { Pair("a", "b") }, keyLog.ProcessedLines.Single());
        }

        [Theory]
        [InlineData("a = ", "Missing value")]
        [InlineData(@"a=""\q""", "Unknown escape character")]
        [InlineData("a=b;c", "Unknown operational character ';'")]
        [InlineData("a=\"bc", "Missing second double quotes")]
        [InlineData("a { b", "Incorrect beginning of the block")]
        [InlineData("a }", "Incorrect ending of the block")]
        public void LineSyntaxErrors(string line, string message)
        {
            Assert.Contains(message, Assert.Throws<FormatException>(() => Read(line + "\n")).Message);
        }

        /// <summary>
        /// The header must say version 2.0 and stand alone on its line; "1 A B" has a third keyless
        /// value after page and key; OnceCommand may stand on pages only, and Alias only on the
        /// initialization page.
        /// </summary>
        [Theory]
        [InlineData("Project.Version = \"1.0\"\n", "", "Header error")]
        [InlineData("Project.Version = \"2.0\" Page=1\n", "", "Header error")]
        [InlineData(Header, "1 A B SetStage=1,1\n", "Too many anonymous values")]
        [InlineData(Header, "1 A Nope=1\n", "Unknown key name or alias")]
        [InlineData(Header, "1 A Once=1 Once=2\n", "can't repeat")]
        [InlineData(Header, "1 A StagePosition=0,0\n", "at least one Video")]
        [InlineData(Header, "\"@\" Once=1\n", "initialization page")]
        [InlineData(Header, "1 A Alias=SetStage,Grid8\n", "KeyLog page")]
        public void LoadingErrors(string header, string lines, string message)
        {
            // MLPCManager's table is static and outlives each case, so Once is registered only
            // when it is missing.
            if (!MLPCManager.Commands.ContainsKey("Once"))
                MLPCManager.Register(new OnceCommand());

            Assert.Contains(message, Assert.Throws<FormatException>(() => Load(lines, header: header)).Message);
        }

        [Fact]
        public void AliasesRefuseConflictsAndAnAliasOfAnAliasNamesTheCommand()
        {
            MLPCManager.Initialise();

            // An alias may not take the name of a command or of an existing alias, nor point at an
            // unknown name; an alias of an alias resolves to the command itself.
            Assert.Throws<FormatException>(() => MLPCManager.DefineAlias("SetStage", "Audio"));
            MLPCManager.DefineAlias("SetStage", "Grid7");
            Assert.Throws<FormatException>(() => MLPCManager.DefineAlias("Audio", "Grid7"));
            Assert.Throws<FormatException>(() => MLPCManager.DefineAlias("Nope", "Grid6"));
            MLPCManager.DefineAlias("Grid7", "Grid6");

            Assert.Same(MLPCManager.Commands["SetStage"], MLPCManager.GetCommand("Grid6"));
        }

        [Fact]
        public void ShrinkingTheGridStopsAndRemovesThePlayersInDroppedCells()
        {
            var stage = new Form_VisionStage();
            stage.SetGrid(2, 2);
            // SetRole takes the column, then the row; after SetGrid(1, 1) only cell 0,0 remains,
            // so the other two players must be stopped and leave the panel.
            var players = new[] { new FakePlayer(4, 3), new FakePlayer(4, 3), new FakePlayer(4, 3) };
            stage.SetRole(players[0], 0, 0);
            stage.SetRole(players[1], 0, 1);
            stage.SetRole(players[2], 1, 1);

            stage.SetGrid(1, 1);

            Assert.Equal(new[] { false, true, true }, players.Select(player => player.IsStopped));
            Assert.Equal(new[] { players[0].PlayerControl }, stage.panel_Stage.Controls.Cast<Control>());
            Assert.Same(players[0], stage.GetRole(0, 0));
        }

        [Fact]
        public void PlayerTallerThanItsCellFillsItsHeightAndIsCentredAcross()
        {
            var stage = new Form_VisionStage();
            stage.SetGrid(2, 2);
            var player = new FakePlayer(100, 400);

            // Cell 1,1 of a 2 by 2 grid starts at 400,225; the expected left, 571, matches
            // centring the unrounded width: 400 + (400 - 56.25) / 2 = 571.875.
            stage.SetRole(player, 1, 1);

            // The cell is 400x225; a picture a quarter as wide as high is 56 wide.
            Assert.Equal(new Rectangle(571, 225, 56, 225), player.PlayerControl.Bounds);
        }

        /// <summary>
        /// A command that may stand once on a line, and on pages only.
        /// </summary>
        class OnceCommand : IMLPCommand
        {
            /// <summary>
            /// Its pages-only attribute is what makes the "@" Once line fail with the
            /// initialization page error.
            /// </summary>
            public string Name => "Once";
            public MLPCommandAttribute MLPCommandAttribute => MLPCommandAttribute.AvailableForKeyLogPages;
            public IMLPCommand Factory_Make() => new OnceCommand();
            public void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args) { }
            public void CheckWorkflow(IMLPCommand[] wf) { }
            public void Excute() { }
            public void Dispose() { }
        }

        /// <summary>
        /// A player with a frame size and a control of its own, which records Stop.
        /// </summary>
        class FakePlayer : IVideoPlayer
        {
            /// <summary>
            /// PlayerControl takes whatever size and location the stage sets, so tests read the fit
            /// from its bounds; Stopped ignores its handlers, so it never fires.
            /// </summary>
            public FakePlayer(int width, int height) => (VideoWidth, VideoHeight) = (width, height);
            public bool IsStopped { get; private set; }
            public Control PlayerControl { get; } = new Control();
            public int VideoWidth { get; }
            public int VideoHeight { get; }
            public void SetSize(Size size) => PlayerControl.Size = size;
            public void SetLocation(Point point) => PlayerControl.Location = point;
            public void Stop() => IsStopped = true;
            public DockType DockType => DockType.Control;
            public string Path => null;
            public double Position { get; set; }
            public event EventHandler Stopped { add { } remove { } }
            public void SetDock(object dock) { }
            public void Load(string path) { }
            public void InitializePlayer() { }
            public void DeinitializePlayer() { }
            public void Unload() { }
            public void Play() { }
            public void PlayAt(double position) { }
            public void Dispose() { }
        }
    }
}
