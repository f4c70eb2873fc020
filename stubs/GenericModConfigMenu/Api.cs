// Stand-in for Generic Mod Config Menu (not that mod's code): the API that RenvedorMod registers its options with
// (SMAPI maps it onto the mod's IGenericModConfigMenuApi by member names), and the menu: the options as text, and one set and saved.
using System;
using System.Collections.Generic;
using System.Linq;
using StardewModdingAPI;

namespace GenericModConfigMenu
{
    public class Api
    {
        private class Option
        {
            public Func<string> Name;
            public Func<object> Get;
            public Action<string> Set;
        }

        private class ModOptions
        {
            public IManifest Mod;
            public Action Save;
            public readonly List<Option> Options = new();
        }

        private readonly List<ModOptions> mods = new();

        private ModOptions Of(IManifest mod) => mods.First(m => m.Mod.UniqueID == mod.UniqueID);

        public void Register(IManifest mod, Action reset, Action save, bool titleScreenOnly = false)
        {
            mods.RemoveAll(m => m.Mod.UniqueID == mod.UniqueID);
            mods.Add(new ModOptions { Mod = mod, Save = save });
        }

        public void AddSectionTitle(IManifest mod, Func<string> text, Func<string> tooltip = null)
            => Of(mod).Options.Add(new Option { Name = text });

        public void AddKeybind(IManifest mod, Func<SButton> getValue, Action<SButton> setValue, Func<string> name, Func<string> tooltip = null, string fieldId = null)
            => Of(mod).Options.Add(new Option { Name = name, Get = () => getValue(), Set = v => setValue(Enum.Parse<SButton>(v, true)) });

        public void AddBoolOption(IManifest mod, Func<bool> getValue, Action<bool> setValue, Func<string> name, Func<string> tooltip = null, string fieldId = null)
            => Of(mod).Options.Add(new Option { Name = name, Get = () => getValue(), Set = v => setValue(bool.Parse(v)) });

        /// <summary>The menu's page: each mod's name, its section titles, and its options with their current values.</summary>
        public IEnumerable<string> Show()
        {
            foreach (ModOptions m in mods)
            {
                yield return m.Mod.Name;
                foreach (Option o in m.Options)
                    yield return o.Get == null ? $"-- {o.Name()} --" : $"  {o.Name()}: {o.Get()}";
            }
        }

        /// <summary>Sets the option of that name and saves its mod's config, as the menu's save button does.</summary>
        public string Set(string option, string value)
        {
            foreach (ModOptions m in mods)
            {
                Option o = m.Options.FirstOrDefault(o => o.Set != null && string.Equals(o.Name(), option, StringComparison.OrdinalIgnoreCase));
                if (o == null) continue;
                o.Set(value);
                m.Save();
                return $"{m.Mod.Name}: {o.Name()} = {o.Get()}, saved";
            }
            return $"no option named '{option}'";
        }
    }
}
