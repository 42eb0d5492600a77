/*
 * Sets the stage panel to a plain colour. Initialise parses "red,green,blue" from the argument
 * string into a tuple. Excute clears the panel's background image, paints the colour and reports
 * itself to BackgroundSetterManager. It holds no disposable resources, so change notices and
 * disposal have nothing to release.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelreTra.Lib.Data.Project.MLPC_v2_0_Commands
{
    public class BackgroundSetter_SolidColor : IBackgroundSetter
    {
        private (int, int, int) rgb;

        #region 引數項
        private MuseLiveProject_v2_0 project;
        #endregion

        public string BackgroundTypeName => "SolidColor";

        public IBackgroundSetter Factory_Make()
        {
            return new BackgroundSetter_SolidColor();
        }

        public void Initialise(MuseLiveProject_v2_0 project, string args)
        {
            this.project = project;

            string[] parts = args.Split(',');

            // Any count other than three is rejected before parsing, so "10,20" or "1,2,3,4" fails
            // here.
            if (parts.Length != 3)
            {
                throw new Exception("Here must be 3 and only 3 numbers to be red, green, and blue value for key Backgorund.");
            }

            (int, int, int) tp = (-1, -1, -1);
            try
            {
                // byte.Parse limits each channel to 0 to 255, and "256" overflows into the catch
                // below. The field is assigned only after all three values parse.
                tp.Item1 = byte.Parse(parts[0]);
                tp.Item2 = byte.Parse(parts[1]);
                tp.Item3 = byte.Parse(parts[2]);
            }
            catch (OverflowException e)
            {
                throw new Exception("The red, green, or blue value for key Backgorund must be within range 1 to 255.", e);
            }
            this.rgb = tp;
        }

        public void Excute()
        {
            // The image is cleared first because a panel's background image is drawn over its
            // BackColor.
            project.Stage.panel_Stage.BackgroundImage = null;
            project.Stage.panel_Stage.BackColor = Color.FromArgb(rgb.Item1, rgb.Item2, rgb.Item3);

            BackgroundSetterManager.RecordChangeBackground(project, this);
        }

        public void BackgorundChanged()
        {
            //沒東西要動
            return;
        }

        #region IDisposable 成員

        private bool disposed = false;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~BackgroundSetter_SolidColor()
        {
            Dispose(false);
        }
        #endregion
    }
}
