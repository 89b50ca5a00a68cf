/*
 * Tests the host as a whole. One test runs the built Host program as a child process with
 * redirected input and output. The other starts a host in this process through TestHost and
 * inspects what it printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using GenericDriver;
using Xunit;

public class HostTests
{
    [Fact]
    public void StartLoadsBothDriversAndSixProgramsTakesCommandsAndQuitsAtEndOfInput()
    {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Host"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // After GetPort the host reads "run", and closing standard input ends the host's read
        // loop, so it exits. The regex expects the port number on one line, followed by cron1 and
        // cron2, which the programs print when run.
        start.Environment["ESP8266_IP_ADDRESS"] = "127.0.0.1";
        using Process host = Process.Start(start);
        host.StandardInput.WriteLine("Esp8266 GetPort");
        host.StandardInput.WriteLine("run");
        host.StandardInput.Close();
        string printed = host.StandardOutput.ReadToEnd();

        Assert.True(host.WaitForExit(10000));
        Assert.Contains("Driver Esp8266 loaded", printed);
        Assert.Contains("Driver MySensors loaded", printed);
        Assert.Equal(6, Regex.Matches(printed, @"Program \d loaded").Count);
        Assert.Matches(@"\n\d+\r?\ncron1\r?\ncron2", printed);
    }

    [Fact]
    public void AProgramThatFailsInSetupIsLoggedWithItsIdAndTheHostGoesOn()
    {
        // Program 3 fails in Setup, and its error is logged with its id. Later work still runs,
        // which shows in the RPiGPIO module N1S4 holding "1".
        Modules.Instance.ModuleList.Clear();

        TestHost.Start(out string printed);

        Assert.Contains("Program 3 Setup: Object reference not set", printed);
        Assert.Equal("1", TestHost.Value("RPiGPIO", "N1S4", "Sensor.DigitalValue"));
    }
}
