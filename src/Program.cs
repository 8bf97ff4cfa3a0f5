/*
 * Starts the Windows Forms message loop with the shard control window.
 */
using System;
using System.Windows.Forms;

namespace CynoVik.Shard {
    internal static class Program {
        [STAThread]
        private static void Main() {
            Application.Run(new ShardControlForm());
        }
    }
}
