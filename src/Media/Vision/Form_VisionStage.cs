/*
 * Hosts video players in a grid of cells on a single panel. Players are stored in a jagged array
 * indexed by column then row, their controls are added to the panel, and each one is sized and
 * positioned to its cell. SetGrid resizes the array, stopping and removing the players in dropped
 * cells, and then lays everything out again. Refresh events from load, show, activation, resize
 * and paint also lay out all players. Until SetGrid is first called the grid is zero by zero, so
 * the layout loops do nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using WelreTra.Lib.Media.Vision.VideoPlayers;

namespace WelreTra.Lib.Media.Vision {
    public class Form_VisionStage : Form {
        public Form_VisionStage() {
            InitializeComponent();
            // SizeChanged already has a handler from InitializeComponent that runs first and
            // resizes the panel to the client area, so the refresh added here lays players out at
            // the new size.
            Load += Form_Refresh;
            Shown += Form_Refresh;
            Activated += Form_Refresh;
            SizeChanged += Form_Refresh;
            Paint += Form_Refresh;

            
        }
        /// <summary>
        /// Indexed as players[x][y], with x below Column and y below Row; an empty cell holds null.
        /// </summary>
        private IVideoPlayer[][] players;
        private int column;
        private int row;
        private System.ComponentModel.IContainer components = null;
        public Panel panel_Stage;

        public void SetRole (IVideoPlayer player, int x, int y, bool layImmediately = true) {
            // A player already in the cell is removed and stopped before it is replaced.
            if (this.players[x][y] != null) {
                RemoveRole (x, y);
            }
            this.players[x][y] = player;
            this.panel_Stage.Controls.Add (this.players[x][y].PlayerControl);
            // Passing false lets callers add several players and lay them out once, for example
            // through LayPlayers.
            if (layImmediately) {
                LayPlayer (x, y);
            }
        }

        public IVideoPlayer GetRole (int x,int y) {
            return this.players[x][y];
        }

        public void RemoveRole (int x,int y) {
            if (this.players[x][y] != null) {
                this.panel_Stage.Controls.Remove (this.players[x][y].PlayerControl);
                // Removing a player also stops it, so a player taken off the stage does not keep
                // playing.
                this.players[x][y].Stop ();
                this.players[x][y] = null;
            }
        }

        public void ClearRoles () {
            this.panel_Stage.SuspendLayout ();
            for (int x = 0; x < this.column; x++) {
                for (int y = 0; y < this.row; y++) {
                    this.RemoveRole (x, y);
                }
            }
            this.panel_Stage.ResumeLayout ();
        }

        public void Form_Refresh (object sender, EventArgs e) {
            this.LayPlayers ();
        }

        public void Form_VisionStage_SizeChanged (object sender, EventArgs e) {
            this.panel_Stage.Width = this.ClientSize.Width;
            this.panel_Stage.Height = this.ClientSize.Height;
        }

        public int Column {
            get {
                return this.column;
            }
        }

        public int Row {
            get {
                return this.row;
            }
        }

        public void SetGrid (int column,int row) {
            // Unchanged dimensions return early without a relayout.
            if (this.column == column && this.row == row) { return; }
            this.panel_Stage.SuspendLayout ();
            // Columns are resized first, using the old row count, and the row pass below then
            // brings every column to the new length. Starting from 0 by 0, SetGrid(2, 2) creates
            // two empty columns of length 0 and then grows each one to 2.
            if (this.column < column) {
                IVideoPlayer[][] p = new IVideoPlayer[column][];
                this.players?.CopyTo (p, 0);
                for (int x = this.column; x < column; x++) {
                    p[x] = new IVideoPlayer[this.row];
                }
                this.players = p;
            }
            else if (this.column > column) {
                IVideoPlayer[][] p = new IVideoPlayer[column][];
                // Removal reads the old array, which still holds the dropped columns, before that
                // array is replaced.
                Array.Copy (this.players, p, column);
                for (int x = column; x < this.column; x++) {
                    for (int y = 0; y < this.players[x].Length; y++) {
                        this.RemoveRole (x, y);
                    }
                }
                this.players = p;
            }
            this.column = column;
            if (this.row < row) {
                for (int x = 0; x < this.column; x++) {
                    IVideoPlayer[] p = new IVideoPlayer[row];
                    this.players[x]?.CopyTo (p, 0);
                    this.players[x] = p;
                }
            }
            else if (this.row > row) {
                for (int x = 0; x < this.column; x++) {
                    IVideoPlayer[] p = new IVideoPlayer[row];
                    // The kept prefix is copied before RemoveRole clears the dropped cells in the
                    // old column array.
                    Array.Copy (this.players[x], p, row);
                    for (int y = row; y < this.row; y++) {
                        this.RemoveRole (x, y);
                    }
                    this.players[x] = p;
                }
            }
            this.row = row;
            this.panel_Stage.ResumeLayout ();
            this.LayPlayers ();
        }

        /// <summary>
        /// Layout is suspended so the panel reflows once after all the players have moved.
        /// </summary>
        public void LayPlayers () {
            this.panel_Stage.SuspendLayout ();
            for (int x = 0; x < this.column; x++) {
                for (int y = 0; y < this.row; y++) {
                    LayPlayer (x, y);
                }
            }
            this.panel_Stage.ResumeLayout ();
        }

        public void LayPlayer (int x,int y,bool fill=false) {
            if (this.players[x][y] != null)
            {
                // Integer division happens before the float conversion, so an 800-pixel panel
                // split into 3 columns gives cells 266 pixels wide and leaves 2 pixels unused.
                float roleWidth = this.panel_Stage.Width / this.column;
                float roleHeight = this.panel_Stage.Height / this.row;
                // With fill the picture is stretched over the whole cell; otherwise it keeps its
                // video's aspect ratio.
                if (fill)
                {
                    this.players[x][y].SetSize(new Size((int)roleWidth, (int)roleHeight));
                    this.players[x][y].SetLocation(new Point((int)(roleWidth * x), (int)(roleHeight * y)));
                }
                else {
                    float widthAtCellHeight;
                    float heightAtCellWidth;
                    float aspectRatio =((float) this.players[x][y].VideoWidth)/this.players[x][y].VideoHeight;
                    // Example: for a 400 by 225 cell and a 640 by 480 video the ratio is 1.33, so
                    // full width needs a height of 300. That exceeds 225, so the picture becomes
                    // 300 by 225, shifted 50 pixels right.
                    heightAtCellWidth=roleWidth/aspectRatio;
                    // Too tall at full width, so the picture fills the cell height at the width that
                    // keeps its aspect ratio, centred horizontally.
                    if (heightAtCellWidth > roleHeight)
                    {
                        widthAtCellHeight = roleHeight * aspectRatio;
                        this.players[x][y].SetSize(new Size((int)widthAtCellHeight, (int)roleHeight));
                        this.players[x][y].SetLocation(
                            new Point((int)(roleWidth * x + (roleWidth - widthAtCellHeight) / 2), (int)(roleHeight * y))
                            );
                    }
                    else {
                        // Here the picture spans the full cell width and is centred vertically.
                        this.players[x][y].SetSize(new Size((int)roleWidth, (int)heightAtCellWidth));
                        this.players[x][y].SetLocation(
                            new Point((int)(roleWidth * x), (int)(roleHeight * y + (roleHeight - heightAtCellWidth) / 2))
                            );
                    }
                }
            }
        }

        protected override void Dispose (bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose ();
            }
            base.Dispose (disposing);
        }

        private void InitializeComponent () {
            ComponentResourceManager resources = new ComponentResourceManager (typeof (Form_VisionStage));
            this.panel_Stage = new Panel ();
            this.SuspendLayout ();
            this.panel_Stage.BackColor = Color.FromArgb (0, 32, 64);
            this.panel_Stage.ImeMode = ImeMode.Off;
            this.panel_Stage.Location = new Point (0, 0);
            this.panel_Stage.Margin = new Padding (0);
            this.panel_Stage.Name = "panel_Stage";
            this.panel_Stage.Size = new Size (800, 450);
            this.panel_Stage.TabIndex = 0;
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size (800, 450);
            this.Controls.Add (this.panel_Stage);
            this.DoubleBuffered = true;
            this.Icon = (Icon)resources.GetObject ("$this.Icon");
            this.Name = "Form_VisionStage";
            this.Text = "VisionStage";
            this.SizeChanged += new EventHandler (this.Form_VisionStage_SizeChanged);
            this.ResumeLayout (false);
        }
    }
}
