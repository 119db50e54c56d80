// The host's part: cards, maps and menus, the plugin loaded as BepInEx does, and typed commands.
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Console;
using MenuPresets;
using Overdrive;
using TMPro;
using ToggleCardsCategories;
using ToggleCardsCategories.Patches;
using UnboundLib;
using UnboundLib.Utils;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Empty component that only implements IToggleCardCategory; Main gives it to Armor alone, so Armor
/// is the one card carrying that interface.
/// </summary>
internal class TankyCard : MonoBehaviour, IToggleCardCategory { }

internal static class Program
{
    private static GameObject CardMenu => ToggleCardsMenuHandler.cardMenuCanvas;
    private static GameObject MapMenu => ToggleLevelMenuHandler.instance.mapMenuCanvas;
    /// <summary>
    /// The card menu wins if both canvases are active. The result is null when neither is, so click
    /// and toggle fall through to the unknown-command message.
    /// </summary>
    private static GameObject OpenMenu => CardMenu.activeSelf ? CardMenu : MapMenu.activeSelf ? MapMenu : null;

    /// <summary>
    /// Both menu handlers build their category buttons inside Awake, which AddComponent calls at
    /// once. So the card and level registries are filled first, and the plugin is added only after
    /// the menus and the Expand All button exist.
    /// </summary>
    private static void Main()
    {
        // BepInEx loads soft dependencies first; this loads the optional mods' assembly.
        ToggleCardsMenuHandlerPatch.subCategories["Defense"] = new List<string> { "Tanky" };
        foreach (var (name, category) in new[] { ("Shield", "Defense"), ("Armor", "Defense"),
                     ("Big Gun", "Offense"), ("Fast|Slow", "Offense"), ("Spray", "Offense") })
        {
            // The object's name must equal the dictionary key, since EnableCard and DisableCard
            // look the card up by cardInfo.name.
            var card = new GameObject(name).AddComponent<CardInfo>();
            if (name == "Armor") card.gameObject.AddComponent<TankyCard>();
            // Uses a saved value from UnboundLib.cfg when there is one, else true, so a card
            // turned off and saved stays off on the next start.
            var config = Unbound.config.Bind("Cards", name, true, "");
            CardManager.cards[name] = new Card { enabled = config.Value, category = category, cardInfo = card, config = config };
            if (!CardManager.categories.Contains(category)) CardManager.categories.Add(category);
        }
        foreach (var (key, category) in new[] { ("Maps/Desert", "Outdoor"), ("Maps/Forest", "Outdoor"), ("Maps/Lab", "Indoor") })
            LevelManager.levels[key] = new Level { enabled = true, category = category };

        var game = new GameObject("Game");
        game.AddComponent<ToggleCardsMenuHandler>();
        game.AddComponent<ToggleLevelMenuHandler>();
        game.AddComponent<MainMenuHandler>();
        var expandAll = ToggleCardsMenuHandlerPatch.expandAllButton = new GameObject("Expand All");
        expandAll.AddComponent<Button>();
        // Find only succeeds because the card handler's Awake has already built CardMenu/Top.
        expandAll.transform.SetParent(CardMenu.transform.Find("CardMenu/Top"));

        // The plugin's constructor, through BaseUnityPlugin, opens its config file under the
        // working folder before AddComponent calls its Awake.
        new GameObject("BepInEx_Manager").AddComponent<MenuPresetsPlugin>();
        WriteLine("Client-side mods: " + string.Join(", ", Unbound.clientSideMods));
        // One frame runs before the first prompt, so Update-driven behaviours act once even if no
        // command follows.
        Host.RunFrame(0.1f);
        // Ends at end of input, where Ask returns null, or on quit.
        for (string line; (line = Ask()) != null && line != "quit";) Run(line);
    }

    private static string Ask()
    {
        Write("> ");
        return ReadLine()?.Trim();
    }

