/*
 * Entry point: stores the command-line arguments in Helpers.args, sets up Windows Forms rendering
 * and runs the main window on the program's own folder.
 */
using System;
using System.Windows.Forms;

using EvvoMex.Shared;

namespace EvvoMex.Win
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Helpers.args = args;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(Application.StartupPath));
        }
    }
}
