/*
 * Command that changes the background through a pluggable setter. The text before the first comma
 * of the argument selects a setter type registered in BackgroundSetterManager. A fresh setter is
 * made from that entry and given the rest of the argument to parse. Excute forwards to that
 * setter, and disposal passes on to it.
 */
using System;
using System.Linq;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public class MLPC_Background : IMLPCommand
    {
        public string Name => "Background";
        public MLPCommandAttribute MLPCommandAttribute => MLPCommandAttribute.Unlimited;

        private IBackgroundSetter backgroundSetter;

        public IMLPCommand Factory_Make()
        {
            return new MLPC_Background();
        }
        public void Initialise(MuseLiveProject_v2_0 project, MLPCommand_v2_0 mlpc, string args)
        {
            string type = new string(args
                                    .TakeWhile(ch => ch != ',')
                                    .ToArray());
            var bgSetters = BackgroundSetterManager.BackgroundSetters
                                .Where(val => val.Key == type);
            // An unknown type is reported as a FormatException that names the type; if more than
            // one entry matched, the Single call below throws instead.
            if (bgSetters.Count() == 0)
                throw new FormatException(string.Format("Unknown type \"{0}\" in the value for key Background.", type));
            backgroundSetter = bgSetters
                .Single().Value
                .Factory_Make();
            // For "T,x,y" the type is "T" and the setter receives "x,y". An argument with no comma
            // fails here because the Substring start lies past the end.
            backgroundSetter.Initialise(project, args.Substring(type.Length + 1));
        }
        public void CheckWorkflow(IMLPCommand[] workflow)
        {
        }
        public void Excute()
        {
            backgroundSetter.Excute();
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
                    backgroundSetter?.Dispose();
                }
            disposed = true;
        }

        ~MLPC_Background()
        {
            Dispose(false);
        }

        #endregion
    }
}
