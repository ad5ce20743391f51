/*
 * Runs the programmer window's message loop on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace Falcon16Programmer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new frmFalconProgrammer());
        }
    }
}
