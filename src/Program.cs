/*
 * Runs the main window as the application's message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace CalibLightControl
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
