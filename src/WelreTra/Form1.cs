/*
 * Runs the main window: it shows a startup progress window, loads the project on a background
 * task, and enables itself only after loading. The stage form sits inside a panel next to a key
 * log list. Each key press runs the matching commands of the project's current page. The stage can
 * switch between the side-by-side layout and a fullscreen layout, and the form's bounds are saved
 * and restored around the switch.
 */
using System;
using System.Windows.Forms;
using WelreTra.Lib.Media.Vision;
using WelreTra.Lib.Data.Project;
using System.Threading.Tasks;
using WelreTra.UI.Windows.Controls;
using WelreTra.Lib.Data.Project.MLPC_v2_0_Commands;
using System.Linq;
using System.Drawing;

namespace WelreTra
{
    public class Form1 : Form
    {
        #region Variables

        /// <summary>
        /// Project.
        /// </summary>
        private MuseLiveProject_v2_0 project;
        /// <summary>
        /// Null until the background load in LoadProject finishes, then assigned on the UI thread.
        /// </summary>
        public MuseLiveProject_v2_0 Project
        {
            get
            {
                return project;
            }
        }

        // Debugging Console.
        private int listBox_keyLog_MaxN = 64;
        /// <summary>
        /// Sequence number shown in each log line. It keeps growing when old lines are dropped, so
        /// numbers stay unique across the trimmed list.
        /// </summary>
        private int listBox_keyLog_Count = 0;

        /// <summary>
        /// MLPC: Last code.
        /// </summary>
        private Keys lastKey = Keys.None;

        /// <summary>
        /// The MDI stage.
        /// </summary>
        private Form_VisionStage stage;
        /// <summary>
        /// The setter(1) for MainFrom's Layout for Stage.
        /// </summary>
        private Action stage_Layout;
        /// <summary>
        /// The window bounds for safe stages.
        /// </summary>
        private Rectangle form_BoundsSave = Rectangle.Empty;

        /// <summary>
        /// The startup window.
        /// </summary>
        private ProProgressWindow startupWindow;

        #endregion

        #region Functions

        /// <summary>
        /// InitStartupWindow subscribes the license prompt to startupWindow.Shown before
        /// LoadProject is added here, so the prompt runs first and can end the process before any
        /// loading starts.
        /// </summary>
        public Form1()
        {
            InitStartupWindow();
            startupWindow.Shown += LoadProject;

            InitializeComponent();

            Icon = new System.Drawing.Icon("./Texture/MuseLive2020.ico");
        }


        #region Form Event

        private void Form1_Load(object sender, EventArgs e)
        {
            // The form stays disabled and minimised while loading. The delayed callback in
            // LoadProject undoes both.
            Enabled = false;
            WindowState = FormWindowState.Minimized;


            #region Init (Before SizeChanged)
            // These run before Size is set because that assignment raises SizeChanged, whose
            // handler lays out the list box and stage and needs stage_Layout and the stage to
            // exist already.
            KeyEventModel_Init();
            Stage_Init();
            #endregion
            #region Get Max Size
            Size = new System.Drawing.Size(1024, 576);
            #endregion
            #region Init (After SizeChanged)
            // Layout is applied again explicitly, because SizeChanged does not fire if the size
            // was already 1024×576.
            KeyEventModel_Lay();
            Stage_Lay();
            
            ImeMode = ImeMode.Disable;
            #endregion

            stage.SetGrid(10, 10);
        }
        private void Form1_Shown(object sender, EventArgs e)
        {
            // Turning TopMost on and then off brings the startup window to the front without
            // leaving it always on top.
            startupWindow.Show();
            startupWindow.TopMost = true;
            startupWindow.TopMost = false;
        }

