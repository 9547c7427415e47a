/*
 * Starts the Windows Forms app: it sets the native DLL search folder, initializes the application
 * configuration, then runs the form from MainForm.Instance.
 */
using de.fenletec.RFIDTaster;
using System.Runtime.InteropServices;

namespace de.fenletec
{
    class Program
    {
        [DllImport("kernel32.dll")]
        static extern uint SetDllDirectory(string path);

        [STAThread]
        static void Main(string[] args)
        {
            // Puts the program's own folder on the DLL search path before any form loads, so
            // native libraries placed beside the executable can be found.
            SetDllDirectory(AppContext.BaseDirectory);
            ApplicationConfiguration.Initialize();
            Application.Run(MainForm.Instance);
        }
    }
}
