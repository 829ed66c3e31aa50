/*
 * Builds one chart from the command-line name/value pairs through two wrappers in turn, printing
 * its properties, changing its title and deleting it. The shown BlpCompCtrl raises its events on
 * another thread after each call returns, so the program waits up to five seconds on an event or
 * semaphore for each reported step.
 */
using System;
using System.Threading;
using AxBlpCompXLib;
using BlpCompXLib;

namespace Talrotro.OfficeTools.BChartLib.Example
{
    static class Program
    {
        // Creates a chart from the name/value pairs on the command line, e.g.
        // PrimarySecurity "IBM US Equity" Title "Daily", on the stand-in control of stubs/.
        static int Main(string[] args)
        {
            var ctrl = new AxBlpCompCtrl();
            var chart = new BlpChartAxComponent(ctrl);
            var destroyed = new ManualResetEventSlim();
            chart.ComponentDestroyed += (s, e) => { Console.WriteLine("ComponentDestroyed"); destroyed.Set(); };

            // A string[] converts to object[] by array covariance, so the same pairs feed both
            // wrappers.
            object[] pairs = args;
            if (!chart.CreateSync(pairs, 5000))
            {
                Console.WriteLine("CreateSync failed");
                return 1;
            }
            // The i + 1 bound skips a trailing name without a value, so with three arguments only
            // the first pair prints.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                Console.WriteLine(args[i] + " = " + chart.GetProperty(args[i]));
            }
            Console.WriteLine("SetPropertySync Title: " + chart.SetPropertySync("Title", "Weekly"));
            Console.WriteLine("Title = " + chart.GetProperty("Title"));

            ctrl.Delete();
            // If nothing arrives within five seconds, Wait returns false, which is ignored.
            destroyed.Wait(5000);

            // The same chart through the COM wrapper, which reports what the control does by itself.
            var comCtrl = new BlpCompCtrl();
            var comChart = new BlpChartComComponent { blpCompCtrl = comCtrl, ChartGuid = Guid.NewGuid().ToString() };
            var signalled = new SemaphoreSlim(0);
            comChart.chartSignalEvent = (action, guid) => { Console.WriteLine("chartSignalEvent: " + action + " " + guid); signalled.Release(); };
            if (!comChart.Create(pairs, 5000))
            {
                Console.WriteLine("Create failed");
                return 1;
            }
            Console.WriteLine("UserData = " + comChart.GetUserData());
            Console.WriteLine("Lines = " + comChart.GetProperty("Lines"));
            comChart.SetProperty("Title", "Monthly");
            signalled.Wait(5000);
            comCtrl.Delete();
            // BlpCompCtrl.Delete raises DeleteComponent on a pool thread, so this wait keeps Main
            // alive for any resulting signal.
            signalled.Wait(5000);
            return 0;
        }
    }
}
