using System;
using System.Windows.Forms;

namespace NHibernateBasics
{
    /// <summary>
    /// Launch point for demonstration program
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Starting point of the demonstration program
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, or it throws.
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new FormDemo());
        }
    }
}
