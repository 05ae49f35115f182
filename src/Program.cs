/*
 * Runs MainWindow as the main form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace OpenSerial
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainWindow());
        }
    }
}
