/*
 * Sets up the assembly resolver from the Crystal helper library before HiddenForm is created, then
 * runs the hidden message window on an STA thread.
 */
using System;
using System.Windows.Forms;
using Elderix.Crystal.Control;
using CrystalViewer.View;

namespace CrystalViewer
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            AssemblyRedirectForCrystalLoad.SetupResolver();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new HiddenForm());
        }
    }
}
