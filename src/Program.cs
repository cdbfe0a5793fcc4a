/*
 * Runs the Windows Forms message loop on the single MainDialog instance.
 */
using System;
using System.Windows.Forms;

namespace ValvaRio
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(MainDialog.Instance);
        }
    }
}
