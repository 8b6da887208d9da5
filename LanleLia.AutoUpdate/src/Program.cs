/*
 * Application entry point that picks a mode from the command-line arguments. With one argument it
 * opens a creator window or runs the service install. With two arguments, "Monitor" passes the
 * second argument to Updater.Monitor. Otherwise it tries to install updates and shows the update
 * checker if none were installed.
 */
using System;
using System.Windows.Forms;

namespace LanleLia.AutoUpdate
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A single argument that matches none of the cases below exits without doing anything.
            if (args.Length == 1)
            {
                if (args[0] == "--cupcreate") // Load the CUP creator.
                {
                    Application.Run(new CupCreator());
                    return;
                }
                else if (args[0] == "--createfirmware")
                {
                    Application.Run(new CupCreatorFirmware());
                    return;
                }
                else if (args[0] == "Service")
                {
                    Updater.InstallUpdates(true);
                    return;
                }
            }
            else if(args.Length == 2)
            {
                if(args[0] == "Monitor")
                {
                    Updater.Monitor(args[1]);
                    return;
                }
            }
            else
            {
                // This branch handles zero arguments and also three or more. A false result opens
                // the UpdateChecker window.
                if (!Updater.InstallUpdates(false)) //Check for updates... 
                {
                    //Load the UpdateChecker if there are no updates to install...
                    Application.Run(new UpdateChecker());
                }
            }
        }
    }
}
