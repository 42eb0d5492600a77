using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WelreTra.Lib.Data.Project;
using WelreTra.Lib.Data.Project.MLPC_v2_0_Commands;
using WelreTra.Lib.Media.Vision;
using Xunit;

// MLPCManager and BackgroundSetterManager are static and not thread-safe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelreTra.Tests
{
    /// <summary>
    /// Writes project files and media for the tests, and loads them the way the program does.
    /// </summary>
    static class TestProject
    {
        public static string TempPath(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);

        public static string Write(string content)
        {
            string path = TempPath(".mlp");
            File.WriteAllText(path, content);
            return path;
        }

        public static MuseLiveProject_v2_0 Load(string lines, Form_VisionStage stage = null, string header = null)
        {
            MLPCManager.Initialise();
            BackgroundSetterManager.Initialise();
            var invoker = new Control();
            invoker.CreateControl();
            return new MuseLiveProject_v2_0(Write((header ?? MuseLiveProject_v2_0.DefaultProjectContent) + lines), stage ?? new Form_VisionStage(), invoker);
        }

        public static MLPCommand_v2_0 Binding(MuseLiveProject_v2_0 project, int page, Keys key) =>
            project.Pages[page].Single(binding => binding.Key == key).Value;

        /// <summary>
        /// A main form behind the licence question: its stage is set up and Program.Form1 points
        /// at it, as after the form's Load.
        /// </summary>
        public static Form1 NewForm()
        {
            var form = new Form1();
            _ = form.Handle;
            form.Stage_Init();
            Program.Form1 = form;
            return form;
        }

        /// <summary>
        /// Loads the lines as project.mlp in a folder of their own through Form1.LoadProject.
        /// </summary>
        public static Form1 StartForm(string lines)
        {
            var form = NewForm();
            // The program loads once the startup window is shown, so its handle exists.
            _ = ((Form)Field(form, "startupWindow")).Handle;
            string folder = TempPath("");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, MuseLiveProject_v2_0.DefaultFileName), MuseLiveProject_v2_0.DefaultProjectContent + lines);
            string working = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                form.LoadProject(null, EventArgs.Empty);
                Assert.True(WaitFor(() => form.Project != null));
            }
            finally
            {
                Environment.CurrentDirectory = working;
            }
            return form;
        }

        /// <summary>
        /// Runs the UI thread's messages until the condition holds, for up to five seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(5))
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static void Press(Form1 form, Keys key) => Call(form, "Form1_KeyDown", new KeyEventArgs(key));

        public static void Release(Form1 form, Keys key) => Call(form, "Form1_KeyUp", new KeyEventArgs(key));

        static void Call(Form1 form, string handler, KeyEventArgs e) =>
            typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, e });

        public static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public static T Child<T>(Control parent) => parent.Controls.OfType<T>().Single();

        /// <summary>
        /// An AVI file's main header: five frames of 40 ms at the given frame size.
        /// </summary>
        public static string WriteAvi(int width, int height)
        {
            var header = new byte[72];
            Encoding.ASCII.GetBytes("RIFF    AVI LIST    hdrlavih").CopyTo(header, 0);
            BitConverter.GetBytes(40000).CopyTo(header, 32);
            BitConverter.GetBytes(5).CopyTo(header, 48);
            BitConverter.GetBytes(width).CopyTo(header, 64);
            BitConverter.GetBytes(height).CopyTo(header, 68);
            string path = TempPath(".avi");
            File.WriteAllBytes(path, header);
            return path;
        }
    }
}
