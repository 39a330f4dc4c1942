// Does the NinjaTrader host's part for the ASPSessions indicator, and no more: creates it, takes it
// through SetDefaults and DataLoaded, feeds it bars, renders, ends with Terminated and prints what
// the indicator left. The indicator needs WPF, so this runs on Windows with .NET Framework 4.8.
using System;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators.MilaBex;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Chart time is UTC here, so the bars below fall inside or outside the default sessions
        // (Tokyo 09:00-15:00, London 08:00-16:30, New York 09:30-16:00, each in its own zone).
        NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo = TimeZoneInfo.Utc;
        ASPSessions indicator = new ASPSessions();
        indicator.SetState(State.SetDefaults);
        indicator.ShowBox1 = true;
        indicator.ShowBox2 = true;
        indicator.ShowBox3 = true;
        indicator.SetState(State.DataLoaded);

        DateTime day = new DateTime(2026, 12, 14);
        int[] hours = { 1, 3, 7, 10, 15, 22 };
        for (int i = 0; i < hours.Length; i++)
        {
            DateTime time = day.AddHours(hours[i]);
            indicator.AddBar(time, 100 + i, 95 + i);
            Console.WriteLine("{0:yyyy-MM-dd HH:mm} UTC  background: {1}", time,
                indicator.BackBrush != null ? indicator.BackBrush.ToString() : "none");
        }
        indicator.Render(indicator.ChartControl, new ChartScale());
        indicator.SetState(State.Terminated);

        foreach (Rectangle box in indicator.DrawObjects.Values)
            Console.WriteLine("box {0}: {1:HH:mm}-{2:HH:mm} high {3} low {4}", box.Tag, box.StartTime, box.EndTime, box.StartY, box.EndY);
        Console.WriteLine("boxes: " + indicator.DrawObjects.Count);
        Console.WriteLine("license: " + indicator.LicenseStatus);
    }
}
