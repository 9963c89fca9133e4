/*
 * Builds the InternalController from the arguments, starts it, runs a message loop with no main
 * form until it exits, then closes the controller.
 */
using System;
using System.Windows.Forms;

namespace TestMonkey
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] Args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            InternalController Controller = new InternalController(Args);
            Controller.Start();
            Application.Run();
            Controller.Close();
        }
    }
}
