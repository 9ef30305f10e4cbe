/*
 * Starts the Windows Forms message loop on a single-threaded apartment thread, with VelroVel as
 * the main window.
 */
using System;
using System.Windows.Forms;

namespace GarnoRix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new VelroVel());
        }
    }
}
