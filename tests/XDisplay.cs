/*
 * Starts one Xvfb display for the whole test run and points DISPLAY at it, so the tests that need
 * X run on every machine.
 */
using System.Diagnostics;

namespace QuaraTra.Tests;

static class XDisplay
{
    static readonly Lazy<string> _name = new(Start);

    public static string Name => _name.Value;

    static string Start()
    {
        for (int n = 90; n < 190; n++)
        {
            if (File.Exists($"/tmp/.X{n}-lock")) continue;
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{n} -screen 0 1024x768x24 -nolisten tcp")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            })!;
            for (int i = 0; i < 100 && !xvfb.HasExited && !File.Exists($"/tmp/.X11-unix/X{n}"); i++)
                Thread.Sleep(50);
            if (xvfb.HasExited) continue;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { xvfb.Kill(); } catch { } };
            Environment.SetEnvironmentVariable("DISPLAY", $":{n}");
            return $":{n}";
        }
        throw new InvalidOperationException("Xvfb did not start.");
    }
}
