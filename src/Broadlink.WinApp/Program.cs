/*
 * Runs the Paring form as the main window on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace Broadlink.WinApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Forms.Paring());
        }
    }
}
