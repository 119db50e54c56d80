// Stand-in for UnboundLib.dll, with the Toggle Cards and Toggle Levels menus as the plugin finds them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UnboundLib
{
    public static class Unbound
    {
        public static readonly ConfigFile config = new ConfigFile(Path.Combine("BepInEx", "config", "UnboundLib.cfg"));
        public static readonly List<string> clientSideMods = new List<string>();

        public static void RegisterClientSideMod(string GUID) => clientSideMods.Add(GUID);
    }
}

namespace UnboundLib.Utils
{
    public class Card
    {
        public bool enabled;
        public string category;
        public CardInfo cardInfo;
        public ConfigEntry<bool> config;
    }

    public static class CardManager
    {
        public static Dictionary<string, Card> cards = new Dictionary<string, Card>();
        public static List<string> categories = new List<string>();
        private static readonly HashSet<string> inactive = new HashSet<string>();

        public static bool IsCategoryActive(string category) => !inactive.Contains(category);

        public static void EnableCategory(string category) => SetCategory(category, true);
        public static void DisableCategory(string category) => SetCategory(category, false);

        private static void SetCategory(string category, bool on)
        {
            if (on) inactive.Remove(category);
            else inactive.Add(category);
            foreach (var card in cards.Values.Where(c => c.category == category).ToList())
                SetCard(card, on, true);
        }

        public static void EnableCard(CardInfo card, bool saved) => SetCard(cards[card.name], true, saved);
        public static void DisableCard(CardInfo card, bool saved) => SetCard(cards[card.name], false, saved);

        private static void SetCard(Card card, bool on, bool saved)
        {
            card.enabled = on;
            if (saved) card.config.Value = on;
        }
    }

    public class Level
    {
        public bool enabled;
        public string category;
    }

    public static class LevelManager
    {
        public static SortedDictionary<string, Level> levels = new SortedDictionary<string, Level>();

        // Levels are kept in memory only here.
        public static void EnableLevel(string level, bool saved) => levels[level].enabled = true;
        public static void DisableLevel(string level, bool saved) => levels[level].enabled = false;
    }
}

namespace UnboundLib.Utils.UI
{
    internal static class Menu
    {
        internal const string Content = "/Top/Categories/ButtonsScroll/Viewport/Content";

        // The child at path, making each missing object on the way.
        internal static Transform Child(Transform parent, string path)
        {
            foreach (var part in path.Split('/'))
                parent = parent.Find(part) ?? New(part, parent);
            return parent;
        }

        internal static Transform New(string name, Transform parent)
        {
            var made = new GameObject(name).transform;
            made.SetParent(parent);
            return made;
        }

        internal static GameObject CategoryButton()
        {
            var asset = new GameObject("CategoryButton");
            asset.AddComponent<Button>();
            Child(asset.transform, "Text (TMP)").gameObject.AddComponent<TextMeshProUGUI>();
            Child(asset.transform, "Toggle").gameObject.AddComponent<Toggle>();
            return asset;
        }

        // A closed menu with a category button for each category, whose toggle turns it on or off.
        internal static GameObject Build(string root, string amount, GameObject asset, IEnumerable<string> categories,
                                         Func<string, bool> active, Action<string, bool> set)
        {
            var canvas = new GameObject(root + "Canvas");
            Child(canvas.transform, root + "/Top/" + amount);
            Child(canvas.transform, root + "/Top/InputField");
            var content = Child(canvas.transform, root + Content);
            foreach (var category in categories)
            {
                var button = UnityEngine.Object.Instantiate(asset, content);
                button.name = category;
                button.GetComponentInChildren<TextMeshProUGUI>(true).text = category;
                var toggle = button.GetComponentInChildren<Toggle>(true);
                toggle.isOn = active(category);
                toggle.onValueChanged.AddListener(on => set(category, on));
            }
            canvas.SetActive(false);
            return canvas;
        }
    }

    public class ToggleCardsMenuHandler : MonoBehaviour
    {
        public static ToggleCardsMenuHandler instance;
        public static GameObject cardMenuCanvas;
        public static bool menuOpenFromOutside;
        public static bool disabled;
        public static bool disableEscapeButton;
        private GameObject categoryButtonAsset;

        private void Awake()
        {
            instance = this;
            categoryButtonAsset = Menu.CategoryButton();
            cardMenuCanvas = Menu.Build("CardMenu", "CardAmount", categoryButtonAsset, CardManager.categories,
                CardManager.IsCategoryActive, (category, on) =>
                {
                    if (on) CardManager.EnableCategory(category);
                    else CardManager.DisableCategory(category);
                });
        }

        private void Update()
        {
            if (!disableEscapeButton && Input.GetKeyDown(KeyCode.Escape)) cardMenuCanvas.SetActive(false);
        }

        public static void RestoreCardToggleVisuals()
        {
            foreach (Transform item in cardMenuCanvas.transform.Find("CardMenu" + Menu.Content))
                item.GetComponentInChildren<Toggle>(true).SetIsOnWithoutNotify(CardManager.IsCategoryActive(item.name));
        }
    }

    public class ToggleLevelMenuHandler : MonoBehaviour
    {
        public static ToggleLevelMenuHandler instance;
        public GameObject mapMenuCanvas;
        private GameObject categoryButton;
        public bool disabled;
        public List<GameObject> lvlObjs = new List<GameObject>();

        private void Awake()
        {
            instance = this;
            var levels = LevelManager.levels;
            categoryButton = Menu.CategoryButton();
            // A map category shows as on while any of its maps is on.
            mapMenuCanvas = Menu.Build("MapMenu", "MapAmount", categoryButton,
                levels.Values.Select(l => l.category).Distinct(),
                category => levels.Values.Any(l => l.category == category && l.enabled), (category, on) =>
                {
                    foreach (var level in levels.Values.Where(l => l.category == category)) level.enabled = on;
                    lvlObjs.ForEach(UpdateVisualsLevelObj);
                });
            var maps = Menu.Child(mapMenuCanvas.transform, "MapMenu/Maps");
            foreach (var key in levels.Keys)
            {
                var obj = Menu.New(key, maps).gameObject;
                obj.AddComponent<TextMeshProUGUI>();
                lvlObjs.Add(obj);
                UpdateVisualsLevelObj(obj);
            }
        }

        public static void UpdateVisualsLevelObj(GameObject obj) =>
            obj.GetComponent<TextMeshProUGUI>().text = LevelManager.levels[obj.name].enabled ? "on" : "off";
    }
}
