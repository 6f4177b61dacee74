using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using LocalRatingSystem;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// One class, so one collection: the tests share the plugin's statics, the user's folders and Harmony.
public class JobTests
{
    /// <summary>
    /// A random name, so each test gets an empty folder and starts as a new player.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly LocalUser user = new LocalUser { userProfile = new UserProfile { name = "Tester" }, cachedMaster = new CharacterMaster() };

    public JobTests()
    {
        // SecureProfile writes to the user's application data folder: a fresh one for each test.
        Directory.CreateDirectory(folder);
        // On Linux, .NET resolves the application data folder from XDG_CONFIG_HOME, which sends
        // the profile file into this test's folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        LocalUserManager.SetFirstLocalUser(user);
        // xUnit makes a new instance for each test, but statics survive, so an earlier test's open
        // panel, chosen survivor or language would leak in.
        MMRPlugin.IsSettingsOpen = false;
        MMRPlugin.CurrentSelectedCharacter = null;
        Lang.CurrentLang = 0;
    }

    private static MMRPlugin LoadPlugin()
    {
        // Patches stack, so the last load's are taken off before the loader's next load.
        new Harmony(MMRPlugin.GUID).UnpatchAll(MMRPlugin.GUID);
        // AddComponent runs Awake, which creates the profile, binds the config, adds a new slider
        // option and patches again.
        return new GameObject("LocalRatingSystem").AddComponent<MMRPlugin>();
    }

    private void EndRun(bool alive)
    {
        // Victory requires a body whose health component is alive; this sets it before the
        // game-over screen awakes.
        user.cachedMaster.body = new CharacterBody { healthComponent = new HealthComponent { alive = alive } };
        Run.instance = new GameObject("Run").AddComponent<Run>();
        new GameObject("GameOver").AddComponent<GameOverController>();
    }

    private static void Frames(MMRPlugin plugin, int count)
    {
        // Each frame advances the PTS count by Time.deltaTime, one sixtieth of a second.
        for (int i = 0; i < count; i++) plugin.gameObject.SendMessage("Update");
    }

    private static string Overlay(MMRPlugin plugin)
    {
        // GUI.Label writes to the console, so the overlay is captured by swapping Console.Out and
        // restoring it afterwards.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        plugin.gameObject.SendMessage("OnGUI");
        Console.SetOut(console);
        return output.ToString();
    }

    /// <summary>
    /// Options is static and gains a slider on every load, so the last one is bound to the newest
    /// plugin's language entry.
    /// </summary>
    private static void SetLanguageOption(int value) => ModSettingsManager.Options.OfType<IntSliderOption>().Last().SetValue(value);

    [Fact]
    public void Start_CreatesProfileNetworkComponentAndPatches()
    {
        var plugin = LoadPlugin();

        Assert.Same(plugin, MMRPlugin.Instance);
        Assert.True(File.Exists(Path.Combine(folder, "LocalRatingSystem", "mmr_profile.dat")));
        // A new profile is calibrating, so GetRankKey gives Rank_Unranked, translated into
        // language 0.
        Assert.Equal("Без ранга", plugin.gameObject.GetComponent<MMRNetworkComponent>().RankName);
        Assert.True(Harmony.HasAnyPatches(MMRPlugin.GUID));
    }

    [Fact]
    public void SettingsPanel_HidesOverlayWhileOpen()
    {
        var plugin = LoadPlugin();
        new GameObject("MainMenu").AddComponent<MainMenuController>();

        var panel = new GameObject("Settings").AddComponent<SettingsPanelController>();
        // Opening the panel hides the overlay entirely; closing it brings the labels back.
        Assert.Equal("", Overlay(plugin));
        panel.gameObject.SendMessage("OnDisable");
        Assert.Contains("Монеты: 0", Overlay(plugin));
    }

    [Fact]
    public void MainMenu_CountsPTSUpAndHidesOutsideTitle()
    {
        var plugin = LoadPlugin();
        SceneManager.LoadScene("title");
        new GameObject("MainMenu").AddComponent<MainMenuController>();

        Frames(plugin, 30);
        // The count starts at 0 toward the starting 500: 30 frames are half a second, so 0 + 500 ×
        // 0.5 = 250.
        Assert.Contains("PTS: 250", Overlay(plugin));
        Frames(plugin, 40);
        // After 70 frames the time is clamped at one second, leaving exactly 500.
        Assert.Equal("Калибровка: 10\nPTS: 500\nСтрик: 0\nМонеты: 0\n", Overlay(plugin).Replace("\r", ""));

        SceneManager.LoadScene("stage");
        Assert.False(plugin.IsMainMenuActive);
        Assert.Equal("", Overlay(plugin));
    }

