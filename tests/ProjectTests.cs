/*
 * Runs the program's jobs end to end: each test writes key-log lines, loads them with the
 * TestProject helpers, then either calls a binding's Excute directly or presses and releases keys
 * on a started form, and checks the stage, the log list, a player or the audio reader. A line
 * starts with a page and a key, or "*" for every page, or "@" for initialization lines that run at
 * load, followed by commands and their arguments. Several checks read private fields by name, and
 * all tests share the static MLPCManager.Commands table.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using NAudio.Wave;
using WelreTra.Lib.Data.Project;
using WelreTra.Lib.Data.Project.MLPC_v2_0_Commands;
using WelreTra.Lib.Media.Vision;
using WelreTra.UI.Windows.Controls;
using Xunit;
using static WelreTra.Tests.TestProject;

namespace WelreTra.Tests
{
    /// <summary>
    /// One test for each job of the program.
    /// </summary>
    public class ProjectTests
    {
        [Fact]
        public void LoadingBindsPagesKeysBlocksAllPagesAndRunsInitLines()
        {
            // The block header 4 gives page 4 to the line inside it, Page= and Key= name the page
            // and key explicitly, and the "*" Home line must join every page, so each page lists
            // its own key and then Home.
            var project = Load(
                "4 {\n" +
                "    D SetStage=1,1\n" +
                "}\n" +
                "Page=2 Key=B SetStage=1,1\n" +
                "3 C SetStage=1,1\n" +
                "\"*\" Home SetStage=1,1\n" +
                "\"@\" SetStage=5,4\n");
            string KeysOn(int page) => string.Join(" ", project.Pages[page].Select(binding => binding.Key));

            Assert.Equal("D Home", KeysOn(4));
            Assert.Equal("B Home", KeysOn(2));
            Assert.Equal("C Home", KeysOn(3));
            // All 32 pages must give back one and the same Home binding, not a copy per page.
            Assert.Single(Enumerable.Range(1, 32).Select(page => Binding(project, page, Keys.Home)).Distinct());
            // The "@" line comes last in the file, yet its grid must already be in place once Load
            // returns.
            Assert.Equal((5, 4), (project.Stage.Column, project.Stage.Row));
            Assert.False((bool)Field(MLPCManager.Commands["StagePosition"], "disposed"));
        }

        [Fact]
        public void KeyDownRunsEveryBindingOncePerPressAndLogsIt()
        {
            var form = StartForm("1 A SetStage=2,3\n1 A Background=SolidColor,1,2,3\n");
            var log = Child<ListBox>(form);

            // Two presses with no release stand for a held key: the bindings run once and log one
            // entry until Release.
            Press(form, Keys.A);
            Press(form, Keys.A);

            Assert.Equal((2, 3), (form.Project.Stage.Column, form.Project.Stage.Row));
            Assert.Equal(Color.FromArgb(1, 2, 3), form.Project.Stage.panel_Stage.BackColor);
            Assert.Single(log.Items);
            Release(form, Keys.A);
            Press(form, Keys.A);
            Assert.Equal(2, log.Items.Count);
        }

        [Fact]
        public void AudioPlaysTheWaveFromItsStart()
        {
            // 8000 samples a second of 16-bit mono is 16000 bytes a second, so the file holds one
            // second of silence.
            string path = TempPath(".wav");
            using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
                writer.Write(new byte[16000], 0, 16000);
            var project = Load($"1 A Audio=\"{path}\"\n");
            var player = Field(Binding(project, 1, Keys.A).Workflow.Single(), "audioPlayer");
            var reader = (WaveFileReader)Field(player, "waveFileReader");
            // Moving the reader to its end lets the next check show that Excute rewinds before it
            // plays.
            reader.Position = reader.Length;

            Binding(project, 1, Keys.A).Excute();

            Assert.Equal(PlaybackState.Playing, ((IWavePlayer)Field(player, "waveOutEvent")).PlaybackState);
            Assert.True(reader.Position < reader.Length / 2);
            project.Dispose();
        }

        [Fact]
        public void VideoPlaysFittedInItsCellAndHidesAtTheEnd()
        {
            var form = NewForm();
            var stage = new Form_VisionStage();
            stage.Show();
            string video = WriteAvi(1920, 1080);
            var project = Load($"\"@\" SetStage=2,1\n1 V StagePosition=1,0 Video=\"{video}\"\n1 W StagePosition=2,0 Video=\"{video}\"\n", stage);

            Binding(project, 1, Keys.V).Excute();

            var player = stage.GetRole(1, 0).PlayerControl;
            // A 2 by 1 grid on a stage the tests treat as 800x450 gives 400x450 cells; 1920x1080
            // at width 400 is 225 high, and (450 - 225) / 2 = 112.5 is expected as 112, with the
            // second cell starting at x = 400.
            Assert.Equal(new Rectangle(400, 112, 400, 225), player.Bounds);
            Assert.True(player.Visible);
            // The stub filter graph queues Complete once the AVI duration has passed, and the
            // player must then hide.
            Assert.True(WaitFor(() => !player.Visible));
            Binding(project, 1, Keys.W).Excute();
            // Column 2 lies outside a two-column grid, so W only writes a message to the form's
            // list and adds no player.
            Assert.Contains("over the stage border", (string)Child<ListBox>(form).Items[0]);
            Assert.Single(stage.panel_Stage.Controls);
        }

        [Fact]
        public void BackgroundSetsAnImageWithItsLayoutOrAColour()
        {
            string picture = TempPath(".png");
            using (var bitmap = new Bitmap(4, 3))
                bitmap.Save(picture, ImageFormat.Png);
            var project = Load($"\"@\" Background=\"Image,{picture},Center,true\"\n1 I Background=\"Image,{picture},Zoom,false\"\n1 R Background=SolidColor,128,0,0\n");
            var panel = project.Stage.panel_Stage;
            Assert.Equal(new Size(4, 3), panel.BackgroundImage.Size);
            Assert.Equal(ImageLayout.Center, panel.BackgroundImageLayout);

            Binding(project, 1, Keys.I).Excute();
            var first = panel.BackgroundImage;
            Binding(project, 1, Keys.I).Excute();
            // The replaced image must be disposed: GDI+ throws ArgumentException when the size of
            // a disposed Bitmap is read.
            Assert.Throws<ArgumentException>(() => first.Size);
            Assert.Equal(new Size(4, 3), panel.BackgroundImage.Size);
            Assert.Equal(ImageLayout.Zoom, panel.BackgroundImageLayout);

            Binding(project, 1, Keys.R).Excute();
            Assert.Null(panel.BackgroundImage);
            Assert.Equal(Color.FromArgb(128, 0, 0), panel.BackColor);
        }

        [Fact]
        public void SetStageMakesTheGridColumnsByRows()
        {
            var project = Load("1 A SetStage=3,2\n");

            Binding(project, 1, Keys.A).Excute();

            Assert.Equal((3, 2), (project.Stage.Column, project.Stage.Row));
        }

        [Fact]
        public void ChangePageMakesTheSameKeyRunTheOtherPage()
        {
            var form = StartForm("1 N ChangePage=2\n2 N SetStage=4,1\n");

            Press(form, Keys.N);
            Release(form, Keys.N);
            Assert.Equal(2, form.Project.NowPage);
            // The press that switched pages must not also run page 2's binding, so the grid is
            // still unset.
            Assert.Equal(0, form.Project.Stage.Column);
            Press(form, Keys.N);

            Assert.Equal((4, 1), (form.Project.Stage.Column, form.Project.Stage.Row));
        }

        [Fact]
        public void StageFullScreenAndBack()
        {
            var form = StartForm("1 F Stage_FullScreen=true\n1 Escape Stage_FullScreen=false\n");
            var log = Child<ListBox>(form);
            var panel = Child<Panel>(form);
            form.Bounds = new Rectangle(20, 30, 700, 500);

            Press(form, Keys.F);
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Assert.Equal(new Rectangle(Point.Empty, form.ClientSize), panel.Bounds);

            Press(form, Keys.Escape);
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            Assert.Equal(new Size(700, 500), form.Size);
            // Back in a window, the panel must sit beside the log list again, the two margins
            // apart.
            Assert.Equal(log.Right + log.Margin.Right + panel.Margin.Left, panel.Left);
        }

        [Fact]
        public void AliasLineGivesACommandANewName()
        {
            var project = Load("\"@\" Alias=SetStage,Grid9\n1 A Grid9=3,3\n");

            Binding(project, 1, Keys.A).Excute();

            Assert.Equal((3, 3), (project.Stage.Column, project.Stage.Row));
        }

        [Fact]
        public void StartupProgressReachesOneHundred()
        {
            var form = StartForm("1 A SetStage=1,1\n");
            var progressBar = Child<ProgressBar>((ProProgressWindow)Field(form, "startupWindow"));

            Assert.True(WaitFor(() => progressBar.Value == progressBar.Maximum));
        }
    }
}
