/*
 * Starts the Forms application with the main window, passing it the "servidor" app setting (null
 * if absent).
 */
using System;
using System.Configuration;
using System.Windows.Forms;

namespace DeskTAD
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new FormPrincipal(ConfigurationManager.AppSettings["servidor"]));
        }
    }
}
