/*
 * Tracks a local rating profile for a Risk of Rain 2 player. Harmony postfix patches hook game UI
 * and run events and pass them to MMRPlugin: settings-panel visibility, main-menu entry, a
 * surviving local player at game over, and the character picked in selection. Lang gives display
 * strings in one of three languages, chosen by a shared index. SecureProfile keeps the player's
 * rating, streak, calibration, coins, buffs and frames as one pipe-separated line with a SHA-256
 * hash, and writes the file again after every change. CharStats turns per-character win, loss and
 * point tallies into a string and back.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using UnityEngine.SceneManagement;
using HarmonyLib;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using System.Linq;

namespace LocalRatingSystem
{
    /// <summary>
    /// Runs after the settings panel's OnEnable. With the OnDisable patch below, this raises and
    /// clears the shared MMRPlugin.IsSettingsOpen flag.
    /// </summary>
    [HarmonyPatch(typeof(RoR2.UI.SettingsPanelController), "OnEnable")]
    public class SettingsOpenPatch
    {
        private static void Postfix()
        {
            MMRPlugin.IsSettingsOpen = true;
        }
    }

    [HarmonyPatch(typeof(RoR2.UI.SettingsPanelController), "OnDisable")]
    public class SettingsClosePatch
    {
        private static void Postfix()
        {
            MMRPlugin.IsSettingsOpen = false;
        }
    }

    /// <summary>
    /// Each Awake of the main menu controller marks the menu active and starts the PTS animation.
    /// If no plugin instance exists yet, the call does nothing.
    /// </summary>
    [HarmonyPatch(typeof(MainMenuController), "Awake")]
    public class MainMenuPatch
    {
        private static void Postfix(MainMenuController __instance)
        {
            if (MMRPlugin.Instance != null)
            {
                MMRPlugin.Instance.IsMainMenuActive = true;
                MMRPlugin.Instance.StartPTSAnimation();
            }
        }
    }

    [HarmonyPatch(typeof(RoR2.GameOverController), "Awake")]
    public class GameOverPatch
    {
        private static void Postfix(RoR2.GameOverController __instance)
        {
            // Without a plugin instance or a current run there is nothing to credit, so the patch
            // returns early.
            if (MMRPlugin.Instance == null || RoR2.Run.instance == null) return;
            
            // Only the first local user is judged. A missing user or cached master ends the patch
            // without counting a result.
            var localUser = RoR2.LocalUserManager.GetFirstLocalUser();
            var localMaster = localUser?.cachedMaster;
            if (localMaster == null) return;
            
            var localBody = localMaster.GetBody();

            // The game over controller awakes on the host and on every client when the run ends, so
            // a win is counted when the local body still exists and is alive; a dead or missing body
            // counts as no victory.
            bool isVictory = localBody != null && localBody.healthComponent != null && localBody.healthComponent.alive;
            if (isVictory)
            {
                MMRPlugin.Instance.OnGameVictory();
            }
        }
    }

    /// <summary>
    /// Runs after RebuildLocal to record which character the local player has selected.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSelectController), "RebuildLocal")]
    public class CharacterSelectPatch
    {
        private static void Postfix(CharacterSelectController __instance, bool deselectButtons)
        {
            if (__instance == null) return;

            try
            {
                // The currentSurvivorDef field is read by reflection with both public and
                // non-public flags, so it is found whatever its access level. A found SurvivorDef
                // supplies its display-name token.
                var fieldInfo = __instance.GetType().GetField("currentSurvivorDef", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                SurvivorDef survivorDef;
                if (fieldInfo != null && (survivorDef = fieldInfo.GetValue(__instance) as SurvivorDef) != null)
                {
                    MMRPlugin.CurrentSelectedCharacter = survivorDef.displayNameToken;
                    return;
                }
            }
            catch { }

            // The fallback stores the body prefab's object name instead of a display token.
            // CurrentSelectedCharacter can therefore hold either form of string.
            var localUser = RoR2.LocalUserManager.GetFirstLocalUser();
            if (localUser != null && localUser.cachedMaster != null && localUser.cachedMaster.bodyPrefab != null)
            {
                MMRPlugin.CurrentSelectedCharacter = localUser.cachedMaster.bodyPrefab.name;
            }
        }
    }

    /// <summary>
    /// The shared CurrentLang index picks the table that T reads. Changing it affects every later
    /// lookup.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// 0 selects Russian, 1 English and any other value Chinese.
        /// </summary>
        public static int CurrentLang = 0;

        /// <summary>
        /// The three tables use the same set of keys. T returns a key unchanged when the selected
        /// table lacks it.
        /// </summary>
        private static readonly Dictionary<string, string> Ru = new Dictionary<string, string>
        {
            { "Calibration", "Калибровка" },
            { "Recalibration", "Рекалибровка" },
            { "Rank", "Ранг" },
            { "Streak", "Стрик" },
            { "PTS", "PTS" },
            { "Shop", "Магазин" },
            { "History", "История матчей" },
            { "Coins", "Монеты" },
            { "Buy", "Купить" },
            { "Equip", "Надеть" },
            { "Equipped", "Надета" },
            { "Unequip", "Снять" },
            { "Close", "Закрыть" },
            { "Win", "Победа" },
            { "Loss", "Поражение" },
            { "Wins", "Побед" },
            { "Losses", "Поражений" },
            { "Winrate", "Винрейт" },
            { "Rank_Lemurian", "Лемурианец" },
            { "Rank_Hunter", "Охотник" },
            { "Rank_Heretic", "Еретик" },
            { "Rank_Reaper", "Жнец" },
            { "Rank_Lord", "Владыка" },
            { "Rank_King", "Король без королевства" },
            { "Rank_Unranked", "Без ранга" },
            { "DoublePTS", "Двойной PTS" },
            { "StreakShield", "Парирование стрика" },
            { "Active", "АКТИВЕН" },
            { "Activate", "Активировать" },
            { "NoCoins", "Недостаточно монет!" },
            { "Bought", "Куплено" },
            { "Set", "Задать" },
            { "HideHUD", "Скрыть HUD" },
            { "Language", "Язык" },
            { "ResetCalibration", "Начать калибровку заново" },
            { "Debug", "DEBUG MENU" },
            { "DailyPTSStats", "Статистика PTS за день" },
            { "LastGameResult", "Результат последней игры" },
            { "Donate", "Поддержать автора" }
        };

        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            { "Calibration", "Calibration" },
            { "Recalibration", "Recalibration" },
            { "Rank", "Rank" },
            { "Streak", "Streak" },
            { "PTS", "PTS" },
            { "Shop", "Shop" },
            { "History", "Match History" },
            { "Coins", "Coins" },
            { "Buy", "Buy" },
            { "Equip", "Equip" },
            { "Equipped", "Equipped" },
            { "Unequip", "Unequip" },
            { "Close", "Close" },
            { "Win", "Win" },
            { "Loss", "Loss" },
            { "Wins", "Wins" },
            { "Losses", "Losses" },
            { "Winrate", "Winrate" },
            { "Rank_Lemurian", "Lemurian" },
            { "Rank_Hunter", "Hunter" },
            { "Rank_Heretic", "Heretic" },
            { "Rank_Reaper", "Reaper" },
            { "Rank_Lord", "Lord" },
            { "Rank_King", "King without a Kingdom" },
            { "Rank_Unranked", "Unranked" },
            { "DoublePTS", "Double PTS" },
            { "StreakShield", "Streak Shield" },
            { "Active", "ACTIVE" },
            { "Activate", "Activate" },
            { "NoCoins", "Not enough coins!" },
            { "Bought", "Bought" },
            { "Set", "Set" },
            { "HideHUD", "Hide HUD" },
            { "Language", "Language" },
            { "ResetCalibration", "Start Calibration Again" },
            { "Debug", "DEBUG MENU" },
            { "DailyPTSStats", "Daily PTS Stats" },
            { "LastGameResult", "Last Game Result" },
            { "Donate", "Donate" }
        };

        private static readonly Dictionary<string, string> Zh = new Dictionary<string, string>
        {
            { "Calibration", "定级赛" },
            { "Recalibration", "重新定级" },
            { "Rank", "段位" },
            { "Streak", "连胜" },
            { "PTS", "PTS" },
            { "Shop", "商店" },
            { "History", "比赛历史" },
            { "Coins", "硬币" },
            { "Buy", "购买" },
            { "Equip", "装备" },
            { "Equipped", "已装备" },
            { "Unequip", "卸下" },
            { "Close", "关闭" },
            { "Win", "胜利" },
            { "Loss", "失败" },
            { "Wins", "胜场" },
            { "Losses", "败场" },
            { "Winrate", "胜率" },
            { "Rank_Lemurian", "勒穆里安" },
            { "Rank_Hunter", "猎人" },
            { "Rank_Heretic", "异端" },
            { "Rank_Reaper", "死神" },
            { "Rank_Lord", "领主" },
            { "Rank_King", "无冕之王" },
            { "Rank_Unranked", "未定级" },
            { "DoublePTS", "双倍PTS" },
            { "StreakShield", "连胜护盾" },
            { "Active", "已激活" },
            { "Activate", "激活" },
            { "NoCoins", "硬币不足！" },
            { "Bought", "已购买" },
            { "Set", "设置" },
            { "HideHUD", "隐藏HUD" },
            { "Language", "语言" },
            { "ResetCalibration", "重新开始定级" },
            { "Debug", "调试菜单" },
            { "DailyPTSStats", "今日PTS统计" },
            { "LastGameResult", "上一场比赛结果" },
            { "Donate", "支持作者" }
        };

        /// <summary>
        /// Example: with CurrentLang = 1, T("Rank_King") returns "King without a Kingdom" and
        /// T("Foo") returns "Foo". With CurrentLang = 5 the Chinese table is used.
        /// </summary>
        public static string T(string key)
        {
            var dict = CurrentLang == 0 ? Ru : (CurrentLang == 1 ? En : Zh);
            return dict.ContainsKey(key) ? dict[key] : key;
        }
    }

    /// <summary>
    /// A plain data holder for rating values. Its PTS default of 500 matches the profile defaults,
    /// and its RankName default is the Russian "Unranked" literal rather than a Lang lookup.
    /// </summary>
    public class MMRNetworkComponent : MonoBehaviour
    {
        public int PTS = 500;
        public string RankName = "Без ранга";
        public float WinRate = 0f;
        public bool IsCalibrating = false;
        public int CalibrationGamesLeft = 0;
    }

    /// <summary>
    /// Keeps one player's rating record in memory. Every mutator saves right away, so the file
    /// always reflects the latest change unless the stored file was unreadable.
    /// </summary>
    public class SecureProfile
    {
        /// <summary>
        /// The full path of the profile file under the roaming application-data folder.
        /// </summary>
        private string savePath;
        // Set when the stored profile could not be read, so Save leaves that file as it is.
        private bool unreadable;
        /// <summary>
        /// The first field of the stored line. Load uses it to pick this player's record.
        /// </summary>
        private string playerId;

        /// <summary>
        /// Setters are private, so state changes go through the methods below, each of which saves.
        /// </summary>
        public int PTS { get; private set; }
        public int Streak { get; private set; }
        public bool IsCalibrating { get; private set; }
        public int CalibrationGamesLeft { get; private set; }
        public int GamesPlayedAfterCalibration { get; private set; }
        public bool HasCalibratedBefore { get; private set; }
        public int Coins { get; private set; }
        public int DailyPTS { get; private set; }
        public string LastPlayedDate { get; private set; } = "";
        public string EquippedFrame { get; private set; } = "";
        public string UnlockedFrames { get; private set; } = "";
        
        public int DoublePTSBuffCount { get; private set; }
        public int StreakShieldBuffCount { get; private set; }
        public bool IsDoublePTSActive { get; private set; }
        public bool IsStreakShieldActive { get; private set; }

        public SecureProfile()
        {
            // The LocalRatingSystem folder is created if missing, so the later file writes have a
            // directory to write into.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LocalRatingSystem");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            savePath = Path.Combine(folder, "mmr_profile.dat");

            // A profile from the LocalMMR folder is copied in only when the new file doesn't exist
            // yet. A failed copy is ignored, and Load then starts from defaults.
            string oldFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LocalMMR");
            string oldFile = Path.Combine(oldFolder, "mmr_profile.dat");
            if (!File.Exists(savePath) && File.Exists(oldFile))
            {
                try { File.Copy(oldFile, savePath); } catch { }
            }

            var localUser = RoR2.LocalUserManager.GetFirstLocalUser();
            // The player id is taken once at construction; with no local user yet, "DefaultPlayer"
            // is used and records saved under a real profile name will not match.
            // The '|' that separates the record's fields is kept out of the id.
            playerId = (localUser?.userProfile?.name ?? "DefaultPlayer").Replace('|', '_');
            // Load runs last, because it needs savePath and playerId already set.
            Load();
        }

        public void Load()
        {
            // With no file present, defaults are written out at once, so a file exists after the
            // first construction.
            if (!File.Exists(savePath))
            {
                SetDefaults();
                Save();
                return;
            }
            try
            {
                var lines = File.ReadAllLines(savePath);
                // The first line with exactly 17 fields whose first field equals playerId is used.
                // Those 17 fields are the 16 data values plus the hash.
                foreach (var line in lines)
                {
                    var parts = line.Split('|');
                    if (parts.Length == 17 && parts[0] == playerId)
                    {
                        // The range 0..^1 drops the hash and joins fields 0 to 15, rebuilding the
                        // string that Save hashed.
                        string dataPart = string.Join("|", parts[0..^1]);
                        // A hash mismatch resets every value to defaults and overwrites the stored
                        // line.
                        if (parts[16] != GetHash(dataPart)) { SetDefaults(); Save(); return; }
                        // A field that fails to parse throws into the catch below and marks the
                        // profile unreadable.
                        PTS = int.Parse(parts[1]);
                        Streak = int.Parse(parts[2]);
                        IsCalibrating = bool.Parse(parts[3]);
                        CalibrationGamesLeft = int.Parse(parts[4]);
                        GamesPlayedAfterCalibration = int.Parse(parts[5]);
                        HasCalibratedBefore = bool.Parse(parts[6]);
                        Coins = int.Parse(parts[7]);
                        DailyPTS = int.Parse(parts[8]);
                        LastPlayedDate = parts[9];
                        EquippedFrame = parts[10];
                        UnlockedFrames = parts[11];
                        DoublePTSBuffCount = int.Parse(parts[12]);
                        StreakShieldBuffCount = int.Parse(parts[13]);
                        IsDoublePTSActive = bool.Parse(parts[14]);
                        IsStreakShieldActive = bool.Parse(parts[15]);
                        return;
                    }
                }
                // With no matching line, defaults are saved. Save writes a single line, so the
                // file afterwards holds only this player's record.
                SetDefaults();
                Save();
            }
            catch { SetDefaults(); unreadable = true; }
        }

        public void Save()
        {
            if (unreadable) return;
            // Bools are written as "True" or "False", which bool.Parse in Load reads back. The
            // field order here must match the indexes Load reads.
            string dataToSave = $"{playerId}|{PTS}|{Streak}|{IsCalibrating}|{CalibrationGamesLeft}|{GamesPlayedAfterCalibration}|{HasCalibratedBefore}|{Coins}|{DailyPTS}|{LastPlayedDate}|{EquippedFrame}|{UnlockedFrames}|{DoublePTSBuffCount}|{StreakShieldBuffCount}|{IsDoublePTSActive}|{IsStreakShieldActive}";
            // WriteAllText replaces the whole file with this one hashed line and a trailing
            // newline.
            File.WriteAllText(savePath, $"{dataToSave}|{GetHash(dataToSave)}{Environment.NewLine}");
        }

        /// <summary>
        /// A fresh profile starts calibrating with 500 PTS and 10 calibration games left, and no
        /// coins, frames or buffs.
        /// </summary>
        private void SetDefaults()
        {
            PTS = 500; Streak = 0; IsCalibrating = true; CalibrationGamesLeft = 10;
            GamesPlayedAfterCalibration = 0; HasCalibratedBefore = false;
            Coins = 0; DailyPTS = 0;
            LastPlayedDate = ""; EquippedFrame = ""; UnlockedFrames = "";
            DoublePTSBuffCount = 0; StreakShieldBuffCount = 0;
            IsDoublePTSActive = false; IsStreakShieldActive = false;
        }

        /// <summary>
        /// PTS clamps at zero. For example, with PTS at 30, AddPTS(-50) leaves 0.
        /// </summary>
        public void SetPTS(int amount) { PTS = Math.Max(0, amount); Save(); }
        public void AddPTS(int change) { PTS = Math.Max(0, PTS + change); Save(); }
        /// <summary>
        /// RemoveCoins and SetCoins clamp at zero, but AddCoins adds without clamping.
        /// </summary>
        public void RemoveCoins(int amount) { Coins = Math.Max(0, Coins - amount); Save(); }
        public void SetCoins(int amount) { Coins = Math.Max(0, amount); Save(); }
        public void AddCoins(int amount) { Coins += amount; Save(); }
        /// <summary>
        /// The streak is stored as given, with no range check.
        /// </summary>
        public void SetStreak(int streak) { Streak = streak; Save(); }
        public void SetCalibrating(bool cal, int gamesLeft) { IsCalibrating = cal; CalibrationGamesLeft = gamesLeft; Save(); }
        public void SetDailyPTS(int amount, string date) { DailyPTS = amount; LastPlayedDate = date; Save(); }
        public void SetGamesPlayedAfterCalibration(int count) { GamesPlayedAfterCalibration = count; Save(); }
        public void SetFrame(string frameId) { EquippedFrame = frameId; Save(); }
        
        public void AddDoublePTSBuff() { DoublePTSBuffCount++; Save(); }
        public void AddStreakShieldBuff() { StreakShieldBuffCount++; Save(); }
        public void SetDoublePTSActive(bool active) { IsDoublePTSActive = active; Save(); }
        public void SetStreakShieldActive(bool active) { IsStreakShieldActive = active; Save(); }
        /// <summary>
        /// Consuming acts only when the count is positive: it decrements the count and clears the
        /// active flag. At zero, nothing changes and nothing is saved.
        /// </summary>
        public void ConsumeDoublePTSBuff() { if (DoublePTSBuffCount > 0) { DoublePTSBuffCount--; IsDoublePTSActive = false; Save(); } }
        public void ConsumeStreakShieldBuff() { if (StreakShieldBuffCount > 0) { StreakShieldBuffCount--; IsStreakShieldActive = false; Save(); } }

        /// <summary>
        /// An id counts as unlocked only when it is one whole entry of the comma-separated list.
        /// </summary>
        public bool IsFrameUnlocked(string frameId) => UnlockedFrames.Split(',').Contains(frameId);
        /// <summary>
        /// Appends without a leading comma: "" becomes "gold", then "gold,red". An id already in
        /// the list is not added again and triggers no save.
        /// </summary>
        public void UnlockFrame(string frameId)
        {
            if (!IsFrameUnlocked(frameId))
            {
                UnlockedFrames += (UnlockedFrames == "" ? "" : ",") + frameId;
                Save();
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the input's UTF-8 bytes as 64 lowercase hex characters, because
        /// the dashes from BitConverter are removed.
        /// </summary>
        private string GetHash(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "").ToLower();
        }
    }

    /// <summary>
    /// Per-character tallies kept as a pipe-separated triple. ToString and Parse round-trip, so
    /// Wins 3, Losses 2 and PtsEarned 40 give "3|2|40" and back.
    /// </summary>
    public class CharStats
    {
        public int Wins { get; set; }
        public int Losses { get; set; }
        public int PtsEarned { get; set; }
        public override string ToString() => $"{Wins}|{Losses}|{PtsEarned}";
        public static CharStats Parse(string data)
        {
            var parts = data.Split('|');
            // Malformed data, a wrong field count or a non-numeric field, yields zeroed stats.
            if (parts.Length != 3 || !int.TryParse(parts[0], out int wins) || !int.TryParse(parts[1], out int losses) || !int.TryParse(parts[2], out int pts)) return new CharStats();
            return new CharStats { Wins = wins, Losses = losses, PtsEarned = pts };
        }
    }
}
