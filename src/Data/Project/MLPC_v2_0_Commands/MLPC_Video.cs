/*
 * Command that shows and plays a video in one stage cell. Initialise builds a DirectShow player on
 * the UI thread through project.UIInvoker, docks it according to the player's DockType and loads
 * the argument as its source. It also hooks Stopped so the player control is hidden again. Excute
 * reads the cell that an earlier StagePosition step stored in mlpc.Data, places the player there,
 * makes it visible and plays it from the start. Dispose releases the player.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WelreTra.Lib.Media.Vision.VideoPlayers;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public class MLPC_Video : IMLPCommand
    {
        public string Name => "Video";

        public MLPCommandAttribute MLPCommandAttribute => MLPCommandAttribute.Unlimited;

        private IVideoPlayer videoPlayer;
        private MuseLiveProject_v2_0 project;
        private MLPCommand_v2_0 mlpc;

        public IMLPCommand Factory_Make()
        {
            return new MLPC_Video();
        }
        public void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args)
        {
            this.project = project;
            this.mlpc = mlpc;
            // Creation runs inside the UI invoker because it builds WinForms controls. Invoke
            // returns object, hence the cast back to IVideoPlayer.
            videoPlayer = (IVideoPlayer)project.UIInvoker.Invoke(new Func<IVideoPlayer>(() =>
            {
                VideoPlayer_DirectShow newVideoPlayer = new VideoPlayer_DirectShow();
                // Control and Panel get a fresh container, and Form docks onto the stage itself.
                // The WPFHost and Object dock types throw, so players of those kinds cannot be
                // used by this command.
                switch (newVideoPlayer.DockType)
                {
                    case DockType.Control:
                        newVideoPlayer.SetDock(new Control());
                        break;
                    case DockType.Panel:
                        newVideoPlayer.SetDock(new Panel());
                        break;
                    case DockType.Form:
                        newVideoPlayer.SetDock(project.Stage);
                        break;
                    case DockType.WPFHost:
                        throw new NotImplementedException("Non-support.");
                    case DockType.Object:
                        throw new NotSupportedException("Non-support.");
                }
                newVideoPlayer.Load(args);
                newVideoPlayer.InitializePlayer();
                // Hiding is marshalled through the invoker, so the control property is set on the
                // UI thread whichever thread raises Stopped. Excute makes the control visible
                // again on the next run.
                newVideoPlayer.Stopped += (sender, e) =>
                {
                    project.UIInvoker.Invoke(new Action(() =>
                    {
                        newVideoPlayer.PlayerControl.Visible = false;
                    }));
                };
                return newVideoPlayer;
            }));
        }
        public void CheckWorkflow(IMLPCommand[] wf)
        {
        }
        public void Excute()
        {
            // Set by a StagePosition step earlier in the same command. Cells are zero-based: on a
            // 3×2 stage X runs 0–2 and Y 0–1, so (3,0) or (-1,0) is only logged and skipped.
            Point p = (Point)mlpc.Data[MLPC_StagePosition.MLPCDataName_StagePosition];
            if (p.X < 0 || p.Y < 0 || p.X >= project.Stage.Column || p.Y >= project.Stage.Row)
            {
                Program.Form1.listBox_keyLog_AddText($"The video went completely over the stage border. Point = ({p.X}, {p.Y}); StageSize = ({project.Stage.Column}, {project.Stage.Row})");
                return;
            }
            // The player is placed in its cell before the control is shown and playback begins, so
            // the video appears already in position.
            project.Stage.SetRole(videoPlayer, p.X, p.Y, true);
            videoPlayer.PlayerControl.Visible = true;
            videoPlayer.PlayAt(0);
        }

        #region Dispose

        bool disposed = false;

        public void Dispose()
        {
            Dispose(true);

            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
                if (disposing)
                {
                    videoPlayer?.Dispose();
                }
            disposed = true;
        }

        ~MLPC_Video()
        {
            Dispose(false);
        }

        #endregion
    }
}
