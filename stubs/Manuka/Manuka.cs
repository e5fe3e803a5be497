// Stand-in for the other avatar mod (its LocalAvatarSwap assembly): its wardrobe choice, the
// choices other players announced, its lobby previews, and one rig record per player wearing its
// avatar. It swaps no model; it keeps the records that its real counterpart keeps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using CellMenu;
using Player;
using SNetwork;
using UnityEngine;

namespace LocalAvatarSwap
{
    [BepInPlugin("local.gtfo.manuka.avatar", "MANUKA Avatar Replacement", "1.0.0")]
    public sealed class ManukaPlugin : BasePlugin
    {
        public override void Load() => AddComponent<Driver>();
    }

    public static class ManukaOutfit
    {
        public static bool Chosen { get; private set; }
        public static readonly Dictionary<ulong, bool> remote = new();
        public static readonly Dictionary<ulong, GameObject> previews = new();

        // Kept out of line so a Harmony prefix on them always runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Choose(bool chosen)
        {
            Chosen = chosen;
            Console.Out.WriteLine("MANUKA_CHOOSE " + chosen);
        }

        /// <summary>A player's announcement: [1, outfit, 1 chosen / 0 not]; anything else is ignored.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Receive(ulong sender, byte[] payload)
        {
            if (payload == null || payload.Length != 3 || payload[0] != 1 || payload[2] > 1) return;
            remote[sender] = payload[2] == 1;
        }

        /// <summary>A bot wears what the session master chose.</summary>
        internal static bool Wears(SNet_Player player)
        {
            if (player == null) return false;
            if (player.IsLocal) return Chosen;
            if (player.IsBot) return SNet.Master != null && !SNet.Master.IsBot && Wears(SNet.Master);
            return remote.TryGetValue(player.Lookup, out var chosen) && chosen;
        }
    }

    public sealed class Driver : MonoBehaviour
    {
        public sealed class Rig
        {
            public SNet_Player NetworkOwner;
            public GameObject RenderRoot;
        }

        public static Driver Instance;
        internal readonly List<Rig> rigs = new();

        /// <summary>Each frame: drops records of players who no longer wear the avatar, adds the missing ones.</summary>
        public void Update()
        {
            Instance = this;
            rigs.RemoveAll(r => !r.RenderRoot || !ManukaOutfit.Wears(r.NetworkOwner));
            var models = new List<(SNet_Player, GameObject)>();
            foreach (var agent in PlayerManager.PlayerAgentsInLevel?.ToArray() ?? Array.Empty<PlayerAgent>())
                if (agent && agent.RigSwitch?.m_data != null) models.Add((agent.Owner, agent.RigSwitch.m_data.m_rootObject));
            var page = CM_PageLoadout.Current;
            foreach (var bar in page ? page.m_playerLobbyBars.ToArray() : Array.Empty<CM_PlayerLobbyBar>())
            {
                if (!bar || !bar.m_playerModel || !ManukaOutfit.Wears(bar.m_player)) continue;
                models.Add((bar.m_player, bar.m_playerModel));
                ManukaOutfit.previews[bar.m_player.Lookup] = bar.m_playerModel;
            }
            foreach (var (owner, root) in models)
                if (root && ManukaOutfit.Wears(owner) && !rigs.Any(r => r.RenderRoot == root))
                    rigs.Add(new Rig { NetworkOwner = owner, RenderRoot = root });
        }

        public void RestoreRoot(GameObject root) => rigs.RemoveAll(r => r.RenderRoot == root);

        public string Describe() =>
            "manuka chosen=" + ManukaOutfit.Chosen + " previews=" + ManukaOutfit.previews.Count +
            " rigs=" + string.Join(",", rigs.Select(r => r.NetworkOwner.Lookup + ":" + r.RenderRoot.name));
    }
}
