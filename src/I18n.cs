/*
 * Keeps the translation helper passed to Init and looks keys up through it. Get returns the key
 * itself when Init has not run or the lookup gives null.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Menus;
using AICompanionMod.Net;

namespace AICompanionMod
{
    internal static class I18n
    {
        static ITranslationHelper Translations;
        internal static void Init(ITranslationHelper translations) { Translations = translations; }

        public static string Get(string key, object tokens = null)
        {
            return Translations?.Get(key, tokens)?.ToString() ?? key;
        }
    }
}
