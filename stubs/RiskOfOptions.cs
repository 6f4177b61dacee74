// Small working replacement for the options mod: it keeps the options that mods register, so a
// settings screen can list them and set their config entries within the slider's range.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static readonly List<BaseOption> Options = new List<BaseOption>();

        public static void AddOption(BaseOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
    }

    public class IntSliderOption : BaseOption
    {
        private readonly ConfigEntry<int> configEntry;
        private readonly IntSliderConfig config;

        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config)
        {
            this.configEntry = configEntry;
            this.config = config;
        }

        // What the slider does when the player moves it: the entry takes the value within min and max.
        public void SetValue(int value) => configEntry.Value = Math.Clamp(value, config.min, config.max);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class IntSliderConfig
    {
        public int min;
        public int max;
    }
}
