/*
 * Each test runs the built example as its own dotnet process in a fresh temporary folder,
 * optionally seeding the plugin's config file there first. It pipes all commands through standard
 * input at once and reads the whole output after exit. The output is split at the prompt, so
 * element 0 holds what start-up printed and element n what the nth command printed. Assertions
 * then check the printed menu state and the config file the plugin wrote. Parallel runs are turned
 * off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the example, which loads the plugin as BepInEx does, in a folder of its own,
// and types commands into it.
public class PluginTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own folder; nothing deletes it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// This is the BepInEx/config/&lt;GUID&gt;.cfg path that the BaseUnityPlugin constructor opens
    /// relative to the working folder.
    /// </summary>
    private string ConfigPath => Path.Combine(folder, "BepInEx", "config", "com.bravilin.rounds.menupresets.cfg");
    private string Config => File.ReadAllText(ConfigPath);

    // What the start printed, then what each command printed.
    private string[] Run(string config, params string[] commands)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        if (config != null) File.WriteAllText(ConfigPath, config);
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "example.dll"))
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var host = Process.Start(start);
        // Closing input makes the host's ReadLine return null after the last command, which ends
        // its loop.
        host.StandardInput.Write(string.Join("\n", commands) + "\n");
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // Every prompt is "> ", so Run(null, "cards") gives three parts: start-up, the cards
        // output, and an empty tail after the final prompt.
        return output.Split("> ");
    }

    [Fact]
    public void StartBindsConfigRegistersAndRunsTheController()
    {
        Assert.Contains("Client-side mods: com.bravilin.rounds.menupresets", Run(null)[0]);
        // Done is set by the controller's first-start check.
        Assert.Contains("SlotCount = 5\n\n[First Start]\nCardPreset = \nDone = True", Config);
    }

    [Fact]
    public void CardPresetSavesAndLoadsCardsAndCategoriesAndAnEmptySlotDoesNothing()
    {
        // output[7] follows the empty Preset 2, which leaves Big Gun off. output[8] follows Preset
        // 1, which restores the saved state and leaves the list hidden.
        var output = Run(null, "cards", "toggle Shield", "click presets", "click Save 1", "toggle Shield",
                         "toggle Offense", "click Preset 2", "click Preset 1");
        Assert.Contains("card Big Gun: off", output[7]);
        Assert.Contains("Preset 2 [PRESET 2 (EMPTY)]\n", output[7]);
        Assert.Contains("category Offense: on", output[8]);
        Assert.Contains("Preset 1 [PRESET 1] hidden", output[8]);
        Assert.Contains("card Shield: off\ncard Armor: on\ncard Big Gun: on", output[8]);
    }

    [Fact]
    public void MapPresetSavesAndLoadsMapsAndCategories()
    {
        var output = Run(null, "maps", "toggle Maps/Lab", "click presets", "click Save 1", "toggle Maps/Lab",
                         "toggle Outdoor", "click Preset 1");
        Assert.Contains("map Maps/Desert: off", output[6]);
        Assert.Contains("category Outdoor: on", output[7]);
        Assert.Contains("map Maps/Desert: on\nmap Maps/Forest: on\nmap Maps/Lab: off", output[7]);
    }

    [Fact]
    public void HostOnlyAndNotAvailableHereStopThePanel()
    {
        // output[3] is with client on, output[4] a later click that keeps the list closed,
        // output[6] with outside on, and output[8] on the map menu.
        var output = Run(null, "cards", "click presets", "client on", "click presets", "client off",
                         "outside on", "maps", "client on");
        Assert.Contains("Presets [HOST ONLY]", output[3]);
        Assert.Contains("Preset 1 [PRESET 1 (EMPTY)] hidden", output[3]);
        Assert.Contains("Preset 1 [PRESET 1 (EMPTY)] hidden", output[4]);
        Assert.Contains("Presets [NOT AVAILABLE HERE]", output[6]);
        Assert.Contains("Presets [HOST ONLY]", output[8]);
    }

    [Fact]
    public void EscapeClosesTheListBeforeTheMenu()
    {
        // The trailing newline after InputField [] checks that the field is not marked hidden once
        // the list has closed.
        var output = Run(null, "cards", "click presets", "escape", "escape");
        Assert.Contains("Preset 1 [PRESET 1 (EMPTY)] hidden", output[3]);
        Assert.Contains("InputField []\n", output[3]);
        Assert.Contains("No menu is open.", output[4]);
    }

    [Theory]
    [InlineData("pack", "card preset 'pack' turned on (1 of 5 cards)", "card Shield: on\ncard Armor: off")]
    [InlineData("Nope", "no card preset named 'Nope'", "card Shield: on\ncard Armor: on")]
    public void FirstStartTurnsOnANamedPresetOnceAndOnlyWarnsForAnUnknownName(string name, string log, string cards)
    {
        // Slot 7 lies beyond the default five slots yet is still found, and the test expects pack
        // to match Pack.
        var output = Run("[Cards Presets]\nSlot7Name = Pack\nSlot7Data = E:Shield|#category:Defense\n"
                         + "[First Start]\nCardPreset = " + name + "\nDone = false\n", "cards");
        Assert.Contains(log, output[0]);
        Assert.Contains(cards, output[1]);
        Assert.Contains("Done = True", Config);
    }

    [Theory]
    [InlineData("preview", "Armor: built now", "Shield: deferred")]
    [InlineData("search gun", "shown: Big Gun", "shown: Armor")]
    public void CategoryFixBuildsSubCategoryCardsAndKeepsSearchedCardsShowing(string command, string line, string other)
    {
        var output = Run(null, command);
        Assert.Contains(line, output[1]);
        Assert.Contains(other, output[1]);
    }

    [Fact]
    public void SavedFormListsTheShorterSideWithPipesEscaped()
    {
        // Slot 1 has one of five cards off, so it lists D with the pipe written as %7C. Slot 2,
        // after Offense and Defense go off and Shield back on, has one card on and lists E:Shield.
        var output = Run(null, "cards", "toggle Fast|Slow", "click presets", "click Save 1", "toggle Offense",
                         "toggle Defense", "toggle Shield", "click Save 2", "click Preset 1");
        Assert.Contains("Slot1Data = D:Fast%7CSlow", Config);
        Assert.Contains("Slot2Data = E:Shield", Config);
        Assert.Contains("card Big Gun: on\ncard Fast|Slow: off", output[9]);
    }

    [Theory]
    [InlineData("50", "Preset 10 [", "Preset 11 [")]
    [InlineData("0", "Preset 1 [", "Preset 2 [")]
    public void SlotCountIsKeptWithinOneToTen(string count, string last, string beyond)
    {
        // 50 leaves exactly ten preset buttons, and 0 leaves one.
        var output = Run("[General]\nSlotCount = " + count + "\n", "cards");
        Assert.Contains(last, output[1]);
        Assert.DoesNotContain(beyond, output[1]);
    }
}
