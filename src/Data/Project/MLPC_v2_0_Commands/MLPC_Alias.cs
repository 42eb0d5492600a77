/*
 * Command that registers a name-to-value alias with MLPCManager. Initialise splits the argument at
 * its first comma and keeps the pair, and Excute hands the pair over.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public class MLPC_Alias : IMLPCommand
    {
        public string Name => "Alias";

        public MLPCommandAttribute MLPCommandAttribute => MLPCommandAttribute.NormalInitialization;

        private KeyValuePair<string, string> alias;
        public IMLPCommand Factory_Make()
        {
            return new MLPC_Alias();
        }
        public void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args)
        {
            // Everything before the first comma is the name, so "intro,a,b" gives name "intro" and
            // value "a,b", and later commas stay in the value. Without a comma the name is the
            // whole string, and the Substring start then exceeds the length and throws.
            string name = new string(args.TakeWhile(ch => ch != ',').ToArray());
            string value = args.Substring(name.Length + 1);
            alias = new KeyValuePair<string, string>(name, value);
        }
        public void CheckWorkflow(IMLPCommand[] wf)
        {
        }
        public void Excute()
        {
            // The alias is defined only when the command runs, not when it is parsed.
            MLPCManager.DefineAlias(alias.Key, alias.Value);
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

        ~MLPC_Alias()
        {
            Dispose(false);
        }

        #endregion
    }
}
