// Stand-in for the optional mods ToggleCardsCategories and Overdrive, which the plugin patches.
using System.Collections.Generic;
using UnboundLib.Utils;
using UnityEngine;

namespace ToggleCardsCategories
{
    // Card mods' components implement this to put their card in a sub-category.
    public interface IToggleCardCategory { }
}

namespace ToggleCardsCategories.Patches
{
    public static class ToggleCardsMenuHandlerPatch
    {
        public static GameObject expandAllButton;
        // The sub-categories of each card category that has any.
        public static readonly Dictionary<string, List<string>> subCategories = new Dictionary<string, List<string>>();

        // After the card menu's search: a card in a sub-category of its category keeps showing.
        public static void ActiveOnSearchPostfix(string cardName, ref bool __result)
        {
            var card = CardManager.cards[cardName];
            if (subCategories[card.category].Count > 0 && card.cardInfo.gameObject.GetComponent<IToggleCardCategory>() != null)
                __result = true;
        }
    }
}

namespace Overdrive
{
    public static class LazyCardMenus
    {
        public static readonly List<CardInfo> deferred = new List<CardInfo>();

        // A prefix on building a card's preview: it is deferred until the card is first shown.
        public static bool Prefix(CardInfo cardInfo)
        {
            deferred.Add(cardInfo);
            return false;
        }
    }
}
