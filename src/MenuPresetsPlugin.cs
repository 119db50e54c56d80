/*
 * A BepInEx plugin that adds presets to the card and map toggle menus and can turn on one named
 * card preset at first start. Awake binds the settings, registers the mod as client-side, applies
 * CategoryFix, and spawns a persistent PresetController. Every 0.15 s the controller builds a
 * PresetPanel for each menu once that menu's canvas and category buttons exist, and rebuilds any
 * panel that reports it is no longer Alive. Each panel gets delegates that read and apply on/off
 * states. States are keyed by card or level key, and categories by names prefixed with
 * "#category:". Applying flips only entries that differ and saves Unbound's config once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MenuPresets
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("overdrive.rounds.performance", BepInDependency.DependencyFlags.SoftDependency)]
    // Soft, so it still loads alone - the category fix does nothing when this mod isn't here.
    [BepInDependency("com.aalund13.rounds.toggle_cards_categories",
                     BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("Rounds.exe")]
    public class MenuPresetsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id and as the id registered with Unbound.
        /// </summary>
        public const string Guid = "com.bravilin.rounds.menupresets";
        public const string Name = "MenuPresets";
        public const string Version = "1.0.3";

        internal static MenuPresetsPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Kept within 1 to 10 by the binding.
        /// </summary>
        internal static ConfigEntry<int> SlotCount;
        // Names a card preset to switch on (by itself) the first time the game starts
        // with this config - for modpacks.
        internal static ConfigEntry<string> FirstStartCards;
        /// <summary>
        /// Once true, Update stops calling FirstStart.
        /// </summary>
        internal static ConfigEntry<bool> FirstStartDone;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            SlotCount = Config.Bind("General", "SlotCount", 5, new ConfigDescription(
                "Number of preset slots in each menu (restart the game after changing).",
                new AcceptableValueRange<int>(1, 10)));
            FirstStartCards = Config.Bind("First Start", "CardPreset", "",
                "Name of a card preset to turn on by itself the first time the game starts with "
                + "this config (for modpacks). Empty = never.");
            FirstStartDone = Config.Bind("First Start", "Done", false,
                "Set once the first-start card preset has been turned on. Set it back to false "
                + "to turn it on again at the next start.");

            Unbound.RegisterClientSideMod(Guid);
            // Done in Awake so the patches are in place before any menu opens.
            CategoryFix.Apply(new Harmony(Guid), Logger);

            var go = new GameObject(Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<PresetController>();

            Logger.LogInfo("MenuPresets " + Version + " loaded.");
        }

        /// <summary>
        /// Binding the same section and key again returns the existing entry, so repeated calls
        /// share it. For example, NameEntry("Cards", 3) is key Slot3Name in section "Cards
        /// Presets".
        /// </summary>
        internal ConfigEntry<string> NameEntry(string kind, int slot)
        {
            return Config.Bind(kind + " Presets", "Slot" + slot + "Name", "",
                "Name of " + kind.ToLower() + " preset " + slot + ".");
        }

        internal ConfigEntry<string> DataEntry(string kind, int slot)
        {
            return Config.Bind(kind + " Presets", "Slot" + slot + "Data", "",
                "Saved selection for " + kind.ToLower() + " preset " + slot
                + ". Written by the game; not meant to be edited by hand.");
        }
    }

    // Lives on a DontDestroyOnLoad object, so it keeps running in whichever menu
    // scene the player is in.
    internal class PresetController : MonoBehaviour
    {
        /// <summary>
        /// Null until the menu is open and ready.
        /// </summary>
        private PresetPanel cards;
        private PresetPanel maps;
        /// <summary>
        /// Uses unscaled time, so a zero timescale doesn't stall the retries.
        /// </summary>
        private float nextTry;
        /// <summary>
        /// Shared by both panels, so at most three build warnings are logged in total (at counts 0,
        /// 1 and 2).
        /// </summary>
        private int errors;

        private void Update()
        {
            // Panels tick every frame; only the checks below are throttled.
            cards?.Tick();
            maps?.Tick();

            if (Time.unscaledTime < nextTry) return;
            // For example, a check at 10.00 s means the next one runs no earlier than 10.15 s.
            nextTry = Time.unscaledTime + 0.15f;

            if (!MenuPresetsPlugin.FirstStartDone.Value)
                FirstStart();

            try
            {
                // A null result means the menu isn't ready, so the next check tries again.
                if (cards == null || !cards.Alive) cards = BuildCards();
            }
            catch (Exception e)
            {
                if (errors++ < 3)
                    MenuPresetsPlugin.Log.LogWarning("Card preset panel could not be built: " + e);
            }
            try
            {
                if (maps == null || !maps.Alive) maps = BuildMaps();
            }
            catch (Exception e)
            {
                if (errors++ < 3)
                    MenuPresetsPlugin.Log.LogWarning("Map preset panel could not be built: " + e);
            }
        }

        /// <summary>
        /// Keeps category entries apart from card and level keys in the same state set.
        /// </summary>
        private const string CategoryKey = "#category:";

        // Turns on one named card preset once, the first time the game starts with this
        // config - so a modpack can ship a working loadout.
        private void FirstStart()
        {
            string target = (MenuPresetsPlugin.FirstStartCards.Value ?? "").Trim();
            if (target.Length == 0)
            {
                // An empty name counts as done, so no retry ever happens.
                MenuPresetsPlugin.FirstStartDone.Value = true;
                return;
            }

            // No menu or no cards yet? Try again next tick.
            if (MainMenuHandler.instance == null || CardManager.cards == null
                || CardManager.cards.Count == 0 || CardManager.categories.Count == 0)
                return;

            try
            {
                string data = null;
                // Scans slots 1 to 10 whatever SlotCount is set to. The first slot whose trimmed
                // name matches, ignoring case, wins.
                for (int i = 1; i <= 10 && data == null; i++)
                {
                    string name = (MenuPresetsPlugin.Instance.NameEntry("Cards", i).Value ?? "").Trim();
                    if (string.Equals(name, target, StringComparison.OrdinalIgnoreCase))
                        data = MenuPresetsPlugin.Instance.DataEntry("Cards", i).Value;
                }
                // Data shorter than two characters is treated the same as no preset, and the first
                // start is still marked done.
                if (data == null || data.Length < 2)
                {
                    MenuPresetsPlugin.Log.LogWarning("First start: no card preset named '" + target + "'.");
                    MenuPresetsPlugin.FirstStartDone.Value = true;
                    return;
                }

                // A leading 'E' means the listed keys are the ones to turn on. Any other leading
                // character means the listed keys are off and everything else is on. Keys start at
                // index 2, split on '|', and any '%7C' becomes '|' again. For example, with 'E'
                // and keys a and b, want is true only for a and b.
                bool listedMeansOn = data[0] == 'E';
                var listed = new HashSet<string>(
                    data.Substring(2).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(k => k.Replace("%7C", "|")));
                Func<string, bool> want = key => listed.Contains(key) == listedMeansOn;

                var config = UnboundConfig();
                // Per-change saving is turned off during the loops. The finally block restores it
                // and saves once, even if a flip throws.
                bool saved = config != null && config.SaveOnConfigSet;
                if (config != null) config.SaveOnConfigSet = false;
                int on = 0;
                try
                {
                    // Categories are set before cards, and both loops run over copies made with
                    // ToList.
                    foreach (var category in CardManager.categories.ToList())
                    {
                        bool shouldBe = want(CategoryKey + category);
                        if (CardManager.IsCategoryActive(category) != shouldBe)
                        {
                            if (shouldBe) CardManager.EnableCategory(category);
                            else CardManager.DisableCategory(category);
                        }
                    }
                    foreach (var kv in CardManager.cards.ToList())
                    {
                        var card = kv.Value;
                        if (card == null || card.cardInfo == null) continue;
                        bool shouldBe = want(kv.Key);
                        // Counts every card wanted on, including cards that were already on.
                        if (shouldBe) on++;
                        if (card.enabled != shouldBe)
                        {
                            if (shouldBe) CardManager.EnableCard(card.cardInfo, true);
                            else CardManager.DisableCard(card.cardInfo, true);
                        }
                    }
                }
                finally
                {
                    if (config != null) { config.SaveOnConfigSet = saved; config.Save(); }
                }

                MenuPresetsPlugin.FirstStartDone.Value = true;
                MenuPresetsPlugin.Log.LogInfo("First start: card preset '" + target + "' turned on ("
                                              + on + " of " + CardManager.cards.Count + " cards).");
            }
            catch (Exception e)
            {
                // Marked done on failure too, so a failing preset isn't retried every check.
                MenuPresetsPlugin.FirstStartDone.Value = true;
                MenuPresetsPlugin.Log.LogWarning("First start preset failed: " + e);
            }
        }

        // ------------------------------------------------------------------
        // Cards
        // ------------------------------------------------------------------

        private PresetPanel BuildCards()
        {
            var handler = ToggleCardsMenuHandler.instance;
            var canvas = ToggleCardsMenuHandler.cardMenuCanvas;
            // Returns null, and so gets retried later, until the card menu is open and cards are
            // registered.
            if (handler == null || canvas == null || !canvas.activeInHierarchy) return null;
            if (CardManager.cards == null || CardManager.cards.Count == 0) return null;

            // Both must exist and the category list must have buttons before a panel is made.
            var content = canvas.transform.Find("CardMenu/Top/Categories/ButtonsScroll/Viewport/Content");
            var amount = canvas.transform.Find("CardMenu/Top/CardAmount");
            if (content == null || amount == null || content.childCount == 0) return null;

            // Private field read by reflection. If it is missing, no panel is built.
            var assetField = AccessTools.Field(typeof(ToggleCardsMenuHandler), "categoryButtonAsset");
            var asset = assetField?.GetValue(handler) as GameObject;
            if (asset == null) return null;

            var search = canvas.transform.Find("CardMenu/Top/InputField");

            // The state reader joins the category toggles with each card's enabled flag. A null
            // card counts as off.
            return new PresetPanel(
                "Cards", canvas.transform, amount, content, asset, search,
                ExpandAllButton,
                () => CategoryStates(content).Concat(
                    CardManager.cards.Select(kv => new KeyValuePair<string, bool>(
                        kv.Key, kv.Value != null && kv.Value.enabled))),
                want => ApplyCards(content, want),
                () =>
                {
                    // Returns a reason string while presets shouldn't be used here, and null when
                    // neither case holds.
                    if (ToggleCardsMenuHandler.menuOpenFromOutside) return "NOT AVAILABLE HERE";
                    // Read as a static field (null instance). The map menu reads its "disabled"
                    // from the handler instance instead.
                    var disabled = AccessTools.Field(
                        typeof(ToggleCardsMenuHandler), "disabled")?.GetValue(null);
                    return disabled is bool d && d ? "HOST ONLY" : null;
                },
                open => ToggleCardsMenuHandler.disableEscapeButton = open);
        }

        /// <summary>
        /// Takes want, a predicate that gives the desired state for each category or card key.
        /// </summary>
        private static void ApplyCards(Transform content, Func<string, bool> want)
        {
            // Save the config once at the end rather than on every flip.
            var config = UnboundConfig();
            bool saved = config != null && config.SaveOnConfigSet;
            if (config != null) config.SaveOnConfigSet = false;
            try
            {
                ApplyCategories(content, want);
                foreach (var kv in CardManager.cards.ToList())
                {
                    var card = kv.Value;
                    // Entries without a card or CardInfo are skipped and left as they are.
                    if (card == null || card.cardInfo == null) continue;
                    bool shouldBe = want(kv.Key);
                    if (card.enabled == shouldBe) continue;
                    if (shouldBe) CardManager.EnableCard(card.cardInfo, true);
                    else CardManager.DisableCard(card.cardInfo, true);
                }
            }
            finally
            {
                if (config != null) { config.SaveOnConfigSet = saved; config.Save(); }
            }

            // Looked up by reflection on each call. If the method isn't found, the visuals refresh
            // is skipped.
            AccessTools.Method(typeof(ToggleCardsMenuHandler), "RestoreCardToggleVisuals", Type.EmptyTypes)?.Invoke(null, null);
        }

        // ------------------------------------------------------------------
        // Maps
        // ------------------------------------------------------------------

        private PresetPanel BuildMaps()
        {
            var handler = ToggleLevelMenuHandler.instance;
            // Same readiness rule as BuildCards, using the level menu and LevelManager.levels.
            if (handler == null || handler.mapMenuCanvas == null
                || !handler.mapMenuCanvas.activeInHierarchy) return null;
            if (LevelManager.levels == null || LevelManager.levels.Count == 0) return null;

            var menu = handler.mapMenuCanvas.transform;
            var content = menu.Find("MapMenu/Top/Categories/ButtonsScroll/Viewport/Content");
            var amount = menu.Find("MapMenu/Top/MapAmount");
            if (content == null || amount == null || content.childCount == 0) return null;

            var assetField = AccessTools.Field(typeof(ToggleLevelMenuHandler), "categoryButton");
            var asset = assetField?.GetValue(handler) as GameObject;
            if (asset == null) return null;

            var search = menu.Find("MapMenu/Top/InputField");

            // The map menu has no expand-all button and no open callback.
            return new PresetPanel(
                "Maps", menu, amount, content, asset, search,
                null,
                () => CategoryStates(content).Concat(
                    LevelManager.levels.Select(kv => new KeyValuePair<string, bool>(
                        kv.Key, kv.Value != null && kv.Value.enabled))),
                want => ApplyMaps(handler, content, want),
                () =>
                {
                    var disabled = AccessTools.Field(
                        typeof(ToggleLevelMenuHandler), "disabled")?.GetValue(handler);
                    return disabled is bool d && d ? "HOST ONLY" : null;
                },
                null);
        }

        private static void ApplyMaps(ToggleLevelMenuHandler handler, Transform content,
                                      Func<string, bool> want)
        {
            var config = UnboundConfig();
            bool saved = config != null && config.SaveOnConfigSet;
            if (config != null) config.SaveOnConfigSet = false;
            try
            {
                ApplyCategories(content, want);
                foreach (var kv in LevelManager.levels.ToList())
                {
                    if (kv.Value == null) continue;
                    bool shouldBe = want(kv.Key);
                    if (kv.Value.enabled == shouldBe) continue;
                    // Levels are toggled by their key, while cards are toggled by their CardInfo.
                    if (shouldBe) LevelManager.EnableLevel(kv.Key, true);
                    else LevelManager.DisableLevel(kv.Key, true);
                }
            }
            finally
            {
                if (config != null) { config.SaveOnConfigSet = saved; config.Save(); }
            }

            // Refreshes each level object's visuals after the states change.
            if (handler.lvlObjs != null)
                foreach (var obj in handler.lvlObjs)
                    if (obj != null) ToggleLevelMenuHandler.UpdateVisualsLevelObj(obj);
        }

        // ------------------------------------------------------------------
        // Categories
        // ------------------------------------------------------------------

        // ToggleCardsCategories' expand-all button, if that mod is loaded. The field is
        // looked up once; its value is read on every call.
        private static FieldInfo expandAllField;
        private static bool expandAllLooked;

        private static Transform ExpandAllButton()
        {
            if (!expandAllLooked)
            {
                // A class that doesn't exist doesn't appear later.
                expandAllLooked = true; // a class that doesn't exist doesn't appear later
                var patch = AccessTools.TypeByName(
                    "ToggleCardsCategories.Patches.ToggleCardsMenuHandlerPatch");
                expandAllField = patch != null
                    ? AccessTools.Field(patch, "expandAllButton") : null;
            }

            // Returns null if the mod, the field or the button object is missing.
            return (expandAllField?.GetValue(null) as GameObject)?.transform;
        }

        /// <summary>
        /// A lazy iterator, so each enumeration reads the toggles as they are at that moment. Items
        /// without a Toggle (inactive ones included in the search) are skipped.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, bool>> CategoryStates(Transform content)
        {
            foreach (Transform item in content)
            {
                var toggle = item.GetComponentInChildren<Toggle>(true);
                if (toggle != null)
                    yield return new KeyValuePair<string, bool>(CategoryKey + item.name, toggle.isOn);
            }
        }

        // Sets each category toggle to the wanted state, nothing else.
        private static void ApplyCategories(Transform content, Func<string, bool> want)
        {
            foreach (Transform item in content)
            {
                var toggle = item.GetComponentInChildren<Toggle>(true);
                if (toggle == null) continue;
                bool shouldBe = want(CategoryKey + item.name);
                // Setting isOn to a different value raises the toggle's onValueChanged, so the
                // menu's own listener does the actual category switch.
                if (toggle.isOn != shouldBe) toggle.isOn = shouldBe;
            }
        }

        /// <summary>
        /// Borrows the ConfigFile from the first card whose config entry is set. With none, callers
        /// skip the save handling.
        /// </summary>
        private static ConfigFile UnboundConfig()
        {
            foreach (var kv in CardManager.cards)
                if (kv.Value != null && kv.Value.config != null)
                    return kv.Value.config.ConfigFile;
            return null;
        }
    }
}
