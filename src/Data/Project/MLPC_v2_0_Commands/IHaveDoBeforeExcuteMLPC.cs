/*
 * Declares a disposable contract whose one method takes a project and command.
 */
using System;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public interface IHaveDoBeforeExcuteMLPC : IDisposable
    {
        void DoBeforeExcute(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc);
    }
}
