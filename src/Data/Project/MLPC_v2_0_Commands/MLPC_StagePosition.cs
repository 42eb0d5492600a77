/*
 * Command that chooses which stage cell a video in the same command should occupy. It moves
 * nothing itself: Excute writes the parsed point into the shared mlpc.Data dictionary under
 * MLPCDataName_StagePosition, and MLPC_Video reads it from there. StagePosition must therefore
 * execute before the Video step. The entry is cleared to null both at Initialise and in
 * DoBeforeExcute, so a value from an earlier run does not carry into the next.
 */
using System;
using System.Drawing;
using System.Linq;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public class MLPC_StagePosition : IMLPCommand, IHaveDoBeforeExcuteMLPC
    {
        public static readonly string MLPCDataName_StagePosition = "StagePosition";

        public string Name => "StagePosition";

        public MLPCommandAttribute MLPCommandAttribute => MLPCommandAttribute.Unlimited;

        private Point p;
        private MLPCommand_v2_0 mlpc;

        public void DoBeforeExcute(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc)
        {
            mlpc.Data[MLPCDataName_StagePosition] = null;
        }
        public IMLPCommand Factory_Make()
        {
            return new MLPC_StagePosition();
        }
        public void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args)
        {
            this.mlpc = mlpc;

            mlpc.Data[MLPCDataName_StagePosition] = null;

            string keyStageColumn = new string(args
                .TakeWhile(ch => ch != ',')
                .ToArray());
            int keyStageColumnValue = int.Parse(keyStageColumn);
            int keyStageRowValue = int.Parse(args.Substring(keyStageColumn.Length + 1));
            // X holds the column and Y the row, so "2,1" becomes Point(2, 1). The range is not
            // checked here; MLPC_Video checks it against the stage size when it runs.
            p = new Point(keyStageColumnValue, keyStageRowValue);
        }
        public void CheckWorkflow(IMLPCommand[] workflow)
        {
            int i;
            string requiredName = new MLPC_Video().Name;
            // Linear search by Name. Reaching the end without a match leaves i equal to Length,
            // which triggers the exception below.
            for (i = 0; i < workflow.Length; i++)
                if (workflow[i].Name == requiredName)
                    break;
            if (i >= workflow.Length)
                throw new FormatException("StagePosition need to have at least one " + requiredName + ".");
        }
        public void Excute()
        {
            mlpc.Data[MLPCDataName_StagePosition] = p;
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

        ~MLPC_StagePosition()
        {
            Dispose(false);
        }

        #endregion
    }
}
