/*
 * Command that toggles the stage between full screen and its layout inside the main form, choosing
 * by a boolean parsed from the argument.
 */
using System;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public class MLPC_Stage_FullScreen : IMLPCommand
    {
        public string Name => "Stage_FullScreen";

        public MLPCommandAttribute MLPCommandAttribute => MLPCommandAttribute.Unlimited;

        private bool value;

        public IMLPCommand Factory_Make()
        {
            return new MLPC_Stage_FullScreen();
        }
        public void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args)
        {
            // bool.Parse accepts "True" or "False" in any letter case, with surrounding
            // whitespace; anything else throws FormatException during setup.
            this.value = bool.Parse(args);
        }
        public void CheckWorkflow(IMLPCommand[] wf)
        {

        }
        public void Excute()
        {
            // Both branches go through the static Program.Form1, so this command depends on the
            // main form existing when it runs.
            if (value)
                Program.Form1.Stage_Fullscreen();
            else
                Program.Form1.Stage_RestoreLayoutInForm();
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
                }
            disposed = true;
        }

        ~MLPC_Stage_FullScreen()
        {
            Dispose(false);
        }

        #endregion
    }
}
