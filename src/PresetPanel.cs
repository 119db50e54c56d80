using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MenuPresets
{
    // A "PRESETS" button beside a menu's amount counter, and a list of slots that each load or save
    // the menu's whole selection, all made of copies of the menu's own category button.
    internal class PresetPanel
    {
        private readonly string kind;
        private readonly Transform menu;
        private readonly Transform search;
        private readonly Func<Transform> expandAll;
        private readonly Func<IEnumerable<KeyValuePair<string, bool>>> read;
        private readonly Action<Func<string, bool>> apply;
        private readonly Func<string> blocked;
        private readonly Action<bool> setOpen;

        private readonly GameObject button;
        private readonly TextMeshProUGUI label;
        private readonly GameObject list;
        private readonly List<TextMeshProUGUI> slotLabels = new List<TextMeshProUGUI>();
        private bool isBlocked;
        private bool expandWasShowing;

        public PresetPanel(string kind, Transform menu, Transform amount, Transform content, GameObject asset,
                           Transform search, Func<Transform> expandAll,
                           Func<IEnumerable<KeyValuePair<string, bool>>> read,
                           Action<Func<string, bool>> apply, Func<string> blocked, Action<bool> setOpen)
        {
            this.kind = kind;
            this.menu = menu;
            this.search = search;
            this.expandAll = expandAll;
            this.read = read;
            this.apply = apply;
            this.blocked = blocked;
            this.setOpen = setOpen;

            button = Copy(asset, amount.parent, "Presets");
            button.transform.SetSiblingIndex(amount.GetSiblingIndex() + 1);
            label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            label.text = "PRESETS";
            button.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (!isBlocked) SetOpen(!list.activeSelf);
            });

            // The list is a copy of the category list, so it lays out the same way, with the
            // category buttons taken out.
            list = UnityEngine.Object.Instantiate(content.gameObject, menu);
            list.name = kind + " Presets";
            foreach (Transform item in list.transform)
                UnityEngine.Object.Destroy(item.gameObject);
            list.SetActive(false);

            for (int i = 1; i <= MenuPresetsPlugin.SlotCount.Value; i++)
            {
                int slot = i;
                var load = Copy(asset, list.transform, "Preset " + slot);
                load.GetComponent<Button>().onClick.AddListener(() => Load(slot));
                slotLabels.Add(load.GetComponentInChildren<TextMeshProUGUI>(true));
                Label(slot);

                var save = Copy(asset, list.transform, "Save " + slot);
                save.GetComponentInChildren<TextMeshProUGUI>(true).text = "SAVE";
                save.GetComponent<Button>().onClick.AddListener(() => Save(slot));
            }
        }

        // False once the menu is gone and took the panel's objects with it.
        public bool Alive => button != null && list != null;

        public void Tick()
        {
            if (!Alive) return;

            // While the menu can't be changed from here, the button says why and does nothing.
            string reason = blocked();
            isBlocked = reason != null;
            label.text = reason ?? "PRESETS";

            if (list.activeSelf && (isBlocked || Input.GetKeyDown(KeyCode.Escape)
                                    || !menu.gameObject.activeInHierarchy))
                SetOpen(false);
        }

        // A copy of the menu's category button without its category toggle.
        private static GameObject Copy(GameObject asset, Transform parent, string name)
        {
            var copy = UnityEngine.Object.Instantiate(asset, parent);
            copy.name = name;
            copy.GetComponentInChildren<Toggle>(true).gameObject.SetActive(false);
            return copy;
        }

        private void SetOpen(bool open)
        {
            // The list covers the search field and the expand-all button, so they hide while it is
            // open. The expand-all button comes back only if it was showing before.
            var expand = expandAll?.Invoke();
            if (open) expandWasShowing = expand != null && expand.gameObject.activeSelf;
            if (search != null) search.gameObject.SetActive(!open);
            if (expand != null) expand.gameObject.SetActive(!open && expandWasShowing);
            setOpen?.Invoke(open);
            list.SetActive(open);
        }

        private void Label(int slot)
        {
            string name = (MenuPresetsPlugin.Instance.NameEntry(kind, slot).Value ?? "").Trim();
            slotLabels[slot - 1].text = (name.Length == 0 ? "PRESET " + slot : name)
                                        + (MenuPresetsPlugin.Instance.DataEntry(kind, slot).Value.Length < 2
                                            ? " (EMPTY)" : "");
        }

        // Stored in the form FirstStart reads: 'E' and the enabled keys, or 'D' and the disabled
        // keys, whichever list is shorter. For example, "D:Big Gun|#category:Red".
        private void Save(int slot)
        {
            var states = read().ToList();
            var on = states.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
            var off = states.Where(kv => !kv.Value).Select(kv => kv.Key).ToList();
            bool listEnabled = on.Count <= off.Count;
            MenuPresetsPlugin.Instance.DataEntry(kind, slot).Value = (listEnabled ? "E:" : "D:")
                + string.Join("|", (listEnabled ? on : off).Select(k => k.Replace("|", "%7C")));
            Label(slot);
            MenuPresetsPlugin.Log.LogInfo(kind + " preset " + slot + " saved: " + on.Count + " of "
                                          + states.Count + " on.");
        }

        private void Load(int slot)
        {
            string data = MenuPresetsPlugin.Instance.DataEntry(kind, slot).Value;
            if (data.Length < 2) return;

            bool listedMeansOn = data[0] == 'E';
            var listed = new HashSet<string>(
                data.Substring(2).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => k.Replace("%7C", "|")));
            apply(key => listed.Contains(key) == listedMeansOn);
            SetOpen(false);
            MenuPresetsPlugin.Log.LogInfo(kind + " preset " + slot + " loaded.");
        }
    }
}
