using System.Collections.Generic;
using BepInEx.Configuration;
using CellMenu;
using GTFO.API;
using HarmonyLib;
using SNetwork;
using UnityEngine;

namespace LocalSuteraSwap;

/// <summary>
/// The wardrobe and its sync between players. The local choice starts chosen with SelectedOutfit;
/// every player's choice travels as the three bytes [1, outfit, 1 chosen / 0 not], the same form
/// the other avatar mod sends.
/// </summary>
internal static class SuteraOutfit
{
    private const string OutfitEvent = "SUTERA_OUTFIT";
    private static readonly Dictionary<ulong, int> remote = new();
    private static readonly List<CM_Item> cards = new();
    private static bool chosen;
    private static bool announcedChosen;
    private static int announcedIndex;

    /// <summary>
    /// Runs last in Plugin.Load. The choice already in the config counts as announced, so only
    /// later changes are sent.
    /// </summary>
    internal static void Initialize(ConfigFile config)
    {
        remote.Clear();
        cards.Clear();
        chosen = true;
        announcedChosen = chosen;
        announcedIndex = Plugin.OutfitIndex.Value;
        Compatibility.Initialize(new Harmony("local.gtfo.nailong.avatar"));
        NetworkAPI.RegisterFreeSizedEvent(OutfitEvent, Receive);
    }

    /// <summary>
    /// Once a second from Driver: makes the wardrobe cards when they are missing, and announces a
    /// changed choice before the rigs are rescanned.
    /// </summary>
    internal static void Tick()
    {
        MakeCards();
        var index = Plugin.OutfitIndex.Value;
        if (!OutfitSelection.Changed(announcedChosen, announcedIndex, chosen, index))
        {
            return;
        }
        announcedChosen = chosen;
        announcedIndex = index;
        NetworkAPI.InvokeFreeSizedEvent(OutfitEvent, new byte[] { 1, (byte)index, (byte)(chosen ? 1 : 0) });
        if (chosen)
        {
            Compatibility.OnSelectingSutera();
        }
        Driver.Instance.RefreshOutfit();
    }

    /// <summary>
    /// -1 means no avatar. A bot wears the session master's outfit.
    /// </summary>
    internal static int OutfitOf(SNet_Player player)
    {
        if (player == null)
        {
            return -1;
        }
        if (player.IsLocal)
        {
            return chosen ? Plugin.OutfitIndex.Value : -1;
        }
        if (player.IsBot)
        {
            var master = SNet.Master;
            return master != null && !master.IsBot ? OutfitOf(master) : -1;
        }
        return remote.TryGetValue(player.Lookup, out var outfit) ? outfit : -1;
    }

    internal static bool ShouldUse(SNet_Player owner, GameObject root) => OutfitOf(owner) >= 0;

    internal static void ClearLocalForManuka()
    {
        chosen = false;
    }

    internal static void ClearRemoteForManuka(ulong lookup)
    {
        remote.Remove(lookup);
        Compatibility.ReleaseSutera(lookup);
    }

    /// <summary>
    /// Only the three-byte form counts; any other payload changes nothing.
    /// </summary>
    private static void Receive(ulong sender, byte[] payload)
    {
        if (payload == null || payload.Length != 3 || payload[0] != 1 || payload[2] > 1)
        {
            return;
        }
        if (payload[2] == 1)
        {
            remote[sender] = payload[1];
            Compatibility.OnRemoteSutera(sender);
        }
        else
        {
            remote.Remove(sender);
            Compatibility.ReleaseSutera(sender);
        }
        if (Driver.Instance)
        {
            Driver.Instance.RefreshOutfit();
        }
    }

    /// <summary>
    /// One card per outfit on the lobby loadout page while it is up. The cards are made again when
    /// the page rebuilt itself and took any of them with it.
    /// </summary>
    private static void MakeCards()
    {
        var page = CM_PageLoadout.Current;
        if (!page || !page.gameObject.activeInHierarchy || (cards.Count > 0 && cards.TrueForAll(Interop.Exists)))
        {
            return;
        }
        foreach (var card in cards)
        {
            if (card)
            {
                Object.Destroy(card.gameObject);
            }
        }
        cards.Clear();
        for (var index = 0; index < Plugin.OutfitFiles.Length; index++)
        {
            var card = new GameObject("SUTERA_Wardrobe_" + Plugin.OutfitLabels[index]).AddComponent<CM_Item>();
            card.transform.SetParent(page.transform, false);
            card.ID = index;
            card.SetText(Plugin.OutfitLabels[index] + " - " + Plugin.OutfitDescriptions[index]);
            card.OnBtnPressCallback = Interop.ToAction<int>(Choose);
            cards.Add(card);
        }
    }

    /// <summary>
    /// A card's press: writes SelectedOutfit and chooses it; the next Tick announces it.
    /// </summary>
    private static void Choose(int outfit)
    {
        Plugin.OutfitIndex.Value = outfit;
        chosen = true;
        Plugin.Logger.LogInfo("SUTERA_WARDROBE selected=" + Plugin.OutfitLabels[outfit]);
    }
}
