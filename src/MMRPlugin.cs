using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;

namespace LocalRatingSystem
{
    [BepInPlugin(GUID, "LocalRatingSystem", "1.0.0")]
    [BepInDependency("com.rune580.riskofoptions")]
    public class MMRPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.localratingsystem.mmr";

        // PTS a won run earns (twice this with an active Double PTS buff) and coins it pays.
        private const int WinPTS = 25;
        private const int WinCoins = 10;
        // Seconds the overlay's PTS takes to count to the profile's value.
        private const float PTSAnimationSeconds = 1f;

        // Ascending PTS thresholds, one for each rank key at the same index.
        private static readonly int[] RankThresholds = { 0, 600, 800, 1000, 1300, 1700 };
        private static readonly string[] RankKeys = { "Rank_Lemurian", "Rank_Hunter", "Rank_Heretic", "Rank_Reaper", "Rank_Lord", "Rank_King" };

        public static MMRPlugin Instance;
        public static bool IsSettingsOpen;
        public static string CurrentSelectedCharacter;

        public bool IsMainMenuActive;

        private SecureProfile profile;
        private ConfigEntry<int> language;
        private MMRNetworkComponent network;
        private float shownPTS;
        private float animationStartPTS;
        private float animationTime = PTSAnimationSeconds;

        private void Awake()
        {
            Instance = this;
            // The one place the profile is created: after the loader has signed the local user in.
            profile = new SecureProfile();

            // 0 Russian, 1 English, 2 Chinese, as Lang.T reads CurrentLang.
            language = Config.Bind("General", "Language", 0, "0 Russian, 1 English, 2 Chinese");
            Lang.CurrentLang = language.Value;
            language.SettingChanged += (sender, args) =>
            {
                Lang.CurrentLang = language.Value;
                UpdateNetworkComponent();
            };
            ModSettingsManager.AddOption(new IntSliderOption(language, new IntSliderConfig { min = 0, max = 2 }));

            network = gameObject.AddComponent<MMRNetworkComponent>();
            UpdateNetworkComponent();

            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            new Harmony(GUID).PatchAll();
        }

        private void OnActiveSceneChanged(Scene previous, Scene next)
        {
            // Only the title scene holds the main menu; MainMenuPatch sets the flag again there.
            if (next.name != "title") IsMainMenuActive = false;
        }

        public void StartPTSAnimation()
        {
            // The count starts from what the overlay showed last.
            animationStartPTS = shownPTS;
            animationTime = 0f;
        }

        private void Update()
        {
            if (animationTime >= PTSAnimationSeconds) return;
            animationTime = Math.Min(PTSAnimationSeconds, animationTime + Time.deltaTime);
            shownPTS = animationStartPTS + (profile.PTS - animationStartPTS) * animationTime / PTSAnimationSeconds;
        }

        private void OnGUI()
        {
            // The overlay belongs to the main menu and gives way to the settings panel.
            if (!IsMainMenuActive || IsSettingsOpen) return;

            string rank = network.IsCalibrating
                ? $"{Lang.T(profile.HasCalibratedBefore ? "Recalibration" : "Calibration")}: {network.CalibrationGamesLeft}"
                : $"{Lang.T("Rank")}: {network.RankName}";
            GUI.Label(new Rect(10, 10, 300, 25), rank);
            GUI.Label(new Rect(10, 35, 300, 25), $"{Lang.T("PTS")}: {Math.Round(shownPTS)}");
            GUI.Label(new Rect(10, 60, 300, 25), $"{Lang.T("Streak")}: {profile.Streak}");
            GUI.Label(new Rect(10, 85, 300, 25), $"{Lang.T("Coins")}: {profile.Coins}");
        }

        public void OnGameVictory()
        {
            int gain = WinPTS;
            if (profile.IsDoublePTSActive)
            {
                gain *= 2;
                profile.ConsumeDoublePTSBuff();
            }
            profile.AddPTS(gain);
            profile.SetStreak(profile.Streak + 1);
            profile.AddCoins(WinCoins);

            // The day's PTS count again from zero on a date other than the last one played.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            profile.SetDailyPTS((profile.LastPlayedDate == today ? profile.DailyPTS : 0) + gain, today);

            if (profile.IsCalibrating)
            {
                profile.SetCalibrating(profile.CalibrationGamesLeft > 1, profile.CalibrationGamesLeft - 1);
            }
            else
            {
                profile.SetGamesPlayedAfterCalibration(profile.GamesPlayedAfterCalibration + 1);
            }

            // With no character selected there is no per-character record.
            if (CurrentSelectedCharacter != null)
            {
                var entry = GetCharStatsEntry(CurrentSelectedCharacter);
                var stats = CharStats.Parse(entry.Value);
                stats.Wins++;
                stats.PtsEarned += gain;
                entry.Value = stats.ToString();
            }
            UpdateNetworkComponent();
        }

        private ConfigEntry<string> GetCharStatsEntry(string character)
        {
            return Config.Bind("CharStats", character, new CharStats().ToString(), "Wins|Losses|PTS earned");
        }

        private void UpdateNetworkComponent()
        {
            network.PTS = profile.PTS;
            network.RankName = Lang.T(GetRankKey());
            network.IsCalibrating = profile.IsCalibrating;
            network.CalibrationGamesLeft = profile.CalibrationGamesLeft;

            var stats = CurrentSelectedCharacter == null ? new CharStats() : CharStats.Parse(GetCharStatsEntry(CurrentSelectedCharacter).Value);
            int games = stats.Wins + stats.Losses;
            network.WinRate = games == 0 ? 0f : (float)stats.Wins / games;
        }

        private string GetRankKey()
        {
            if (profile.IsCalibrating) return "Rank_Unranked";
            int rank = 0;
            while (rank + 1 < RankThresholds.Length && profile.PTS >= RankThresholds[rank + 1]) rank++;
            return RankKeys[rank];
        }
    }
}
