/*
 * Shows a startup progress window with a title, read-only text, a status label and a progress bar.
 * Callers pass a percentage, which is stored on a 0–10000 bar to keep hundredths. Control
 * positions are recomputed from the client size on every resize and once when the window is first
 * shown.
 */
using System;
using System.Windows.Forms;

namespace WelreTra.UI.Windows.Controls
{
    public class ProProgressWindow : Form
    {
        #region Variables
        public static readonly System.Drawing.Size This_MinimumSize = new System.Drawing.Size(162, 200);
        #endregion

        #region Functions

        public ProProgressWindow()
        {
            InitializeComponent();

            progressBar.Minimum = 0;
            // A range of 0–10000 lets SetProgress represent hundredths of a percent.
            progressBar.Maximum = 10000;
        }
        public void SetSize(int width, int height, bool lockSize = true)
        {
            SetSize(width, height, lockSize, null, null);
        }
        /// <summary>
        /// Null limits leave the current ones in place. Limits are applied before Size, so the
        /// requested size is clamped to them, and lockSize then pins all three to width×height.
        /// </summary>
        public void SetSize(int width, int height, bool lockSize = true, System.Drawing.Size? minimumSize = null, System.Drawing.Size? maximumSize = null)
        {
            if (minimumSize != null)
            {
                MinimumSize = (System.Drawing.Size)minimumSize;
            }
            if (maximumSize != null)
            {
                MaximumSize = (System.Drawing.Size)maximumSize;
            }

            Size = new System.Drawing.Size(width, height);
            if (lockSize)
            {
                LockSize(width, height);
            }
        }
        /// <summary>
        /// Equal minimum and maximum stop the user or code from resizing the window to any other
        /// size.
        /// </summary>
        public void LockSize(int width, int height)
        {
            MinimumSize = new System.Drawing.Size(width, height);
            MaximumSize = new System.Drawing.Size(width, height);
        }
        

        #region Progress bar
        /// <summary>
        /// value is a percentage. For example, 37.5 with "Loading" shows "37.50% - Loading" and
        /// sets the bar to 3750. Values outside 0–100 fall outside the bar's range, and ProgressBar
        /// rejects them with an exception.
        /// </summary>
        public void SetProgress(float value, string whatDoing = null)
        {
            label_Progress.Text = string.Format("{0:F2}% - {1}", value, whatDoing == null ? "" : whatDoing);

            progressBar.Value = (int)(value * 100d);
        }
        #endregion
        #region Layout
        /// <summary>
        /// Stacks the controls from the bottom up: the bar sits 12 px from the sides and 13 px from
        /// the bottom, the status label 12 px above the bar, and the text box fills the space
        /// between the title and the label.
        /// </summary>
        private void ProProgress_SizeChanged(object sender, EventArgs e)
        {
            label_Title.Location = new System.Drawing.Point(2, 13);


            progressBar.Size = new System.Drawing.Size(ClientSize.Width - 24, 23);
            progressBar.Location = new System.Drawing.Point(12, ClientSize.Height - 13 - progressBar.Height);

            label_Progress.Location = new System.Drawing.Point(9, progressBar.Location.Y - label_Progress.Height - 12);

            textBox_text.Location = new System.Drawing.Point(12, label_Title.Location.Y + label_Title.Height);
            textBox_text.Size = new System.Drawing.Size(ClientSize.Width - 24, label_Progress.Location.Y - textBox_text.Location.Y);
        }

        /// <summary>
        /// Applies the layout once on first display, even if no resize happened after the controls
        /// got their sizes.
        /// </summary>
        private void ProProgressWindow_Shown(object sender, EventArgs e)
        {
            ProProgress_SizeChanged(this, EventArgs.Empty);
        }
        #endregion
        #endregion


        #region Designer
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProProgressWindow));
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.label_Progress = new System.Windows.Forms.Label();
            this.label_Title = new System.Windows.Forms.Label();
            this.textBox_text = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            // 
            // label_Progress
            // 
            resources.ApplyResources(this.label_Progress, "label_Progress");
            this.label_Progress.Name = "label_Progress";
            // 
            // label_Title
            // 
            resources.ApplyResources(this.label_Title, "label_Title");
            this.label_Title.Name = "label_Title";
            // 
            // textBox_text
            // 
            resources.ApplyResources(this.textBox_text, "textBox_text");
            this.textBox_text.Name = "textBox_text";
            this.textBox_text.ReadOnly = true;
            // 
            // ProProgressWindow
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            resources.ApplyResources(this, "$this");
            this.ControlBox = false;
            this.Controls.Add(this.textBox_text);
            this.Controls.Add(this.label_Title);
            this.Controls.Add(this.label_Progress);
            this.Controls.Add(this.progressBar);
            this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
            this.DoubleBuffered = true;
            this.Name = "ProProgressWindow";
            this.Shown += new System.EventHandler(this.ProProgressWindow_Shown);
            this.SizeChanged += new System.EventHandler(this.ProProgress_SizeChanged);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion


        #region Control

        private ProgressBar progressBar;
        private Label label_Progress;
        public Label label_Title;
        public TextBox textBox_text;
        #endregion
        #endregion
    }
}
