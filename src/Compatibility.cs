/*
 * Keeps selections made through a LocalAvatarSwap wardrobe type, found by reflection, and Sutera
 * selections from both applying to the same player. Initialize patches that type's Choose and
 * Receive methods with prefixes that clear the matching Sutera selection. OnSelectingSutera and
 * OnRemoteSutera work the other way: they clear that type's selection state and restore the rigs
 * its Driver holds for the player. The ownSelection flag marks the Choose call this class makes
 * itself. When the type is not found, nothing is patched and the outward entry points return
 * early.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SNetwork;
using UnityEngine;

namespace LocalSuteraSwap;

internal static class Compatibility
{
    private const BindingFlags Static =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    private const BindingFlags Instance =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Stays null when the type is absent; OnSelectingSutera and OnRemoteSutera check it, and
    /// ReleaseOther relies on manukaDriver staying null too.
    /// </summary>
    private static Type manukaOutfit;
    private static Type manukaDriver;
    /// <summary>
    /// True only while OnSelectingSutera is inside its own Choose call, so ManukaChoice can tell
    /// that call apart from others.
    /// </summary>
    private static bool ownSelection;

    internal static void Initialize(Harmony harmony)
    {
        // Every loaded assembly is searched, and the first match is used; GetType with
        // throwOnError false returns null instead of throwing for assemblies that lack the type.
        manukaOutfit = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType("LocalAvatarSwap.ManukaOutfit", false))
            .FirstOrDefault(t => t != null);
        if (manukaOutfit == null)
        {
            return;
        }
        // The Driver type is looked up only in the assembly that defines the outfit type.
        manukaDriver = manukaOutfit.Assembly.GetType("LocalAvatarSwap.Driver");

        // Both prefixes return void, so the patched methods always run after them.
        harmony.Patch(
            manukaOutfit.GetMethod("Choose", Static),
            prefix: new HarmonyMethod(typeof(Compatibility), nameof(ManukaChoice)));
        harmony.Patch(
            manukaOutfit.GetMethod("Receive", Static),
            prefix: new HarmonyMethod(typeof(Compatibility), nameof(ManukaReceive)));
        Plugin.Logger.LogInfo(
            "SUTERA_COEXIST MANUKA wardrobe compatibility installed; " +
            "independent player selections remain.");
    }

    /// <summary>
    /// Harmony binds __0 to the patched method's first argument. Only a true argument that does not
    /// come from this class's own call clears the local Sutera choice.
    /// </summary>
    private static void ManukaChoice(bool __0)
    {
        if (__0 && !ownSelection)
        {
            SuteraOutfit.ClearLocalForManuka();
        }
    }

    private static void ManukaReceive(ulong __0, byte[] __1)
    {
        // Only a three-byte payload whose first and third bytes are both 1 clears the Sutera
        // choice for the lookup in __0; null, other lengths and other values leave it alone.
        if (__1 != null && __1.Length == 3 && __1[0] == 1 && __1[2] == 1)
        {
            SuteraOutfit.ClearRemoteForManuka(__0);
        }
    }

    internal static void OnSelectingSutera()
    {
        if (manukaOutfit == null || ownSelection)
        {
            return;
        }
        // Set before Choose is invoked so ManukaChoice ignores that call; the finally block resets
        // it even when a reflection call throws.
        ownSelection = true;
        try
        {
            var value = manukaOutfit.GetField("previews", Static).GetValue(null);
            // A previews value that is not an IDictionary is left untouched.
            if (value is IDictionary previews)
            {
                previews.Clear();
            }
            var local = SNet.LocalPlayer;
            if (local != null)
            {
                ReleaseOther(local.Lookup);
            }
            // Invoked with false, which ManukaChoice would not act on even without the flag.
            manukaOutfit.GetMethod("Choose", Static).Invoke(null, new object[] { false });
        }
        finally
        {
            ownSelection = false;
        }
    }

    internal static void OnRemoteSutera(ulong lookup)
    {
        if (manukaOutfit == null)
        {
            return;
        }
        var value = manukaOutfit.GetField("remote", Static).GetValue(null);
        if (value is IDictionary remote)
        {
            // The player is marked false in that type's remote dictionary before their rigs on its
            // Driver are restored.
            remote[lookup] = false;
        }
        ReleaseOther(lookup);
    }

    /// <summary>
    /// A null owner never matches. A bot also matches the session master's lookup, so releasing the
    /// master also releases rigs owned by bots.
    /// </summary>
    private static bool Includes(SNet_Player owner, ulong lookup)
    {
        if (owner == null)
        {
            return false;
        }
        if (owner.Lookup == lookup)
        {
            return true;
        }
        var master = SNet.Master;
        return owner.IsBot && master != null && master.Lookup == lookup;
    }

    internal static void ReleaseSutera(ulong lookup)
    {
        var driver = Driver.Instance;
        // Returns when no Driver has run Update yet, or when the Unity object has been destroyed
        // (implicit bool check).
        if (!driver)
        {
            return;
        }
        var rigs = typeof(Driver)
            .GetField("rigs", Instance)
            .GetValue(driver) as IEnumerable;
        // Roots are gathered first because RestoreRoot removes entries from rigs, and doing that
        // inside the foreach would modify the list being enumerated.
        var roots = new System.Collections.Generic.List<GameObject>();
        foreach (Rig rig in rigs)
        {
            if (Includes(rig.NetworkOwner, lookup) && rig.RenderRoot)
            {
                roots.Add(rig.RenderRoot);
            }
        }
        foreach (var root in roots)
        {
            driver.RestoreRoot(root);
        }
    }

    private static void ReleaseOther(ulong lookup)
    {
        var instanceField = manukaDriver?.GetField("Instance", Static);
        var driver = instanceField?.GetValue(null);
        if (driver == null)
        {
            return;
        }
        // Same pattern as ReleaseSutera, but the rig fields are read by name because the rig type
        // is only known at run time.
        var rigs = manukaDriver.GetField("rigs", Instance).GetValue(driver) as IEnumerable;
        var roots = new System.Collections.Generic.List<GameObject>();
        foreach (var item in rigs)
        {
            var type = item.GetType();
            var owner = type.GetField("NetworkOwner", Instance).GetValue(item)
                as SNet_Player;
            var root = type.GetField("RenderRoot", Instance).GetValue(item) as GameObject;
            if (Includes(owner, lookup) && root)
            {
                roots.Add(root);
            }
        }

        // RestoreRoot is resolved once and then invoked for each gathered root, after enumeration
        // has finished.
        var restore = manukaDriver.GetMethod("RestoreRoot", Instance);
        foreach (var root in roots)
        {
            restore.Invoke(driver, new object[] { root });
        }
    }
}
