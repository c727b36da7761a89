/*
 * Stand-in for Jotunn's localization: a mod's texts are read from JSON files of token to text
 * (tokens without the "$"). The stand-in game speaks English only, so English texts are handed
 * to the game's Localization and other languages are left out.
 */
using Jotunn.Entities;
using Jotunn.Utils;

namespace Jotunn.Managers
{
    public sealed class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => _localization;
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        public void AddJsonFile(string language, string fileContent)
        {
            var texts = SimpleJson.DeserializeFlatObject(fileContent);
            if (language != "English")
            {
                return;
            }
            foreach (var text in texts)
            {
                Localization.instance.AddWord(text.Key, text.Value);
            }
        }
    }
}
