/* Stand-in for Jotunn's CustomLocalization: a mod's translations by language; AddJsonFile reads a flat JSON object of
   key -> text. Each word goes to the game's Localization.instance.AddWord (key without a leading '$') in the game's
   selected language, or in English when the selected language has no such word, as Jotunn does. */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private const string DefaultLanguage = "English";

        private readonly Dictionary<string, Dictionary<string, string>> _map = new Dictionary<string, Dictionary<string, string>>();

        private void AddTranslation(string language, string key, string value)
        {
            if (string.IsNullOrEmpty(language)) throw new ArgumentException("No language given", nameof(language));
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("No key given", nameof(key));
            key = key.TrimStart('$');
            if (!_map.TryGetValue(language, out Dictionary<string, string> words)) _map[language] = words = new Dictionary<string, string>();
            words[key] = value;
            PushWord(key);
        }

        /// <summary>Hands the word to the game in its selected language, else in English; nothing when neither has it.</summary>
        private void PushWord(string key)
        {
            Localization game = Localization.instance;
            if (game == null) return;
            if ((_map.TryGetValue(game.GetSelectedLanguage(), out Dictionary<string, string> words) && words.TryGetValue(key, out string text))
                || (_map.TryGetValue(DefaultLanguage, out words) && words.TryGetValue(key, out text)))
                game.AddWord(key, text);
        }

        /// <summary>Adds every key of a JSON object such as {"bondedcompanion_name": "Companion"} for the language.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            JObject json = JObject.Parse(fileContent);
            foreach (KeyValuePair<string, JToken> pair in json)
                AddTranslation(language, pair.Key, pair.Value.Type == JTokenType.String ? (string)pair.Value : pair.Value.ToString());
        }

        /// <summary>Hands every word to the game's Localization again (a fresh Localization has none).</summary>
        internal void PushToGame()
        {
            foreach (string key in _map.Values.SelectMany(words => words.Keys).Distinct().ToList()) PushWord(key);
        }
    }
}
