using System;
using System.Diagnostics;
using System.IO;

/// Runs the player start as a player would: input lines on standard input, the printed
/// screens and log lines back. Each run gets its own data folder unless one is given.
static class Play
{
    public static string NewData()
    {
        var d = Path.Combine(Path.GetTempPath(), "player-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Run(string input, string data = null, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["PLAYER_DATA"] = data ?? NewData();
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        p.StandardInput.Write(input.Replace("\r", ""));
        p.StandardInput.Close();
        if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException("the player did not end"); }
        return output.Result + err.Result;
    }

    /// The title, Begin, the first-run choice (Assisted) and the opening story card, closed.
    public const string Begin = "wait 3\nReturn\nReturn\nwait 2\nReturn\nReturn\n";
}
