/*
 * Entry point that passes Ky a lambda constructing a new MainForm.
 */
using System;
using System.Windows.Forms;

namespace ObleRio.ServerUnvanKitabca
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs the main thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main() => Ky.Run(() => new MainForm());
    }
}
