/*
 * The plugin that BepInEx loads: the mod's start. Awake binds every setting, registers the hoe
 * pieces and the English texts, then applies the patches feature by feature. Update drives the
 * phantom hoe and the area tools each frame while the mod is on; OnDestroy tears the tools down
 * and takes the patches off again.
 */
using System.IO;
using BepInEx;
using BetterHoe.Core;
using BetterHoe.Equip;
using BetterHoe.Grid;
using BetterHoe.History;
using BetterHoe.Pieces;
using BetterHoe.Terrain;
using HarmonyLib;
using Jotunn.Managers;

namespace BetterHoe
{
    [BepInPlugin(Guid, "Better Hoe", "1.0.0")]
    [BepInDependency("com.jotunn.jotunn")]
    public sealed class BetterHoePlugin : BaseUnityPlugin
    {
        /// <summary>PhantomHoe queries its button under this id.</summary>
        public const string Guid = "norvedor.betterhoe";

        private Harmony _harmony;

        private void Awake()
        {
            // The key bindings go first: KeyBinding weighs every binding against the others, and
            // the tools read their entries from the first frame on.
            PhantomHoe.BindConfig(Config);
            UndoHistory.BindConfig(Config);
            AreaTool.BindConfig(Config);
            GridOverlay.BindConfig(Config);
            HoePieces.Register();
            using (var texts = new StreamReader(typeof(BetterHoePlugin).Assembly
                .GetManifestResourceStream("BetterHoe.Translations.English.english.json")))
            {
                LocalizationManager.Instance.GetLocalization().AddJsonFile("English", texts.ReadToEnd());
            }
            _harmony = new Harmony(Guid);
            if (SafePatcher.PatchAll(_harmony, Config, Logger))
            {
                Logger.LogInfo("Patches applied.");
            }
        }

        private void Update()
        {
            if (!SafePatcher.ModEnabled)
            {
                return;
            }
            PhantomHoe.Update(Player.m_localPlayer);
            AreaTool.Update(Player.m_localPlayer);
        }

        private void OnDestroy()
        {
            AreaTool.Destroy();
            _harmony?.UnpatchSelf();
        }
    }
}
