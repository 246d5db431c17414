/*
 * Builds the splash form, hands it the command-line arguments, and runs it on a single-threaded
 * Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace eSignBoxDesktop
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            frMain fr = new frMain();
          
            fr.setArgument(args);
            Application.Run(fr);
        }
    }
}
