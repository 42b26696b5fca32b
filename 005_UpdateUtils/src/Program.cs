/*
 * Runs MainForm as the main window of a Windows Forms message loop.
 */
using System;
using System.Windows.Forms;

namespace UpdateUtils
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
