using System.Collections.Generic;
using R2API;

namespace EvriNia.Modules
{
    // The plug-in's display strings: each is handed to R2API's LanguageAPI so the game's Language
    // resolves its token.
    internal static class Language
    {
        private static Dictionary<string, string> added;

        internal static void Init()
        {
            added = new Dictionary<string, string>();
        }

        internal static void Add(string token, string text)
        {
            // A token registered twice with other text keeps the last text; say so, as it is a slip.
            if (added != null && added.TryGetValue(token, out string old) && old != text)
                Log.Warning("[Rei] token " + token + " registered twice");
            if (added != null) added[token] = text;
            LanguageAPI.Add(token, text);
        }
    }
}
