/*
 * Command that plays an audio file from its start. Initialise creates an NAudio WaveOutEvent
 * player and loads the path given as the argument, so loading happens once when the command is set
 * up. Each Excute then restarts playback at offset zero, and Dispose releases the player.
 */
using System;
using System.IO;
using WelreTra.Lib.Media.Audition.AudioPlayers;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public class MLPC_Audio : IMLPCommand
    {
        public string Name => "Audio";

        public MLPCommandAttribute MLPCommandAttribute => MLPCommandAttribute.Unlimited;

        private AudioPlayer_NAudio_WaveOutEvent audioPlayer;
        private MuseLiveProject_v2_0 project;
        private MLPCommand_v2_0 mlpc;

        public IMLPCommand Factory_Make()
        {
            return new MLPC_Audio();
        }
        public void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args)
        {
            this.project = project;
            this.mlpc = mlpc;
            audioPlayer = new AudioPlayer_NAudio_WaveOutEvent();
            audioPlayer.Load(args);
        }
        public void CheckWorkflow(IMLPCommand[] wf)
        {
        }
        public void Excute()
        {
            // Seeking to offset 0 from the beginning makes every execution replay the whole clip
            // rather than resume where it stopped.
            audioPlayer.PlayAt(0L, SeekOrigin.Begin);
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
                    // Null-conditional because Dispose can run before Initialise has created the
                    // player.
                    audioPlayer?.Dispose();
                }
            disposed = true;
        }

        ~MLPC_Audio()
        {
            Dispose(false);
        }

        #endregion
    }
}
