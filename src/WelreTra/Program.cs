using System;
using System.Windows.Forms;

namespace WelreTra
{
    public static class Program
    {
        /// <summary>
        /// The main form, which the stage commands reach through this member.
        /// </summary>
        public static Form1 Form1;

        [STAThread]
        static void Main()
        {
            Form1 = new Form1();
            Application.Run(Form1);
        }
    }
}
