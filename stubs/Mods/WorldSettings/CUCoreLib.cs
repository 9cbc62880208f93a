// Stand-in for the CUCoreLib library mod: a loader plug-in holding a registry of world settings (id, shown
// name, value, default) that mods register and the player changes with the console command
// "worldsetting ID VALUE".
using System.Collections.Generic;
using BepInEx;

namespace CUCoreLib
{
    public sealed class WorldSetting
    {
        public string Id;
        public string Name;
        public string Value;
        public string Default;
    }

    public static class WorldSettings
    {
        public static readonly List<WorldSetting> All = new List<WorldSetting>();

        /// <summary>Registers a setting at its default value; an earlier one with the same id is replaced.</summary>
        public static WorldSetting Register(string id, string name, string defaultValue)
        {
            All.RemoveAll(s => s.Id == id);
            var setting = new WorldSetting { Id = id, Name = name, Value = defaultValue, Default = defaultValue };
            All.Add(setting);
            return setting;
        }

        public static WorldSetting Find(string id) => All.Find(s => s.Id == id);
    }

    [BepInPlugin("cucorelib", "CUCoreLib", "1.2.0")]
    public sealed class CUCoreLibPlugin : BaseUnityPlugin
    {
        const string CommandName = "worldsetting";

        private void Awake()
        {
            WorldSettings.Register("cu.world.caves", "Extra caves", "false");
            WorldSettings.Register("cu.world.ore", "Ore richness", "1");
            WorldSettings.Register("cu.world.water", "Water level", "normal");
            if (ConsoleScript.SearchExact(CommandName) == null)
                ConsoleScript.Commands.Add(new Command(CommandName, "Set a CUCoreLib world setting.", Execute,
                    new Dictionary<int, List<string>> { [0] = WorldSettings.All.ConvertAll(s => s.Id) },
                    ("id", "Setting id."), ("value", "New value.")));
        }

        private static void Execute(string[] args)
        {
            if (args.Length < 3)
            {
                ConsoleScript.instance.LogToConsole("Usage: worldsetting ID VALUE");
                return;
            }
            var setting = WorldSettings.Find(args[1]);
            if (setting == null)
            {
                ConsoleScript.instance.LogToConsole("Unknown world setting '" + args[1] + "'.");
                return;
            }
            setting.Value = args[2];
            ConsoleScript.instance.LogToConsole(setting.Id + " = " + setting.Value);
        }
    }
}
