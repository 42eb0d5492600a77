/*
 * Command that resizes the stage grid. Initialise parses "column,row" into two positive integers
 * and stores them. Excute passes them to project.Stage.SetGrid, so the layout changes only when
 * the command runs, and it can be rerun with the same size.
 */
using System;
using System.Linq;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public class MLPC_SetStage : IMLPCommand
    {
        public string Name => "SetStage";

        public MLPCommandAttribute MLPCommandAttribute => MLPCommandAttribute.Unlimited;

        private (int Column, int Row) stageGridSize;
        private MuseLiveProject_v2_0 project;
        private MLPCommand_v2_0 mlpc;

        public IMLPCommand Factory_Make()
        {
            return new MLPC_SetStage();
        }
        public void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args)
        {
            this.project = project;
            this.mlpc = mlpc;

            string argStageGridColumn = new string(args.TakeWhile(ch => ch != ',').ToArray());
            int realStageGridColumn = int.Parse(argStageGridColumn);
            // For "3,2" the column is 3 and the row 2. The row part is everything after the first
            // comma, so "3,2,1" fails in int.Parse with a FormatException.
            int realStageGridRow = int.Parse(args.Substring(argStageGridColumn.Length + 1));
            // Zero or negative sizes are rejected at parse time: for example "0,4" throws
            // FormatException. SetGrid therefore always receives at least a 1×1 grid.
            if (realStageGridColumn < 1 || realStageGridRow < 1)
                throw new FormatException("The value column or row for key SetStage must be an integer that must be at least " + 1 + ".");
            stageGridSize = (realStageGridColumn, realStageGridRow);
        }
        public void CheckWorkflow(IMLPCommand[] wf)
        {
        }
        public void Excute()
        {
            project.Stage.SetGrid(stageGridSize.Column, stageGridSize.Row);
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

        ~MLPC_SetStage()
        {
            Dispose(false);
        }

        #endregion
    }
}
