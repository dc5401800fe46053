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
        data = data ?? NewData();
        psi.Environment["PLAYER_DATA"] = data;
        // The tours' fixed "E:/..." paths are relative here: they land in the data folder.
        psi.WorkingDirectory = data;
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

    /// A data folder holding save slot 1 (the default party on Purgatory at 6,2 facing north,
    /// one step south of the drunk) after the edit, and the first-run choice made.
    public static string Saved(Action<DragonWars.SaveData> edit = null, string prefs = "")
    {
        var sd = UnityEngine.JsonUtility.FromJson<DragonWars.SaveData>(Party);
        edit?.Invoke(sd);
        string d = NewData();
        File.WriteAllText(Path.Combine(d, "save1.json"), UnityEngine.JsonUtility.ToJson(sd));
        File.WriteAllText(Path.Combine(d, "playerprefs.json"), "{\"dw_firstrun_done\":1" + prefs + "}");
        return d;
    }

    /// Loads slot 1 from the title.
    public const string Load = "wait 3\nL\nclick Slot 1\nwait 2\n";

    const string Party = "{\"version\":2,\"stamp\":\"test\",\"build\":\"1.0.0\",\"map\":71,\"gx\":6,\"gy\":2,\"dir\":0,\"steps\":0,\"gold\":20,\"heroes\":[{\"name\":\"Aldric\",\"str\":17,\"dex\":14,\"intel\":8,\"spr\":10,\"health\":37,\"stun\":18,\"power\":0,\"level\":1,\"xp\":0,\"charPoints\":5,\"bandageWait\":0,\"healthBonus\":0,\"companion\":false,\"permaDead\":false,\"skillIds\":[48,46,34],\"skillLevels\":[1,1,1],\"weaponIndex\":-1,\"armorIndex\":-1,\"shieldIndex\":-1,\"helmIndex\":-1,\"cloakIndex\":-1,\"spells\":[],\"items\":[]},{\"name\":\"Mira\",\"str\":11,\"dex\":17,\"intel\":11,\"spr\":10,\"health\":31,\"stun\":15,\"power\":0,\"level\":1,\"xp\":0,\"charPoints\":5,\"bandageWait\":0,\"healthBonus\":0,\"companion\":false,\"permaDead\":false,\"skillIds\":[33,35,47,43],\"skillLevels\":[1,1,1,1],\"weaponIndex\":-1,\"armorIndex\":-1,\"shieldIndex\":-1,\"helmIndex\":-1,\"cloakIndex\":-1,\"spells\":[],\"items\":[]},{\"name\":\"Brother Tam\",\"str\":11,\"dex\":10,\"intel\":11,\"spr\":15,\"health\":36,\"stun\":18,\"power\":30,\"level\":1,\"xp\":0,\"charPoints\":5,\"bandageWait\":0,\"healthBonus\":0,\"companion\":false,\"permaDead\":false,\"skillIds\":[32,55,57],\"skillLevels\":[1,1,1],\"weaponIndex\":-1,\"armorIndex\":-1,\"shieldIndex\":-1,\"helmIndex\":-1,\"cloakIndex\":-1,\"spells\":[\"Lesser Heal\",\"Sun Light\",\"Sun Stroke\"],\"items\":[]},{\"name\":\"Zeva\",\"str\":8,\"dex\":8,\"intel\":16,\"spr\":13,\"health\":31,\"stun\":15,\"power\":26,\"level\":1,\"xp\":0,\"charPoints\":5,\"bandageWait\":0,\"healthBonus\":0,\"companion\":false,\"permaDead\":false,\"skillIds\":[55,44],\"skillLevels\":[2,1],\"weaponIndex\":-1,\"armorIndex\":-1,\"shieldIndex\":-1,\"helmIndex\":-1,\"cloakIndex\":-1,\"spells\":[\"Mage Fire\",\"Charm\",\"Luck\"],\"items\":[]}],\"beats\":[\"purgatory\"]}";
}
