/*
 * Tests the game's helper rules, mostly by calling their static methods or components directly,
 * and starts a scene only where a rule shows through the UI. The save-slot tests build zip
 * archives by hand with WriteSlot, using the meta.json, state.json and thumb.png entries that
 * VNSaveSlotStorage reads, at the paths SlotPath gives. Tests that change static settings on
 * VNSavePaths, environment variables or the console output first keep the old values and restore
 * them in finally blocks. Settings tests seed PlayerPrefs under the key the settings service uses
 * before the scene starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using VN;
using Xunit;

/// <summary>The rules of the game's own helpers: save slots and paths, the save version gate, steppers, settings, localization.</summary>
public sealed class RulesTests : GameTest
{
    /// <summary>
    /// The second and third body lines of a new game, used to tell where a quick load lands.
    /// </summary>
    const string Line2 = "Evening! I'm Mira. This is night 1 of the market.";
    const string Line3 = "First time at the market? Stay close.";

    /// <summary>Writes slot's archive with the given entries; a null entry is left out.</summary>
    static void WriteSlot(int slot, string metaJson, string stateJson = null, byte[] thumb = null)
    {
        var path = SlotPath(slot);
        // ZipArchiveMode.Create opens the file with FileMode.CreateNew, which throws on an
        // existing file, so an earlier archive is removed first.
        if (File.Exists(path)) File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Entry(string name, byte[] bytes)
        {
            if (bytes == null) return;
            using var s = zip.CreateEntry(name).Open();
            s.Write(bytes, 0, bytes.Length);
        }
        // An empty string still writes a zero-length entry, unlike null, which leaves the entry
        // out.
        Entry("meta.json", metaJson == null ? null : Encoding.UTF8.GetBytes(metaJson));
        Entry("state.json", stateJson == null ? null : Encoding.UTF8.GetBytes(stateJson));
        Entry("thumb.png", thumb);
    }

    /// <summary>
    /// Saves written by these tests use version 3 unless a test passes another, as 0 below.
    /// </summary>
    static string Meta(string savedAtIso, int saveVersion = 3) =>
        JsonUtility.ToJson(new SaveSlotMeta { savedAtIso = savedAtIso, saveVersion = saveVersion });

    // ---------------- Save slot storage ----------------

    [Theory]
    [InlineData(3, -1)]
    [InlineData(3, 2, "2024-01-01T10:00:00Z", "2024-01-02T10:00:00Z", "2023-12-31T10:00:00Z")]
    [InlineData(3, 1, "2024-01-02T10:00:00Z", "2024-01-02T10:00:00Z")]
    [InlineData(2, 1, "2024-01-01T10:00:00Z", "-", "2025-01-01T10:00:00Z")]
    [InlineData(3, 3, "", "not a date", "2020-01-01T00:00:00Z")]
    public void FindLatestSlotPicksTheNewestParsableTimestampLowerSlotOnTies(int slotCount, int expected, params string[] stamps)
    {
        // stamps[i] is slot i+1's savedAtIso; "-" leaves the slot without an archive.
        for (int i = 0; i < stamps.Length; i++)
            if (stamps[i] != "-") WriteSlot(i + 1, Meta(stamps[i]));

        // Traces by row: no archives give -1. The newest stamp, slot 2's, wins. Equal stamps go to
        // the lower slot 1. Slot 3 lies beyond a slotCount of 2 and slot 2 has no archive, giving
        // 1. Empty and unparsable stamps are skipped, leaving slot 3.
        Assert.Equal(expected, VNSaveSlotStorage.FindLatestSlot(slotCount));
    }

    [Fact]
    public void SlotReadersGiveNullForMissingSlotsEntriesAndEmptyEntries()
    {
        var thumb = new byte[] { 137, 80, 78, 71 };
        // The save written here carries version 0, but it reads back as 1 below.
        WriteSlot(1, Meta("2024-01-01T10:00:00Z", saveVersion: 0), "{\"data\":1}", thumb);
        // Slot 2 has empty meta and state entries and no thumb, slot 3 an archive with no entries,
        // and slot 4 no archive at all.
        WriteSlot(2, "", "");   // empty meta and state entries, no thumb
        WriteSlot(3, null);     // no entries at all

        var meta = VNSaveSlotStorage.TryReadMeta(1);
        Assert.Equal(1, meta.saveVersion);
        Assert.Equal("2024-01-01T10:00:00Z", meta.savedAtIso);
        Assert.Equal("{\"data\":1}", VNSaveSlotStorage.TryReadStateJson(1));
        Assert.Equal(thumb, VNSaveSlotStorage.TryReadThumbPng(1));

        // Slot 0 and below would map to slot_1's archive, which exists: they still read nothing.
        foreach (int slot in new[] { 0, -1, 2, 3, 4 })
        {
            Assert.Null(VNSaveSlotStorage.TryReadMeta(slot));
            Assert.Null(VNSaveSlotStorage.TryReadStateJson(slot));
            Assert.Null(VNSaveSlotStorage.TryReadThumbPng(slot));
        }
    }

    [Fact]
    public void DeleteSlotIsTrueOnlyWhenAFileWasRemoved()
    {
        WriteSlot(1, Meta("2024-01-01T10:00:00Z"));
        WriteSlot(2, Meta("2024-01-01T10:00:00Z"));

        // SlotPath(0) maps to slot_1's file, as the path test shows, yet DeleteSlot(0) removes
        // nothing.
        Assert.False(VNSaveSlotStorage.DeleteSlot(0));
        Assert.True(File.Exists(SlotPath(1)), "slot 0 does not delete slot_1");
        // Slot 3 was never written, so there is nothing to remove.
        Assert.False(VNSaveSlotStorage.DeleteSlot(3));
        Assert.True(VNSaveSlotStorage.DeleteSlot(2));
        Assert.False(File.Exists(SlotPath(2)));
        // A second delete of the same slot finds no file and gives false.
        Assert.False(VNSaveSlotStorage.DeleteSlot(2));
    }

    // ---------------- Save version gate ----------------

    [Fact]
    public void QuickLoadRestoresTheSaveButNotOneFromANewerSaveVersion()
    {
        NewGame();
        Do("next");
        Assert.Equal(Line2, Body);
        // f5 quick-saves on the second line and f9 later loads it, which slot 1 holds, as the meta
        // read below shows.
        Do("f5");
        Do("next");
        Assert.Equal(Line3, Body);

        // Control: the untouched quick save loads.
        Do("f9");
        Assert.Equal(Line2, Body);
        Do("next");
        Assert.Equal(Line3, Body);

        // The same save marked with a newer version is refused.
        var meta = VNSaveSlotStorage.TryReadMeta(1);
        meta.saveVersion = 4;
        // The old meta entry is deleted and a new one created, so the new JSON is not written over
        // the old entry's bytes.
        using (var zip = ZipFile.Open(SlotPath(1), ZipArchiveMode.Update))
        {
            zip.GetEntry("meta.json").Delete();
            using var w = new StreamWriter(zip.CreateEntry("meta.json").Open());
            w.Write(JsonUtility.ToJson(meta));
        }
        // The state entry still reads, so the refusal below comes from the version alone.
        Assert.NotNull(VNSaveSlotStorage.TryReadStateJson(1));

        var log = new StringWriter();
        var stdout = Console.Out;
        // The load's refusal is checked through what it writes to standard output, captured here
        // and restored in finally even if Do throws.
        Console.SetOut(log);
        try { Do("f9"); }
        finally { Console.SetOut(stdout); }

        // The body stays on the third line: the load was refused and left the story where it was.
        Assert.Equal(Line3, Body);
        Assert.Contains("saveVersion=4", log.ToString());
        Assert.Contains("Load aborted", log.ToString());
    }

    // ---------------- Save paths ----------------

    [Fact]
    public void SavePathsFollowTheRootMode()
    {
        var mode = VNSavePaths.rootMode;
        var custom = VNSavePaths.customAbsoluteRoot;
        try
        {
            var persistent = Path.Combine(DataDir, "VN", "Saves");
            // Any slot below 1, here 0 and -5, maps to slot_1.save.
            Assert.Equal(Path.Combine(persistent, "slot_3.save"), SlotPath(3));
            Assert.Equal(Path.Combine(persistent, "slot_1.save"), SlotPath(0));
            Assert.Equal(Path.Combine(persistent, "slot_1.save"), SlotPath(-5));

            VNSavePaths.rootMode = VNSaveRootMode.CustomAbsolutePath;
            VNSavePaths.customAbsoluteRoot = Path.Combine(DataDir, "custom");
            Assert.Equal(Path.Combine(DataDir, "custom", "Saves", "slot_2.save"), SlotPath(2));
            // Resolving the path creates the custom Saves folder.
            Assert.True(Directory.Exists(Path.Combine(DataDir, "custom", "Saves")));

            VNSavePaths.customAbsoluteRoot = "   ";
            // A blank custom root falls back to the persistent root even though the mode is still
            // CustomAbsolutePath.
            Assert.Equal(Path.Combine(persistent, "slot_2.save"), SlotPath(2));
        }
        finally
        {
            VNSavePaths.rootMode = mode;
            VNSavePaths.customAbsoluteRoot = custom;
        }
    }

    /// <summary>
    /// MyDocuments mode, with HOME pointed at the test's folder so nothing lands in the real Documents;
    /// a null folder means there is no Documents folder and the persistent root is the fallback.
    /// </summary>
    [Theory]
    [InlineData("Night/Market", "Night_Market")]
    [InlineData(" Vel ", "Vel")]
    [InlineData("  ", "Frame NV")]
    [InlineData("Vel", null)]
    public void MyDocumentsRootIsMyGamesWithTheSanitizedFolderName(string name, string folder)
    {
        var mode = VNSavePaths.rootMode;
        var saved = VNSavePaths.documentsFolderName;
        // Both variables are kept, so the finally block can put back the process-wide environment
        // that later tests share.
        var home = Environment.GetEnvironmentVariable("HOME");
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            Environment.SetEnvironmentVariable("HOME", DataDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataDir);
            if (folder != null) Directory.CreateDirectory(Path.Combine(DataDir, "Documents"));
            // Confirms the redirect took effect before the save root is checked: with a Documents
            // folder under DataDir, MyDocuments resolves there, and without one it is empty.
            Assert.Equal(folder != null ? Path.Combine(DataDir, "Documents") : "",
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

            VNSavePaths.rootMode = VNSaveRootMode.MyDocuments;
            VNSavePaths.documentsFolderName = name;
            // Rows: a slash becomes an underscore, spaces around the name are trimmed, and a blank
            // name gives Frame NV. With no Documents folder the root falls back to DataDir/VN.
            var expected = folder != null ? Path.Combine(DataDir, "Documents", "My Games", folder) : Path.Combine(DataDir, "VN");
            Assert.Equal(expected, VNSavePaths.GetSaveRootDir());
            // GetSaveRootDir creates the folder it returns.
            Assert.True(Directory.Exists(expected));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
            VNSavePaths.rootMode = mode;
            VNSavePaths.documentsFolderName = saved;
        }
    }

    // ---------------- VNChoiceStepper ----------------

    static VNChoiceStepper Stepper(int index = 0, bool wrap = true)
    {
        var s = new GameObject("s").AddComponent<VNChoiceStepper>();
        s.displayOptions = new[] { "English", "Русский", "Deutsch" };
        s.valueOptions = new[] { "en", "ru", "de" };
        s.wrap = wrap;
        // SetIndexQuiet sets the starting index without raising Changed, as the test further down
        // shows.
        s.SetIndexQuiet(index);
        return s;
    }

    [Theory]
    [InlineData(true, 0, -1, 2)]
    [InlineData(true, 2, 1, 0)]
    [InlineData(false, 0, -1, 0)]
    [InlineData(true, 0, 5, 1)]
    [InlineData(true, 1, 0, 2)]
    public void StepperStepsOneOptionBySignWrappingOrClamping(bool wrap, int start, int direction, int expected)
    {
        var s = Stepper(start, wrap);
        // Rows: with wrap, 0 stepping back gives 2 and 2 stepping on gives 0; without wrap, 0
        // stays 0. Direction 5 moves only one option, and direction 0 moves forward, from 1 to 2.
        s.Step(direction);
        Assert.Equal(expected, s.index);
    }

    [Theory]
    [InlineData(" RU ", 1)]
    [InlineData("deutsch", 2)]
    [InlineData("  ", 0)]
    [InlineData("fr", 0)]
    public void StepperFindsValuesThenDisplayTextsIgnoringCase(string value, int expected)
    {
        // " RU " is trimmed and matches the value ru without case; deutsch matches the display
        // text Deutsch. Blank and unknown input give 0.
        Assert.Equal(expected, Stepper().FindIndexByValue(value));
    }

    [Fact]
    public void StepperIgnoresValueOptionsOfAnotherLength()
    {
        var s = Stepper();
        // With two values for three display options the values are ignored: CurrentValue gives the
        // display text, and ru no longer matches while the display text still does.
        s.valueOptions = new[] { "en", "ru" };
        s.SetIndexQuiet(1);
        Assert.Equal("Русский", s.CurrentValue);
        Assert.Equal(0, s.FindIndexByValue("ru"));
        Assert.Equal(1, s.FindIndexByValue("русский"));
    }

    [Fact]
    public void StepperRaisesChangedOnSetIndexAndStepButNotQuietly()
    {
        var s = Stepper();
        var seen = new List<string>();
        // Changed gets the index and its value: SetIndex(1) gives 1:ru and Step(1) then gives
        // 2:de.
        s.Changed += (i, v) => seen.Add($"{i}:{v}");

        s.SetIndexQuiet(2);
        Assert.Equal(2, s.index);
        Assert.Empty(seen);

        s.SetIndex(1);
        s.Step(1);
        Assert.Equal(new[] { "1:ru", "2:de" }, seen);
    }

    // ---------------- VNSliderStepButton ----------------

    [Fact]
    public void SettingsVolumeButtonsStepTheLockedSliderAndSave()
    {
        Player.Start("MainMenu");
        Do("click Settings");
        var music = Find<VNSettingsPanelUI>().musicSlider;
        // The music slider is locked, with no interaction, transition or navigation, so only the
        // step buttons change it.
        Assert.False(music.interactable);
        Assert.Equal(Selectable.Transition.None, music.transition);
        Assert.Equal(Navigation.Mode.None, music.navigation.mode);

        Do("click Music-");
        // One Music- press lowers the value to 0.8 and writes it into the current settings as
        // well.
        Assert.Equal(0.8f, music.value);
        Assert.Equal(0.8f, VNSettingsService.I.current.music01);
        // The first Music+ press brings the value back to 1, and the second stays clamped at the
        // maximum.
        Do("click Music+", "click Music+");
        Assert.Equal(1f, music.value);
    }

    [Theory]
    [InlineData(0f, 1f, 0.6000001f, 0.2f, 1, 0.8f)]
    [InlineData(0f, 1f, 0.4f, 0.2f, 0, 0.6f)]
    [InlineData(0f, 1f, 0.4f, 0.2f, -3, 0.2f)]
    [InlineData(0.1f, 1f, 0.1f, 0.25f, 1, 0.35f)]
    [InlineData(0.1f, 1f, 0.9f, 0.25f, 1, 1f)]
    [InlineData(0f, 1f, 0.1f, 0.2f, -1, 0f)]
    [InlineData(0f, 1f, 0.5f, 0f, 1, 0.5f)]
    public void StepButtonStepsClampsAndSnapsFromMin(float min, float max, float value, float step, int direction, float expected)
    {
        var slider = new GameObject("slider").AddComponent<Slider>();
        // Range first: the stub slider's value setter clamps to the range in force at that moment.
        slider.minValue = min;
        slider.maxValue = max;
        slider.value = value;
        var go = new GameObject("step");
        var button = go.AddComponent<Button>();
        var stepper = go.AddComponent<VNSliderStepButton>();
        stepper.target = slider;
        stepper.step = step;
        stepper.direction = direction;

        // The click reaches the step button through the Button on the same GameObject.
        button.Click();
        // Rows: 0.6000001 plus 0.2 snaps to 0.8, and direction 0 steps up, 0.4 to 0.6. Direction
        // -3 steps down once, 0.4 to 0.2. From min 0.1 with step 0.25 the next value is 0.35. 0.9
        // plus 0.25 clamps to 1, 0.1 minus 0.2 clamps to 0, and step 0 leaves 0.5.
        Assert.Equal(expected, slider.value);
    }

    // ---------------- Settings ----------------

    const string PrefsKey = "VN_SETTINGS_JSON";

    [Fact]
    public void StoredSettingsAreClampedOnLoadAndOnSave()
    {
        // Every stored field is out of range or blank, and it is written before the scene starts,
        // so the service's first load meets it.
        PlayerPrefs.SetString(PrefsKey, "{\"master01\":-1,\"music01\":2,\"textCharsPerSec\":0,\"autoCharsPerSec\":0,\"autoDelay\":99," +
            "\"parallaxStrength01\":3,\"language\":\"  \",\"inputType\":\"\",\"screenWidth\":99999,\"screenHeight\":-5}");
        PlayerPrefs.Save();
        Player.Start("MainMenu");

        void AssertClamped(VNSettingsData d)
        {
            // Each field is clamped to its own range: volumes and parallax to 0..1, text speed up
            // to 5 and auto speed up to 1. The delay comes down to 10, a blank language becomes
            // en, an empty input type becomes auto, width goes down to 16384 and height up to 0.
            Assert.Equal(0f, d.master01);
            Assert.Equal(1f, d.music01);
            Assert.Equal(5f, d.textCharsPerSec);
            Assert.Equal(1f, d.autoCharsPerSec);
            Assert.Equal(10f, d.autoDelay);
            Assert.Equal(1f, d.parallaxStrength01);
            Assert.Equal("en", d.language);
            Assert.Equal("auto", d.inputType);
            Assert.Equal(16384, d.screenWidth);
            Assert.Equal(0, d.screenHeight);
        }
        AssertClamped(VNSettingsService.I.current);

        // A bad value set directly on the live data is clamped again by Save, both in memory and
        // in the stored JSON.
        VNSettingsService.I.current.music01 = 7f;
        VNSettingsService.I.Save();
        AssertClamped(VNSettingsService.I.current);
        AssertClamped(JsonUtility.FromJson<VNSettingsData>(PlayerPrefs.GetString(PrefsKey)));
    }

    [Fact]
    public void UnreadableStoredSettingsGiveTheDefaults()
    {
        PlayerPrefs.SetString(PrefsKey, "{ not json");
        PlayerPrefs.Save();
        Player.Start("MainMenu");
        // Comparing as JSON checks every field against the defaults at once.
        Assert.Equal(JsonUtility.ToJson(VNSettingsData.Default()), JsonUtility.ToJson(VNSettingsService.I.current));
    }

    // ---------------- Localization ----------------

    [Theory]
    [InlineData("ru-RU", "ru")]
    [InlineData(" RU ", "ru")]
    [InlineData("ru_ru", "ru")]
    [InlineData("en", "en")]
    [InlineData("  ", "en")]
    public void LanguageCodesAreNormalized(string code, string expected)
    {
        // Rows: a region after - or _ is dropped, the code is trimmed and lowercased, and a blank
        // code gives en.
        Assert.Equal(expected, VNLocalizationService.NormalizeLanguageCode(code));
    }

    [Fact]
    public void LocalizationUsesTheTableOrTheFallbackAndAnnouncesChanges()
    {
        Player.Start("MainMenu");
        var loc = VNLocalizationService.I;
        var changes = new List<string>();
        // The handler is kept in a variable so the same delegate can be removed in finally;
        // Changed is static and would otherwise outlive the test.
        Action<string> onChanged = changes.Add;
        VNLocalizationService.Changed += onChanged;
        try
        {
            loc.SetLanguage("EN");
            // Format fills the slot number into the English text.
            Assert.Equal("Load slot 2?", loc.Format("confirm.load_slot", "Load slot {0}?", 2));

            loc.SetLanguage("ru-RU");
            // ru-RU and " RU " normalize to the same code, and the changes list ends with a single
            // ru, so the second call raises no Changed.
            loc.SetLanguage(" RU ");
            // Get returns the Russian template unformatted, with {0} still in it.
            Assert.Equal("Загрузить слот {0}?", loc.Get("confirm.load_slot", "Load slot {0}?"));
            Assert.Equal("Слот 2: hi", loc.Format("slot.mainmenu.preview", "Slot {0}: {1}", 2, "hi"));
            // A missing key gives the fallback, and Format still fills the fallback's
            // placeholders.
            Assert.Equal("no key", loc.Get("no.such.key", "no key"));
            Assert.Equal("Slot 4", loc.Format("no.such.key", "Slot {0}", 4));

            loc.SetLanguage("de");
            // Under de the key gives the English fallback.
            Assert.Equal("Load slot {0}?", loc.Get("confirm.load_slot", "Load slot {0}?"));
            // Only ru and de were announced; setting EN raised no Changed.
            Assert.Equal(new[] { "ru", "de" }, changes);
        }
        finally
        {
            VNLocalizationService.Changed -= onChanged;
        }
    }
}
