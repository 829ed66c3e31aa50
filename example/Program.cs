using System;
using System.Threading;
using AxBlpCompXLib;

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

            object[] pairs = args;
            if (!chart.CreateSync(pairs, 5000))
            {
                Console.WriteLine("CreateSync failed");
                return 1;
            }
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                Console.WriteLine(args[i] + " = " + chart.GetProperty(args[i]));
            }
            Console.WriteLine("SetPropertySync Title: " + chart.SetPropertySync("Title", "Weekly"));
            Console.WriteLine("Title = " + chart.GetProperty("Title"));

            ctrl.Delete();
            destroyed.Wait(5000);
            return 0;
        }
    }
}
