/*
 * Command that switches the project's current page. The argument is parsed as an integer at
 * Initialise and assigned to project.NowPage on each Excute.
 */
using System;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public class MLPC_ChangePage : IMLPCommand
    {
        public string Name => "ChangePage";

        public MLPCommandAttribute MLPCommandAttribute => MLPCommandAttribute.Unlimited;

        public static readonly string Value_AllPage = "*";
        public static readonly int NoPage = 0;

        int page;
        MuseLiveProject_v2_0 project;
        public IMLPCommand Factory_Make()
        {
            return new MLPC_ChangePage();
        }
        public void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args)
        {
            this.project = project;
            // int.Parse throws FormatException on non-numeric text such as "abc" and
            // OverflowException outside the Int32 range. Bad input therefore fails while the
            // command is being set up rather than when it runs.
            this.page = int.Parse(args);
        }
        public void CheckWorkflow(IMLPCommand[] wf)
        {
        }
        public void Excute()
        {
            project.NowPage = page;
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

        ~MLPC_ChangePage()
        {
            Dispose(false);
        }

        #endregion
    }
}