    private static void Run(string line)
    {
        // For example, toggle Fast|Slow gives toggle and Fast|Slow, and click Save 1 gives click
        // and Save 1. An empty line gives an empty verb and so the default message.
        string verb = line.Split(' ')[0], arg = line.Substring(verb.Length).Trim();
        var open = OpenMenu;
        var keys = new KeyCode[0];
        switch (verb)
        {
            case "cards": case "maps": case "close":
                // close turns both canvases off; cards and maps each open one canvas and close the
                // other.
                CardMenu.SetActive(verb == "cards");
                MapMenu.SetActive(verb == "maps");
                break;
            case "click" when open != null: Click(open, arg); break;
            case "toggle" when open != null: Flip(open, arg); break;
            case "escape": keys = new[] { KeyCode.Escape }; break;
            case "client" when arg is "on" or "off":
                // on marks both menus disabled at once; off clears both.
                ToggleCardsMenuHandler.disabled = ToggleLevelMenuHandler.instance.disabled = arg == "on";
                break;
            case "outside" when arg is "on" or "off": ToggleCardsMenuHandler.menuOpenFromOutside = arg == "on"; break;
            case "show": break;
            // The card menu's search by name, with ToggleCardsCategories' postfix after each card.
            case "search":
                foreach (var key in CardManager.cards.Keys)
                {
                    bool shown = key.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0;
                    // The postfix takes shown by ref and may overturn it; the tests expect search
                    // gun to list Armor as well as Big Gun.
                    ToggleCardsMenuHandlerPatch.ActiveOnSearchPostfix(key, ref shown);
                    if (shown) WriteLine("shown: " + key);
                }
                // Returns before the frames and Show, so no Update runs for search or preview.
                return;
            // The card menu's previews, each built unless Overdrive's prefix defers it.
            case "preview":
                foreach (var kv in CardManager.cards)
                    WriteLine(kv.Key + ": " + (LazyCardMenus.Prefix(kv.Value.cardInfo) ? "built now" : "deferred"));
                return;
            default:
                WriteLine("Unknown command, or no menu open: " + line);
                return;
        }
        // The key is sent only on the first of three frames, so GetKeyDown is true for exactly one
        // frame, like a single press.
        for (int i = 0; i < 3; i++) Host.RunFrame(0.1f, i == 0 ? keys : new KeyCode[0]);
        Show();
    }

    private static void Show()
    {
        var open = OpenMenu;
        if (open == null) WriteLine("No menu is open.");
        else
        {
            // Direct children of Content are category buttons. Elsewhere, a Button or the
            // InputField prints with its label, marked hidden when it or an ancestor is inactive.
            foreach (var item in All(open.transform))
                if (item.parent == Content(open))
                    WriteLine("category " + item.name + ": " + On(item.GetComponentInChildren<Toggle>(true).isOn));
                else if (item.gameObject.GetComponent<Button>() != null || item.name == "InputField")
                    WriteLine(item.name + " [" + Label(item) + "]" + (item.gameObject.activeInHierarchy ? "" : " hidden"));
            if (open == CardMenu)
                foreach (var kv in CardManager.cards) WriteLine("card " + kv.Key + ": " + On(kv.Value.enabled));
            else
                foreach (var obj in ToggleLevelMenuHandler.instance.lvlObjs) WriteLine("map " + obj.name + ": " + Label(obj.transform));
        }
    }

    private static void Click(GameObject menu, string name)
    {
        // Matches the object name or its label, ignoring case, among buttons active in the
        // hierarchy; the first one in depth-first order wins.
        var button = All(menu.transform).Select(t => t.gameObject.GetComponent<Button>()).FirstOrDefault(b =>
            b != null && b.gameObject.activeInHierarchy && new[] { b.name, Label(b.transform) }.Contains(name, StringComparer.OrdinalIgnoreCase));
        if (button == null) WriteLine("No showing button named " + name + ".");
        else button.onClick.Invoke();
    }

    // As a player's click on a category's toggle, a card or a map does.
    private static void Flip(GameObject menu, string key)
    {
        // A category beats a card or map of the same name. Find treats a map key's slash as a
        // path, so Maps/Lab finds no category and reaches the level branch.
        var toggle = Content(menu).Find(key)?.GetComponentInChildren<Toggle>(true);
        // The setter fires onValueChanged, whose listener turns the whole category on or off as a
        // player's click would.
        if (toggle != null) toggle.isOn = !toggle.isOn;
        else if (menu == CardMenu && CardManager.cards.TryGetValue(key, out var card))
        {
            if (card.enabled) CardManager.DisableCard(card.cardInfo, true);
            else CardManager.EnableCard(card.cardInfo, true);
        }
        else if (menu == MapMenu && LevelManager.levels.TryGetValue(key, out var level))
        {
            if (level.enabled) LevelManager.DisableLevel(key, true);
            else LevelManager.EnableLevel(key, true);
            // LevelManager only flips the flag, so the map's label is refreshed here; lvlObjs
            // holds one object per level key, so First finds it.
            ToggleLevelMenuHandler.UpdateVisualsLevelObj(ToggleLevelMenuHandler.instance.lvlObjs.First(o => o.name == key));
        }
        else WriteLine("No category, card or map named " + key + " here.");
    }

    private static Transform Content(GameObject menu) =>
        menu.transform.Find((menu == CardMenu ? "CardMenu" : "MapMenu") + "/Top/Categories/ButtonsScroll/Viewport/Content");

    private static string On(bool on) => on ? "on" : "off";

    private static string Label(Transform item) => item.GetComponentInChildren<TextMeshProUGUI>(true)?.text;

    /// <summary>
    /// Pre-order: the root, then each child's subtree in child order.
    /// </summary>
    private static IEnumerable<Transform> All(Transform root) => new[] { root }.Concat(root.Cast<Transform>().SelectMany(All));
}
