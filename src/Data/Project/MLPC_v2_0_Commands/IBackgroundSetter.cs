/*
 * Declares a disposable contract with Factory_Make, Initialise taking a project and argument
 * string, Excute and BackgorundChanged.
 */
using System;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public interface IBackgroundSetter : IDisposable
    {
        public string BackgroundTypeName { get; }
        IBackgroundSetter Factory_Make();
        void Initialise(MuseLiveProject_v2_0 project, string args);
        void Excute();
        void BackgorundChanged();
    }
}
