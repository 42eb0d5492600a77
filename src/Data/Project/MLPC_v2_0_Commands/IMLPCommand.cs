/*
 * Declares command attribute bits and a disposable command contract with Factory_Make, Initialise,
 * CheckWorkflow over a command array, and Excute.
 */
using System;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    /// <summary>
    /// Single bits are 0, 8, 12 and 28. NormalInitialization combines bits 12 and 0, and Unlimited
    /// adds bit 8.
    /// </summary>
    public enum MLPCommandAttribute
    {
        Disable = 1 << 28,
        Repeatable = 1 << 0,
        AvailableForKeyLogPages = 1 << 8,
        AvailableForInitialization = 1 << 12,
        NormalInitialization = (1 << 12) | (1 << 0),
        Unlimited = (1 << 12) | (1 << 8) | (1 << 0)
    }

    public interface IMLPCommand : IDisposable
    {
        public string Name { get; }
        public MLPCommandAttribute MLPCommandAttribute { get; }
        IMLPCommand Factory_Make();
        void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args);
        void CheckWorkflow(IMLPCommand[] wf);
        void Excute();
    }
}
