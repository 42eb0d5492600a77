using System.IO;
using System.Linq;
using System.Windows.Forms;
using WelreTra.Lib.Data.Project;
using WelreTra.Lib.Data.Project.MLPC_v2_0_Commands;
using WelreTra.Lib.Media.Vision;
using Xunit;

namespace WelreTra.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void KeyRunsItsCommandOnTheStage()
        {
            MLPCManager.Initialise();
            BackgroundSetterManager.Initialise();
            string path = Path.GetTempFileName();
            File.WriteAllText(path, MuseLiveProject_v2_0.DefaultProjectContent + "1 A SetStage=3,2\n");
            var invoker = new Control();
            invoker.CreateControl();
            var stage = new Form_VisionStage();

            var project = new MuseLiveProject_v2_0(path, stage, invoker);
            project.Pages[1].Single(binding => binding.Key == Keys.A).Value.Excute();

            Assert.Equal((3, 2), (stage.Column, stage.Row));
        }
    }
}
