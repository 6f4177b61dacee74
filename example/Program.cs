// The host's part, played on the stand-ins in stubs/: the mod loader loads MMRPlugin, then the
// game opens the title scene and the settings panel and plays each GAME given on the command line.
// Usage: dotnet run --project example -- [--lang N] SURVIVOR_TOKEN:win|SURVIVOR_TOKEN:death ...
using System;
using System.Linq;
using LocalRatingSystem;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.SceneManagement;

// The game signs the local user in before the loader starts any plugin.
LocalUserManager.SetFirstLocalUser(new LocalUser { userProfile = new UserProfile { name = "Player" }, cachedMaster = new CharacterMaster() });
var pluginObject = new GameObject("LocalRatingSystem");
pluginObject.AddComponent<MMRPlugin>();

var games = args;
if (args.Length >= 2 && args[0] == "--lang")
{
    // The player moves the plugin's Language slider in the mod settings.
    ModSettingsManager.Options.OfType<IntSliderOption>().Last().SetValue(int.Parse(args[1]));
    games = args[2..];
}

ShowTitle("title");
var settingsPanel = new GameObject("SettingsPanel").AddComponent<SettingsPanelController>();
Console.WriteLine("== settings panel open");
pluginObject.SendMessage("OnGUI");
settingsPanel.gameObject.SendMessage("OnDisable");
Console.WriteLine("== settings panel closed");
pluginObject.SendMessage("OnGUI");

foreach (var game in games)
{
    var parts = game.Split(':');
    if (parts.Length != 2 || (parts[1] != "win" && parts[1] != "death"))
    {
        Console.WriteLine($"usage: {game} is not SURVIVOR_TOKEN:win or SURVIVOR_TOKEN:death; skipped");
        continue;
    }
    SceneManager.LoadScene("lobby");
    new GameObject("CharacterSelect").AddComponent<CharacterSelectController>().SelectSurvivor(new SurvivorDef { displayNameToken = parts[0] });

    SceneManager.LoadScene("stage");
    var master = LocalUserManager.GetFirstLocalUser().cachedMaster;
    master.body = new CharacterBody { healthComponent = new HealthComponent { alive = parts[1] == "win" } };
    Run.instance = new GameObject("Run").AddComponent<Run>();
    new GameObject("GameOver").AddComponent<GameOverController>();
    Run.instance = null;

    ShowTitle(game);
}

void ShowTitle(string heading)
{
    // The main menu awakes in the title scene; frames run until the PTS count ends, then one is drawn.
    SceneManager.LoadScene("title");
    new GameObject("MainMenu").AddComponent<MainMenuController>();
    for (int frame = 0; frame * Time.deltaTime <= 1.5f; frame++)
    {
        pluginObject.SendMessage("Update");
    }
    Console.WriteLine($"== {heading}");
    pluginObject.SendMessage("OnGUI");
}
