using System.Collections.Generic;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public static class BackgroundSetterManager
    {
        public static readonly string MLPDataName_LastBackgroundSetter = "LastBackgroundSetter";


        public static Dictionary<string, IBackgroundSetter> BackgroundSetters => backgroundSetters;

        private static Dictionary<string, IBackgroundSetter> backgroundSetters = new Dictionary<string, IBackgroundSetter>();
        private static bool uninitiated = true;

        /// <summary>
        /// If there is the setter of last change background exists in project, invocke it's BackgroundChanged.
        /// Then set this setter as last change background setter for latter usage.
        /// </summary>
        /// <param name="project">target project</param>
        /// <param name="backgroundSetter">For the usage of last change background.</param>
        public static void RecordChangeBackground(MuseLiveProject_v2_0 project, IBackgroundSetter backgroundSetter)
        {
            // The stored value is cast directly, so anything else kept under this key throws
            // InvalidCastException; a stored null is skipped by the null-conditional call.
            if (project.Data.TryGetValue(MLPDataName_LastBackgroundSetter, out object setter))
            {
                ((IBackgroundSetter)setter)?.BackgorundChanged();
            }

            // Overwritten even when it is the same setter, so the next change notifies this one.
            project.Data[MLPDataName_LastBackgroundSetter] = backgroundSetter;
        }
        public static void Register(IBackgroundSetter backgroundSetter)
        {
            // Dictionary.Add throws ArgumentException if a setter with the same BackgroundTypeName
            // is already registered.
            backgroundSetters.Add(backgroundSetter.BackgroundTypeName, backgroundSetter);
        }
        public static void Remove(string backgroundTypeName)
        {
            backgroundSetters.Remove(backgroundTypeName);
        }
        public static void Clear()
        {
            backgroundSetters.Clear();
        }
        public static void Initialise()
        {
            // Guards against duplicate registration; Clear does not reset this flag, so after
            // Clear, Initialise registers nothing.
            if (uninitiated)
            {
                Register(new BackgroundSetter_Image());
                Register(new BackgroundSetter_SolidColor());

                uninitiated = false;
            }
        }


    }
}
