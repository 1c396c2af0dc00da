using System;
using System.Windows.Forms;

namespace PalWorldSettingsDesktop
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new EditorForm());
        }
    }
}
