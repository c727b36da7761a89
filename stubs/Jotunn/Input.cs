/*
 * Stand-in for Jotunn's input manager: a mod's button is registered with the game's ZInput under
 * "name!modguid", its key read from the button's config entry each time, so a changed setting
 * takes effect at once.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }
        /// <summary>The setting that holds the button's key.</summary>
        public ConfigEntry<KeyCode> Config { get; set; }
    }
}

namespace Jotunn.Managers
{
    public sealed class InputManager
    {
        public static InputManager Instance { get; } = new InputManager();

        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            ZInput.AddButton(buttonConfig.Name + "!" + modGuid, () => buttonConfig.Config.Value);
        }
    }
}
