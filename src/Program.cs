/*
 * Chooses a mode from the command line. A single argument equal to EdnaLongRun starts the watcher
 * and then sleeps forever so its event handlers keep running. Two arguments starting with
 * EdnaResolution set the resolution height from the second argument. Any other input ends the
 * process and does nothing.
 */
using HPSystemEventUtilityServiceUserHelper.Utility;
using System;
using System.Threading;

namespace HPSystemEventUtilityServiceUserHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 1 && !string.IsNullOrEmpty(args[0]))
            {
                if (string.Equals(args[0], EdnaHandler.ArgEdnaLongRun, StringComparison.OrdinalIgnoreCase))
                {
                    LogHelper.WriteLog(LogHelper.LogType.INFO, "EdnaLongRun Start");
                    EdnaHandler.StartEdnaLongRun();
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            else if (args.Length == 2 && !string.IsNullOrEmpty(args[0]) && !string.IsNullOrEmpty(args[1]))
            {
                if (string.Equals(args[0], EdnaHandler.ArgEdnaResolution, StringComparison.OrdinalIgnoreCase))
                {
                    // Convert.ToInt32 throws on non-numeric text, and nothing here catches it.
                    EdnaHandler.SetResolution(Convert.ToInt32(args[1]));
                }
            }
        }
    }
}
