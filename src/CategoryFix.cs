/*
 * Patches two other mods at runtime with Harmony, but only when the ToggleCardsCategories
 * interface type can be found by name. Apply looks up each target method by name, then attaches a
 * prefix to Overdrive's lazy-menu prefix and a finalizer to the search postfix. If either patch
 * fails, it logs a warning instead of throwing. Each counter lets its helper log only on first
 * use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MenuPresets
{
    // Works around two things when ToggleCardsCategories is loaded:
    //
    // - Overdrive's lazy card-menu prefix is skipped for cards that carry a
    //   ToggleCardsCategories sub-category component, so their previews are built
    //   right away.
    // - A KeyNotFoundException from ToggleCardsCategories' search postfix (a card
    //   category without sub-categories) is swallowed, so the cards stay showing.
    internal static class CategoryFix
    {
        /// <summary>
        /// Set in Apply before any patch is installed, so HasTag never sees it null.
        /// </summary>
        private static Type tagType;
        /// <summary>
        /// Post-incremented in the checks below, so only the call that finds it at zero logs.
        /// </summary>
        private static int built;
        private static int kept;

        internal static void Apply(Harmony harmony, ManualLogSource log)
        {
            tagType = AccessTools.TypeByName("ToggleCardsCategories.IToggleCardCategory");
            if (tagType == null) return;

            try
            {
                var lazyPrefix = AccessTools.Method(
                    AccessTools.TypeByName("Overdrive.LazyCardMenus"), "Prefix");
                if (lazyPrefix != null)
                {
                    harmony.Patch(lazyPrefix, prefix: new HarmonyMethod(
                        typeof(CategoryFix), nameof(BuildTaggedNow)));
                    log.LogInfo(
                        "Overdrive found: cards with a Toggle Cards sub-category (like RSC's) get "
                        + "their preview built right away.");
                }
            }
            catch (Exception e)
            {
                log.LogWarning("Could not adjust Overdrive's card previews: " + e.Message);
            }

            try
            {
                var onSearch = AccessTools.Method(
                    AccessTools.TypeByName(
                        "ToggleCardsCategories.Patches.ToggleCardsMenuHandlerPatch"),
                    "ActiveOnSearchPostfix");
                if (onSearch != null)
                    harmony.Patch(onSearch, finalizer: new HarmonyMethod(
                        typeof(CategoryFix), nameof(KeepCardsShowing)));
            }
            catch (Exception e)
            {
                log.LogWarning("Could not guard ToggleCardsCategories' search: " + e.Message);
            }
        }

        /// <summary>
        /// Runs before Overdrive's prefix. Returning false skips that prefix, and __result = true
        /// makes it return true, which for a Harmony prefix lets the game's original method run.
        /// For a null card or one without the tag, it returns true and Overdrive's prefix runs
        /// normally.
        /// </summary>
        private static bool BuildTaggedNow(CardInfo cardInfo, ref bool __result)
        {
            if (cardInfo == null || !HasTag(cardInfo.gameObject)) return true;

            __result = true;
            if (built++ == 0)
                MenuPresetsPlugin.Log.LogInfo(
                    "Building sub-category card previews up front for ToggleCardsCategories.");
            return false;
        }

        /// <summary>
        /// Only components on this object itself are checked, not its children. Null entries in the
        /// list are skipped.
        /// </summary>
        private static bool HasTag(GameObject go)
        {
            foreach (var c in go.GetComponents<Component>())
                if (c != null && tagType.IsInstanceOfType(c)) return true;
            return false;
        }

        /// <summary>
        /// Harmony finalizer. Returning the exception rethrows it, and returning null swallows it.
        /// Anything that isn't a KeyNotFoundException passes through unchanged, including null when
        /// the postfix finished without error.
        /// </summary>
        private static Exception KeepCardsShowing(Exception __exception)
        {
            if (!(__exception is KeyNotFoundException)) return __exception;

            if (kept++ == 0)
                MenuPresetsPlugin.Log.LogWarning(
                    "ToggleCardsCategories has no sub-categories for this card category; "
                    + "showing its cards anyway.");
            return null;
        }
    }
}