        /// <summary>
        /// Handles the startup window's Shown event. The work runs on a thread-pool task, so every
        /// touch of a control goes through Invoke or BeginInvoke.
        /// </summary>
        public void LoadProject(object sender, EventArgs e)
        {
            startupWindow.SetProgress(0, "Loading...");
            Task.Run(() =>
            {
                try
                {
                    MLPCManager.Initialise();
                    BackgroundSetterManager.Initialise();
                    // The startup window is read through Invoke so that the project receives it
                    // from the UI thread.
                    MuseLiveProject_v2_0 projectTempMain = new MuseLiveProject_v2_0("project.mlp", stage, this, (ProProgressWindow)Invoke(new Func<ProProgressWindow>(()=> { return startupWindow; })), 1, 99);
                    Invoke(new Action(() =>
                    {
                        project = projectTempMain;
                    }));
                }
                catch (Exception ex)
                {
                    // On any load failure the message is shown on the UI thread and the process
                    // ends with code -1, so the lines below run only after a successful load.
                    Invoke(new Action(() =>
                    {
                        MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                    }));
                    Environment.Exit(-1);
                }
                Invoke(new Action(() =>
                {
                    startupWindow.SetProgress(100, "Finished!");
                }));

                // A second task waits five seconds, keeping "Finished!" visible, and then queues
                // the teardown with BeginInvoke, which does not wait for the UI thread.
                Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(5000);
                    BeginInvoke(new Action(() =>
                    {
                        startupWindow.Close();
                        startupWindow.Dispose();
                        startupWindow = null;
                        // Undoes the disabled, minimised state set in Form1_Load.
                        Enabled = true;
                        WindowState = FormWindowState.Normal;
                        Activate();
                    }));
                });
            });
        }

        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            KeyEventModel_Lay();
            Stage_Lay();
        }
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Environment.Exit ends the whole process, including any background tasks still
            // running.
            Environment.Exit(0);
        }
        #endregion
        #region Designer
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.listBox_keyLog = new System.Windows.Forms.ListBox();
            this.panel_Stage = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // listBox_keyLog
            // 
            this.listBox_keyLog.FormattingEnabled = true;
            this.listBox_keyLog.ItemHeight = 17;
            this.listBox_keyLog.Location = new System.Drawing.Point(12, 12);
            this.listBox_keyLog.Name = "listBox_keyLog";
            this.listBox_keyLog.Size = new System.Drawing.Size(225, 412);
            this.listBox_keyLog.TabIndex = 0;
            // 
            // panel_Stage
            // 
            this.panel_Stage.BackColor = System.Drawing.SystemColors.ControlDark;
            this.panel_Stage.Location = new System.Drawing.Point(243, 12);
            this.panel_Stage.Name = "panel_Stage";
            this.panel_Stage.Size = new System.Drawing.Size(545, 424);
            this.panel_Stage.TabIndex = 1;
            // 
            // Form1
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.panel_Stage);
            this.Controls.Add(this.listBox_keyLog);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.ImeMode = System.Windows.Forms.ImeMode.Disable;
            this.IsMdiContainer = true;
            this.KeyPreview = true;
            this.MinimumSize = new System.Drawing.Size(256, 256);
            this.Name = "Form1";
            this.Text = "MuseLive";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form1_FormClosed);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.SizeChanged += new System.EventHandler(this.Form1_SizeChanged);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyUp);
            this.ResumeLayout(false);
        }

        #endregion


        #region Controls
        private ListBox listBox_keyLog;
        private Panel panel_Stage;
        #endregion
        #endregion


        #region Debugging Console
        void KeyEventModel_Init()
        {
            listBox_keyLog.ScrollAlwaysVisible = true;
            listBox_keyLog.HorizontalScrollbar = true;
            listBox_keyLog.SelectionMode = SelectionMode.MultiExtended;
            listBox_keyLog.MultiColumn = false;
        }
        /// <summary>
        /// Fills the parent's height and 9/25 of its width. Integer division comes first: a client
        /// width of 800 gives 800/25 = 32, then 32*9 = 288, minus the left and right margins.
        /// </summary>
        void KeyEventModel_Lay()
        {
            listBox_keyLog.Location = new Point(listBox_keyLog.Margin.Left, listBox_keyLog.Margin.Top);
            listBox_keyLog.Height = listBox_keyLog.Parent.ClientSize.Height - listBox_keyLog.Margin.Top - listBox_keyLog.Margin.Bottom;
            listBox_keyLog.Width = listBox_keyLog.Parent.ClientSize.Width / 25 * 9 - listBox_keyLog.Margin.Left - listBox_keyLog.Margin.Right;
        }
        #region KeyLog NewEvent
        /// <summary>
        /// Appends a numbered line, keeps at most listBox_keyLog_MaxN lines and leaves only the
        /// newest line selected.
        /// </summary>
        public void listBox_keyLog_AddText(string text)
        {
            listBox_keyLog.BeginUpdate();
            // Drops the oldest lines until there is room for one more, so the count never exceeds
            // 64.
            while (listBox_keyLog.Items.Count >= listBox_keyLog_MaxN)
            {
                listBox_keyLog.Items.RemoveAt(0);
            }
            listBox_keyLog.Items.Add(string.Format("[{0}]: {1}", listBox_keyLog_Count++, text));
            Application.DoEvents();
            // In MultiExtended mode, setting SelectedIndex adds to the selection. Clearing the
            // previous line first keeps only the newest one selected, and selecting it scrolls it
            // into view.
            if (listBox_keyLog.Items.Count >= 2)
            {
                listBox_keyLog.SetSelected(listBox_keyLog.Items.Count - 2, false);
            }
            listBox_keyLog.SelectedIndex = listBox_keyLog.Items.Count - 1;
            listBox_keyLog.EndUpdate();

            return;
        }
        #endregion
        #endregion

        #region MLPC

        /// <summary>
        /// Runs commands once per physical press: while a key is held, its repeated KeyDown events
        /// match lastKey and are ignored until KeyUp clears it.
        /// </summary>
        private void Form1_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != lastKey)
            {
                lastKey = e.KeyCode;
                // Every entry of the current page whose key equals the pressed key is executed, so
                // several commands can share one key.
                foreach (var x in project.Pages[project.NowPage].Where(val => { return val.Key == e.KeyCode; }))
                {
                    x.Value.Excute();
                }
                listBox_keyLog_AddText(string.Format("Get KeyDown Event: KeyName = \"{0}\"; KeyValue = {1};", e.KeyCode.ToString(), ((int)e.KeyCode).ToString()));
            }
            
        }
        private void Form1_KeyUp(object sender, KeyEventArgs e)
        {
            // Only releasing the remembered key re-arms it. Releasing some other key leaves
            // lastKey unchanged.
            if (e.KeyCode == lastKey)
            {
                lastKey = Keys.None;
            }
        }
        #endregion

        #region Stage
        /// <summary>
        /// Init the Stage into this Form.
        /// </summary>
        public void Stage_Init()
        {
            // Stage_Lay invokes this delegate on every resize, so it decides which layout persists
            // across size changes.
            stage_Layout = Stage_Layout_Normal;

            stage = new Form_VisionStage();

            lock (this)
            {
                // A Form must stop being top-level before it can be added as a child control of
                // the panel.
                stage.TopLevel = false;
                this.stage.MdiParent = this;
                panel_Stage.Controls.Clear();
                panel_Stage.Controls.Add(stage);
                this.stage.Show();
                this.stage.Dock = DockStyle.Fill;
                this.Refresh();
            }
            
            // The stage starts disabled and takes no input.
            stage.Enabled = false;
        }
        /// <summary>
        /// Update layout.
        /// </summary>
        private void Stage_Lay()
        {
            stage_Layout?.Invoke();
        }
        /// <summary>
        /// Change the Stage's layout for fullscreen.
        /// </summary>
        public void Stage_Fullscreen()
        {
            // Delegate equality compares method and target, so a repeat call while fullscreen is
            // already active does nothing.
            if (stage_Layout != Stage_Layout_Fullscreen)
            {
                // Saves the current bounds so that Stage_RestoreLayoutInForm can put the window
                // back.
                form_BoundsSave = Rectangle.FromLTRB(Bounds.X, Bounds.Y, Bounds.X + Bounds.Width, Bounds.Y + Bounds.Height);

                stage_Layout = Stage_Layout_Fullscreen;

                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Maximized;

                stage.FormBorderStyle = FormBorderStyle.None;
                stage.WindowState = FormWindowState.Maximized;

                Stage_Layout_Fullscreen();
            }
        }
        /// <summary>
        /// Restore the Stage into the Form.
        /// </summary>
        public void Stage_RestoreLayoutInForm()
        {
            if (stage_Layout != Stage_Layout_Normal)
            {
                stage_Layout = Stage_Layout_Normal;

                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = FormWindowState.Normal;

                stage.FormBorderStyle = FormBorderStyle.Sizable;
                stage.WindowState = FormWindowState.Normal;

                // Rectangle.Empty means no bounds were saved. The field is reset after use so that
                // a later restore does not reuse stale bounds.
                if (form_BoundsSave != Rectangle.Empty)
                {
                    SetDesktopLocation(form_BoundsSave.X, form_BoundsSave.Y);
                    Size = new System.Drawing.Size(form_BoundsSave.Width, form_BoundsSave.Height);
                    form_BoundsSave = Rectangle.Empty;
                }

                Stage_Layout_Normal();
                panel_Stage.PerformLayout();
            }

        }
        /// <summary>
        /// The panel covers the whole client area; the key log is left beneath it.
        /// </summary>
        void Stage_Layout_Fullscreen()
        {
            panel_Stage.Location = new Point(0, 0);
            panel_Stage.Height = ClientSize.Height;
            panel_Stage.Width = ClientSize.Width;
        }
        /// <summary>
        /// Places the panel right of the list box, aligned to its top and height, with 16/25 of the
        /// width. For width 800: 800/25*16 = 512, minus the list box margins.
        /// </summary>
        void Stage_Layout_Normal()
        {
            panel_Stage.Location = new Point(listBox_keyLog.Location.X + listBox_keyLog.Width + listBox_keyLog.Margin.Right + panel_Stage.Margin.Left, listBox_keyLog.Location.Y);
            panel_Stage.Height = listBox_keyLog.Height;
            panel_Stage.Width = panel_Stage.Parent.ClientSize.Width / 25 * 16 - listBox_keyLog.Margin.Left - listBox_keyLog.Margin.Right;
        }
        #endregion

        #region StartupWindow
        public void InitStartupWindow()
        {
            startupWindow = new ProProgressWindow();
            // Because lockSize is true, LockSize then replaces the minimum and maximum passed here
            // with 512×512.
            startupWindow.SetSize(512, 512, true, new System.Drawing.Size(256, 256), Screen.GetWorkingArea(this).Size);
            startupWindow.StartPosition = FormStartPosition.CenterScreen;
            startupWindow.Shown += Starup_AcceptLicenses;
            startupWindow.Icon = new System.Drawing.Icon("./Texture/MuseLive2020.ico");

            startupWindow.Text = "MuseLive Initializing...";
            startupWindow.label_Title.Text = "MuseLive Alpha 2.5.X";
            startupWindow.textBox_text.Text = Startup_GetInfo();
            // Puts the caret near the end of the text; with empty text the start index would be
            // -1.
            startupWindow.textBox_text.Select(startupWindow.textBox_text.Text.Length - 1, 0);
            startupWindow.SetProgress(0, null);
        }
        /// <summary>
        /// Builds the notice text with the running assembly's version. Both the text box and the
        /// license prompt use it.
        /// </summary>
        private string Startup_GetInfo()
        {
            return "Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + Environment.NewLine
                + "Author: Lorbenix" + Environment.NewLine
                + "Copyright © 2020 Dorvalix" + Environment.NewLine
                + "Info:\r\n" +
                "  !!! Our license: No copy; No reverse engineering; No modify. !!!\r\n" +
                "  We have used some of the other developers' resources, and we thank you for this and declare the source.\r\n" +
                "  1. NAudio\r\n" +
                "    NAudio (License: MPL https://github.com/naudio/NAudio/blob/master/license.txt ): https://github.com/naudio/NAudio .\r\n" +
                "  2. FFmpeg:\r\n" +
                "    FFmpeg builds (License: LGPL-3.0 (in home page)): https://ffmpeg.zeranoe.com/builds/ .\r\n" +
                "  3. Direct Show Lib:\r\n" +
                "    DirectShowLib (License: LGPL-3.0 (in SDK files)): https://sourceforge.net/projects/directshownet/files/DirectShowSamples/2010-February/ .\r\n" +
                "  !!!Thank them for their efforts!!!\r\n" +
                "  If any license has been expired, please tell us! ( https://github.com/Obtedor )\r\n" +
                "  !!!By the way, thanks the environments: .NET Framework, .NET Core, the Library: Direct Sound, Direct Show, and the IDE : VisualStudio *'s developers of Microsoft or Microsoft Community, too!!!\r\n" +
                "  \r\n" +
                "  Our official website: https://www.studio-site.example .\r\n" +
                "  Thanks for your choice!" + Environment.NewLine;
        }
        void Starup_AcceptLicenses(object sender, EventArgs e)
        {
            // The default button is No. Any answer other than Yes ends the process with code 0
            // before loading begins.
            if (MessageBox.Show("Do you accept the licenses in the startup window?" + Environment.NewLine + Startup_GetInfo(), "Accept licenses for continue", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                Environment.Exit(0);
            }
        }
        #endregion
        #endregion
    }
}
