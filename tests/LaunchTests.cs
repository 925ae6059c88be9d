/*
 * Starts the built installer as child processes and checks what they print and the code they exit
 * with. Run gives both tests the same setup: no shell, standard output captured as UTF-8, and the
 * test output folder as working directory. One test calls stubs/start with a quoted argument; the
 * other runs the executable under mono while xdotool dismisses its window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// Запуск собранного установщика: через stubs/start и без замены PowerShell.
/// Тесты в одном классе, чтобы не шли одновременно: папка развёртывания у них общая.
/// </summary>
public class LaunchTests
{
    private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    private static Process Run(string file, string arguments)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.WorkingDirectory = Here;
        return Process.Start(psi);
    }

    [Fact]
    public void RunsKitScriptWithArguments()
    {
        using (Process start = Run(Path.Combine(Here, "../../../../stubs/start"), "a \"b c\""))
        {
            // Reading starts before waiting, so a full output pipe cannot stall the child and make
            // WaitForExit time out.
            Task<string> output = start.StandardOutput.ReadToEndAsync();
            Assert.True(start.WaitForExit(600000));
            Assert.True(output.Wait(60000));
            Assert.Equal(0, start.ExitCode);
            Assert.Contains("tsd_connect.ps1 в /usr/share/TSD Expert/Setup/1.0.0, аргументы: [a] [b c]", output.Result);
        }
    }

    [Fact]
    public void ShowsErrorDialogWithoutPowerShellAndExitsWithOne()
    {
        using (Process launcher = Run("mono", "TSDExpertConnectSetup.exe"))
        using (Process pressOk = Run("timeout", "120 xdotool search --sync --name \"TSD Expert\" getwindowname windowfocus --sync key Return"))
        {
            Assert.True(pressOk.WaitForExit(130000));
            Assert.Equal(0, pressOk.ExitCode);
            Assert.Equal("TSD Expert — подключение к облаку", pressOk.StandardOutput.ReadToEnd().Trim());
            Assert.True(launcher.WaitForExit(60000));
            Assert.Equal(1, launcher.ExitCode);
        }
    }
}