    [Fact]
    public void MainMenu_ShowsRankAfterCalibration()
    {
        var profile = new SecureProfile();
        profile.SetCalibrating(false, 0);
        profile.SetPTS(1000);
        var plugin = LoadPlugin();
        new GameObject("MainMenu").AddComponent<MainMenuController>();
        Frames(plugin, 70);

        // 1000 passes the thresholds 600, 800 and 1000 but not 1300, so the rank index is 3,
        // Rank_Reaper.
        Assert.Contains("Ранг: Жнец\nPTS: 1000", Overlay(plugin).Replace("\r", ""));
    }

    [Fact]
    public void Victory_ScoresWinOnProfileAndCharacterStats()
    {
        var plugin = LoadPlugin();
        new GameObject("Select").AddComponent<CharacterSelectController>().SelectSurvivor(new SurvivorDef { displayNameToken = "COMMANDO_BODY_NAME" });
        EndRun(alive: true);

        var profile = new SecureProfile();
        // One win from the starting profile: 500 + 25 PTS, streak 1, 10 coins, 25 daily PTS, and
        // calibration games 10 − 1.
        Assert.Equal((525, 1, 10, 25, 9), (profile.PTS, profile.Streak, profile.Coins, profile.DailyPTS, profile.CalibrationGamesLeft));
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), profile.LastPlayedDate);
        // Wins|Losses|PTS earned for the selected survivor's token.
        Assert.Equal("1|0|25", plugin.Config.Bind("CharStats", "COMMANDO_BODY_NAME", "", "").Value);
    }

    [Fact]
    public void Victory_NeedsAliveBody()
    {
        LoadPlugin();
        // A dead body, no body at all, and no running Run each leave the PTS at the starting 500.
        EndRun(alive: false);
        user.cachedMaster.body = null;
        new GameObject("GameOver").AddComponent<GameOverController>();
        Run.instance = null;
        new GameObject("GameOver").AddComponent<GameOverController>();
        Assert.Equal(500, new SecureProfile().PTS);

        EndRun(alive: true);
        Assert.Equal(525, new SecureProfile().PTS);
    }

    [Fact]
    public void Victory_DoublePTSBuffDoublesOneWinAndIsUsedUp()
    {
        var profile = new SecureProfile();
        profile.AddDoublePTSBuff();
        profile.AddDoublePTSBuff();
        profile.SetDoublePTSActive(true);
        LoadPlugin();
        EndRun(alive: true);
        EndRun(alive: true);

        profile = new SecureProfile();
        // The first win earns 2 × 25 and uses one of the two buffs, turning the double off; the
        // second earns 25, giving 500 + 50 + 25.
        Assert.Equal((575, 1, false), (profile.PTS, profile.DoublePTSBuffCount, profile.IsDoublePTSActive));
    }

    [Fact]
    public void Victory_EndsCalibrationAfterLastGameAndRestartsDailyPTSOnNewDate()
    {
        var profile = new SecureProfile();
        profile.SetCalibrating(true, 1);
        profile.SetDailyPTS(100, "2000-01-01");
        LoadPlugin();
        EndRun(alive: true);
        profile = new SecureProfile();
        // One game left means SetCalibrating(1 > 1, 0), ending calibration; the stored date is not
        // today, so daily PTS restart at 25.
        Assert.Equal((false, 0, 25), (profile.IsCalibrating, profile.CalibrationGamesLeft, profile.DailyPTS));

        EndRun(alive: true);
        profile = new SecureProfile();
        // Once calibrated, wins count as games after calibration, and the same date adds 25 to 25.
        Assert.Equal((1, 50), (profile.GamesPlayedAfterCalibration, profile.DailyPTS));
    }

    [Fact]
    public void CharacterSelect_RecordsSurvivorTokenOrBodyPrefabName()
    {
        LoadPlugin();
        new GameObject("Select").AddComponent<CharacterSelectController>().SelectSurvivor(new SurvivorDef { displayNameToken = "HUNTRESS_BODY_NAME" });
        Assert.Equal("HUNTRESS_BODY_NAME", MMRPlugin.CurrentSelectedCharacter);

        user.cachedMaster.bodyPrefab = new GameObject("MageBody");
        // This new controller has no survivor chosen, so the test expects the local master's body
        // prefab name instead.
        new GameObject("Select").AddComponent<CharacterSelectController>().RebuildLocal(false);
        Assert.Equal("MageBody", MMRPlugin.CurrentSelectedCharacter);
    }

    [Fact]
    public void Language_TranslatesAndFollowsTheModSettingsOption()
    {
        // An unknown key comes back unchanged.
        Assert.Equal(("Стрик", "Streak", "连胜", "NoSuchKey"), (Lang.T("Streak"), SetAndTranslate(1, "Streak"), SetAndTranslate(2, "Streak"), Lang.T("NoSuchKey")));

        var plugin = LoadPlugin();
        new GameObject("MainMenu").AddComponent<MainMenuController>();
        SetLanguageOption(1);
        Assert.Equal(1, Lang.CurrentLang);
        Assert.Contains("Calibration: 10", Overlay(plugin));
    }

    private static string SetAndTranslate(int language, string key)
    {
        Lang.CurrentLang = language;
        return Lang.T(key);
    }

    [Fact]
    public void Profile_StartsNewPlayersAndRejectsTamperedOrOtherPlayersRecords()
    {
        var profile = new SecureProfile();
        Assert.Equal((500, true, 10), (profile.PTS, profile.IsCalibrating, profile.CalibrationGamesLeft));

        profile.SetPTS(700);
        Assert.Equal(700, new SecureProfile().PTS);
        string file = Path.Combine(folder, "LocalRatingSystem", "mmr_profile.dat");
        // The edited value fails the profile's check, so the profile is read as a new player's 500
        // again.
        File.WriteAllText(file, File.ReadAllText(file).Replace("|700|", "|900|"));
        Assert.Equal(500, new SecureProfile().PTS);

        new SecureProfile().SetPTS(700);
        // A record saved under another player's name is not accepted either.
        user.userProfile.name = "Other";
        Assert.Equal(500, new SecureProfile().PTS);
    }

    [Fact]
    public void Profile_CopiesOlderLocalMMRProfileOnce()
    {
        new SecureProfile().SetPTS(800);
        // Renaming the folder leaves only an older LocalMMR profile, which the next read takes its
        // 800 from.
        Directory.Move(Path.Combine(folder, "LocalRatingSystem"), Path.Combine(folder, "LocalMMR"));

        var profile = new SecureProfile();
        Assert.Equal(800, profile.PTS);
        profile.SetPTS(900);
        // Later saves go to the new folder and win over the older copy.
        Assert.Equal(900, new SecureProfile().PTS);
    }

    [Fact]
    public void ProfileCalls_KeepFloorsBuffsAndFrames()
    {
        var profile = new SecureProfile();
        profile.SetPTS(20);
        profile.AddPTS(-30);
        profile.SetCoins(5);
        profile.RemoveCoins(10);
        // PTS and coins removal stop at zero, yet AddCoins with a negative amount goes below it.
        Assert.Equal((0, 0), (profile.PTS, profile.Coins));
        profile.AddCoins(-5);
        Assert.Equal(-5, profile.Coins);

        profile.SetDoublePTSActive(true);
        // With no buffs left, consuming keeps the double active.
        profile.ConsumeDoublePTSBuff();
        Assert.True(profile.IsDoublePTSActive);
        profile.AddStreakShieldBuff();
        profile.SetStreakShieldActive(true);
        profile.ConsumeStreakShieldBuff();
        Assert.Equal((0, false), (profile.StreakShieldBuffCount, profile.IsStreakShieldActive));

        profile.UnlockFrame("golden");
        profile.UnlockFrame("gold");
        // A repeated unlock adds nothing, and "old" matches no entry even though it is part of
        // "gold".
        profile.UnlockFrame("gold");
        profile.SetFrame("gold");
        profile = new SecureProfile();
        Assert.Equal(("golden,gold", "gold"), (profile.UnlockedFrames, profile.EquippedFrame));
        Assert.False(profile.IsFrameUnlocked("old"));
    }

    [Fact]
    public void CharStats_RoundTripsAndMalformedTextGivesZeroes()
    {
        Assert.Equal("3|1|75", CharStats.Parse("3|1|75").ToString());
        // Too few parts or non-numbers give all zeroes.
        Assert.Equal("0|0|0", CharStats.Parse("3|1").ToString());
        Assert.Equal("0|0|0", CharStats.Parse("a|b|c").ToString());
    }

    [Fact]
    public void NetworkComponent_FollowsProfileAfterWinAndLanguageChange()
    {
        var profile = new SecureProfile();
        profile.SetCalibrating(false, 0);
        profile.SetPTS(990);
        var network = LoadPlugin().gameObject.GetComponent<MMRNetworkComponent>();
        // 990 is past 800 but below 1000, so index 2, Rank_Heretic.
        Assert.Equal((990, "Еретик", false), (network.PTS, network.RankName, network.IsCalibrating));

        new GameObject("Select").AddComponent<CharacterSelectController>().SelectSurvivor(new SurvivorDef { displayNameToken = "MAGE_BODY_NAME" });
        EndRun(alive: true);
        SetLanguageOption(1);
        // 990 + 25 = 1015 reaches Rank_Reaper, now in English; one win and no losses give a win
        // rate of 1.
        Assert.Equal((1015, "Reaper", 1f), (network.PTS, network.RankName, network.WinRate));
    }
}
