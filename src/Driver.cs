/*
 * Replaces player models with loaded avatar rigs and keeps them in step with game state. Update
 * polls hotkeys, once a second ticks the outfit state and handles a reload request file, drops
 * rigs that no longer qualify on every frame, then at most once a second scans level players and
 * lobby bars and calls Attach for each selected outfit. Attach loads AvatarData per outfit into
 * datas and creates Rig objects in rigs, and LateUpdate animates those rigs and collects timing
 * statistics. Setting nextScan to zero forces the scan on the next Update, and EquipmentSettlement
 * briefly holds back reattachment after RestoreRoot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Agents;
using Player;
using SNetwork;
using UnityEngine;

namespace LocalSuteraSwap;

public sealed class Driver(System.IntPtr p) : MonoBehaviour(p)
{
    /// <summary>
    /// Reassigned on every Update and read by Compatibility.ReleaseSutera, so it stays null until
    /// the first Update runs.
    /// </summary>
    internal static Driver Instance;
    private float nextScan;
    /// <summary>
    /// Set when a scan throws. It blocks every later scan until a reload request clears it, while
    /// rigs that are already attached keep animating.
    /// </summary>
    private bool failed;
    private float nextConfig;
    /// <summary>
    /// Loaded data keyed by outfit number. Every rig of that outfit uses it, and it is disposed
    /// only on reload, resource expiry or destroy.
    /// </summary>
    private readonly Dictionary<int, AvatarData> datas = new();
    private readonly List<Rig> rigs = new();
    /// <summary>
    /// Maps an animator instance ID to the unscaled time before which a failed attachment is not
    /// retried.
    /// </summary>
    private readonly Dictionary<int, float> rejected = new();
    private readonly AttachmentBudget attachmentBudget = new();
    private readonly EquipmentSettlement equipmentSettlement = new();
    private bool gameplayView;
    private float performanceAt;
    private int performanceFrames;
    private double animationMilliseconds;
    private double fpsAnimationMilliseconds;
    private double fpsAnimationMaximum;
    private int fpsAnimationSamples;
    /// <summary>
    /// Starting at 30 delays the first first-person cost report until 30 seconds of unscaled time
    /// have passed.
    /// </summary>
    private float nextFpsReport = 30f;
    private long updateAllocated;
    private long animationAllocated;
    private float worstFrame;
    private double worstUpdate;
    private double worstDiscovery;
    private double previousUpdate;
    /// <summary>
    /// Collection counts at the last performance report, so each report logs the collections made
    /// since the previous one.
    /// </summary>
    private int previousGc0;
    private int previousGc1;
    private int previousGc2;
    private PlayerAgent[] cachedPlayers = Array.Empty<PlayerAgent>();
    private CellMenu.CM_PlayerLobbyBar[] cachedLobby =
        Array.Empty<CellMenu.CM_PlayerLobbyBar>();

    /// <summary>
    /// Drops every rig that renders into root so the game's own model shows again. With
    /// waitForEquipment, reattaching to that root waits 0.1 seconds; without it, any pending wait
    /// is cancelled. The loop runs backwards so RemoveAt does not skip the next entry.
    /// </summary>
    internal void RestoreRoot(GameObject root, bool waitForEquipment = true)
    {
        if (waitForEquipment)
        {
            equipmentSettlement.Changed(root.GetInstanceID(), Time.unscaledTime);
        }
        else
        {
            equipmentSettlement.Selected(root.GetInstanceID());
        }
        // Forces a scan on the next Update so the root can be reattached once it has settled.
        nextScan = 0f;
        for (var index = rigs.Count - 1; index >= 0; index--)
        {
            if (rigs[index].RenderRoot == root)
            {
                Plugin.Logger.LogDebug(
                    "AVATAR_REMOVE reason=native-equip arms=" + rigs[index].Arms);
                rigs[index].Dispose();
                rigs.RemoveAt(index);
            }
        }
    }

    internal void RefreshOutfit()
    {
        nextScan = 0f;
    }

    public void Update()
    {
        var started = Stopwatch.GetTimestamp();
        var allocated = GC.GetAllocatedBytesForCurrentThread();
        try
        {
            UpdateCore();
        }
        finally
        {
            // Converts Stopwatch ticks to milliseconds; for example, 25,000 ticks at a frequency
            // of 10,000,000 gives 2.5 ms. Because this sits in finally, time and allocation are
            // recorded even when UpdateCore throws.
            previousUpdate = (Stopwatch.GetTimestamp() - started) * 1000d /
                             Stopwatch.Frequency;
            worstUpdate = Math.Max(worstUpdate, previousUpdate);
            updateAllocated += GC.GetAllocatedBytesForCurrentThread() - allocated;
        }
    }

    private void UpdateCore()
    {
        Hotkeys.Poll();
        Instance = this;
        // Runs at most once per second of unscaled time, independently of the scan throttle.
        if (Time.unscaledTime >= nextConfig)
        {
            nextConfig = Time.unscaledTime + 1f;
            SuteraOutfit.Tick();
            var reload = Path.Combine(Plugin.Folder, "reload.request");
            if (File.Exists(reload))
            {
                // The file is deleted before the reset so that one request triggers one reset.
                // Clearing failed lets scanning resume after a load error.
                File.Delete(reload);
                foreach (var rig in rigs)
                {
                    rig.Dispose();
                }
                rigs.Clear();
                rejected.Clear();
                foreach (var data in datas.Values)
                {
                    data.Dispose();
                }
                datas.Clear();
                failed = false;
                Plugin.Logger.LogInfo(
                    "Avatar resources reset for live diagnostic reload.");
            }
        }
        if (Hotkeys.Pressed(KeyCode.F7))
        {
            // Turning replacement off makes the pruning loop below dispose every rig on this same
            // frame.
            Plugin.Enabled.Value = !Plugin.Enabled.Value;
            Plugin.Logger.LogInfo("Replacement enabled: " + Plugin.Enabled.Value);
        }
        if (Hotkeys.Pressed(KeyCode.F4))
        {
            Plugin.SecondaryMotion.Value = !Plugin.SecondaryMotion.Value;
            Plugin.Logger.LogInfo(
                "SUTERA_SECONDARY_MOTION enabled=" + Plugin.SecondaryMotion.Value);
        }
        if (Hotkeys.Pressed(KeyCode.F6))
        {
            Plugin.UseLilToon.Value = !Plugin.UseLilToon.Value;
            // Rigs and backoff entries are dropped and a scan is forced so each rig is rebuilt
            // under the new setting; cached datas are kept.
            foreach (var rig in rigs)
            {
                rig.Dispose();
            }
            rigs.Clear();
            rejected.Clear();
            nextScan = 0f;
            Plugin.Logger.LogInfo("SUTERA_LILTOON enabled=" + Plugin.UseLilToon.Value);
        }
        if (Hotkeys.Pressed(KeyCode.F5))
        {
            Plugin.StockingDetails.Value = !Plugin.StockingDetails.Value;
            Plugin.Logger.LogInfo(
                "Stocking fabric sheen: " + Plugin.StockingDetails.Value);
        }
        if (Hotkeys.Pressed(KeyCode.F9))
        {
            Plugin.FirstPerson.Value = !Plugin.FirstPerson.Value;
            nextScan = 0f;
            Plugin.Logger.LogInfo(
                "First person global switch: " + Plugin.FirstPerson.Value +
                "; per-outfit settings preserved.");
        }
        if (Hotkeys.Pressed(KeyCode.F8))
        {
            // The file name is stamped to the second, and diagnostics run for each rig through
            // DiagnoseSafely so one failure does not stop the rest.
            var output = Path.Combine(Plugin.Folder,
                "in-game-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
            ScreenCapture.CaptureScreenshot(output);
            Plugin.Logger.LogInfo("Screenshot requested: " + output);
            foreach (var rig in rigs)
                DiagnoseSafely(rig);
        }
        // Runs every frame. It removes invalid rigs, all rigs while replacement is off,
        // remote-owned rigs when AllPlayers is off (a rig with no Owner is kept by that clause),
        // and arms rigs when first person is off globally or for their outfit.
        for (var index = rigs.Count - 1; index >= 0; index--)
        {
            if (!rigs[index].Valid || !Plugin.Enabled.Value ||
                (!Plugin.AllPlayers.Value && rigs[index].Owner &&
                 !rigs[index].Owner.IsLocallyOwned) ||
                (rigs[index].Arms && (!Plugin.FirstPerson.Value ||
                 !Plugin.OutfitUsesFirstPerson(rigs[index].Outfit))))
            {
                Plugin.Logger.LogDebug(
                    "AVATAR_REMOVE reason=invalid-or-disabled arms=" +
                    rigs[index].Arms);
                rigs[index].Dispose();
                rigs.RemoveAt(index);
            }
        }

        // Everything below is the throttled scan: it is skipped while disabled or failed, and
        // otherwise runs at most once per second unless nextScan was reset to zero.
        if (!Plugin.Enabled.Value || failed || Time.unscaledTime < nextScan)
        {
            return;
        }
        nextScan = Time.unscaledTime + 1f;
        try
        {
            gameplayView = false;
            // gameplayView is true only when an active, enabled camera named FPSLookCamera exists;
            // arms rigs are kept and created only then.
            foreach (var camera in Camera.allCameras)
            {
                if (camera && camera.isActiveAndEnabled &&
                    camera.gameObject.activeInHierarchy &&
                    camera.name == "FPSLookCamera")
                {
                    gameplayView = true;
                    break;
                }
            }
            for (var index = rigs.Count - 1; index >= 0; index--)
            {
                if (rigs[index].Arms && !gameplayView)
                {
                    Plugin.Logger.LogDebug(
                        "AVATAR_REMOVE reason=no-gameplay-camera");
                    rigs[index].Dispose();
                    rigs.RemoveAt(index);
                }
            }
            for (var index = rigs.Count - 1; index >= 0; index--)
            {
                if (!SuteraOutfit.ShouldUse(
                        rigs[index].NetworkOwner, rigs[index].RenderRoot))
                {
                    rigs[index].Dispose();
                    rigs.RemoveAt(index);
                }
            }

            var expired = false;
            // If any cached data reports its shared resources gone, every rig and every data entry
            // is discarded together. The scan below then loads data again on demand.
            foreach (var data in datas.Values)
            {
                if (!data.SharedResourcesAlive)
                {
                    expired = true;
                    break;
                }
            }
            if (expired)
            {
                foreach (var rig in rigs)
                {
                    rig.Dispose();
                }
                rigs.Clear();
                rejected.Clear();
                foreach (var data in datas.Values)
                {
                    data.Dispose();
                }
                datas.Clear();
                Plugin.Logger.LogWarning(
                    "AVATAR_RESOURCE_RECOVERY cached Unity assets expired; " +
                    "reload on next selected player.");
            }

            // The discovery timing covers only taking the player and lobby snapshots.
            var started = Stopwatch.GetTimestamp();
            var ilPlayers = PlayerManager.PlayerAgentsInLevel;
            // Both lists are copied to arrays so the loops below iterate a stable snapshot.
            cachedPlayers = ilPlayers != null
                ? ilPlayers.ToArray()
                : Array.Empty<PlayerAgent>();
            var page = CellMenu.CM_PageLoadout.Current;
            var lobbyBars = page ? page.m_playerLobbyBars : null;
            cachedLobby = lobbyBars != null ? lobbyBars.ToArray() : Array.Empty<CellMenu.CM_PlayerLobbyBar>();
            worstDiscovery = Math.Max(
                worstDiscovery,
                (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency);
            foreach (var player in cachedPlayers)
            {
                if (!player || (!Plugin.AllPlayers.Value && !player.IsLocallyOwned))
                {
                    continue;
                }
                // Prefers the rig switch root and falls back to the sync model's object. A null
                // root makes Attach return without work.
                var bodyRoot = player.RigSwitch != null && player.RigSwitch.m_data != null
                    ? player.RigSwitch.m_data.m_rootObject
                    : player.PlayerSyncModel ? player.PlayerSyncModel.gameObject : null;
                var outfit = SuteraOutfit.OutfitOf(player.Owner);
                // A negative outfit means this player has no selection, so nothing is attached.
                if (outfit < 0)
                {
                    continue;
                }
                Attach(player, player.AnimatorBody, false, bodyRoot, player.Owner, outfit);
                // An arms rig is added only for the local player, in gameplay view, with first
                // person enabled both globally and for this outfit.
                if (gameplayView && player.IsLocallyOwned && Plugin.FirstPerson.Value &&
                    Plugin.OutfitUsesFirstPerson(outfit))
                {
                    var holder = player.FPItemHolder;
                    var arms = holder ? holder.FPSArms : null;
                    if (arms)
                    {
                        var root = arms.m_rigSwitch != null &&
                                   arms.m_rigSwitch.m_data != null
                            ? arms.m_rigSwitch.m_data.m_rootObject
                            : arms.m_modelRoot;
                        Attach(player, arms.m_anim, true, root, player.Owner, outfit);
                    }
                }
            }
            foreach (var bar in cachedLobby)
            {
                if (!bar || !bar.m_playerModel)
                {
                    continue;
                }
                // With AllPlayers off, only the bar of the local player is considered.
                if (!Plugin.AllPlayers.Value && (!bar.m_player || !bar.m_player.IsLocal))
                {
                    continue;
                }
                var animator = bar.m_playerAnim
                    ? bar.m_playerAnim
                    : bar.m_playerModel.GetComponentInChildren<Animator>();
                var root = bar.m_rigSwitch != null && bar.m_rigSwitch.m_data != null
                    ? bar.m_rigSwitch.m_data.m_rootObject
                    : bar.m_playerModel;
                // The local mirror must follow the player's chosen outfit, not
                // Sutera unconditionally.
                var outfit = SuteraOutfit.OutfitOf(bar.m_player);
                if (outfit >= 0)
                {
                    // Lobby rigs get no PlayerAgent, so their attach log shows the slot as lobby.
                    Attach(null, animator, false, root, bar.m_player, outfit);
                }
            }
        }
        catch (Exception e)
        {
            // A single exception stops all later scans, but Update keeps pruning and LateUpdate
            // keeps animating the existing rigs.
            failed = true;
            Plugin.Logger.LogError("Avatar load failed; original models retained: " + e);
        }
    }

    /// <summary>
    /// Attaches or refreshes one rig for an animator. It returns without attaching when objects are
    /// inactive, the root is still settling, the same rig is already installed, the animator is in
    /// backoff or the budget refuses. An outfit seen for the first time only loads its data here
    /// and attaches on the next scan.
    /// </summary>
    private void Attach(PlayerAgent owner, Animator animator, bool arms,
        GameObject renderRoot, SNet_Player networkOwner, int outfit)
    {
        if (!animator || !animator.gameObject.activeInHierarchy || !renderRoot || !renderRoot.activeInHierarchy)
        {
            return;
        }

        // A settling root forces a rescan on the next frame instead of a second later. Ready
        // removes the deadline once it has passed.
        if (!equipmentSettlement.Ready(renderRoot.GetInstanceID(), Time.unscaledTime))
        {
            nextScan = 0f;
            return;
        }
        var attached = rigs.FirstOrDefault(x => x.Animator == animator);
        if (attached != null)
        {
            // sameOwner needs both owners to be non-null with equal lookups. Any difference in
            // installed state, root, owner or outfit falls through to a rebuild.
            var sameOwner = attached.NetworkOwner != null &&
                            networkOwner != null &&
                            attached.NetworkOwner.Lookup == networkOwner.Lookup;
            // If this animator already has valid preprocessed state for the
            // exact render root, do not run another native model/rig query.
            if (attached.Installed && attached.RenderRoot == renderRoot &&
                sameOwner && attached.Outfit == outfit)
            {
                return;
            }
        }
        var id = animator.GetInstanceID();
        if (rejected.TryGetValue(id, out var retry) && Time.unscaledTime < retry)
        {
            return;
        }
        // When the budget refuses, nextScan is reset so the remaining attachments are retried on
        // following frames.
        if (!attachmentBudget.TryAcquire(Time.frameCount))
        {
            nextScan = 0f;
            return;
        }
        try
        {
            if (!datas.TryGetValue(outfit, out var data))
            {
                // Outfit numbers past the end of the file list use the last file; for example,
                // outfit 5 with three files loads index 2 but is cached under key 5.
                var index = Mathf.Clamp(outfit, 0, Plugin.OutfitFiles.Length - 1);
                var file = Plugin.OutfitFiles[index];
                data = AvatarData.Load(Path.Combine(Plugin.Folder, file));
                datas[outfit] = data;
                Plugin.Logger.LogInfo("AVATAR_LOADED outfit=" + outfit +
                    " file=" + file + " nodes=" + data.Nodes.Length +
                    " renderers=" + data.Renderers.Length);
                // Loading and attaching happen on separate scans. If Load throws, nothing is
                // cached and the animator waits 5 seconds before the next try.
                nextScan = 0f;
                return;
            }
            if (attached != null)
            {
                // The old rig is disposed only once data is available, so the replacement is built
                // in the same call.
                attached.Dispose();
                rigs.Remove(attached);
                Plugin.Logger.LogDebug(
                    "AVATAR_REATTACH reason=renderer-root-owner-or-outfit-changed");
            }
            var rig = new Rig(data, owner, animator, arms, renderRoot, outfit);
            rig.NetworkOwner = networkOwner;
            rigs.Add(rig);
            // A successful attach clears any earlier backoff for this animator.
            rejected.Remove(id);
            Plugin.Logger.LogDebug("AVATAR_ATTACHED slot=" +
                (owner ? owner.PlayerSlotIndex.ToString() : "lobby") +
                " arms=" + arms + " mappedBones=" + rig.MappingCount +
                " player_lookup=" + (networkOwner != null
                    ? networkOwner.Lookup.ToString() : "none") +
                " bot=" + (networkOwner != null && networkOwner.IsBot) +
                " local=" + (networkOwner != null && networkOwner.IsLocal));
        }
        catch (Exception e)
        {
            // Starts a 5 second backoff; for example, a failure at 100.0 allows the next attempt
            // at 105.0 or later.
            rejected[id] = Time.unscaledTime + 5f;
            Plugin.Logger.LogWarning("Avatar attachment skipped; original model retained: " + e.Message);
        }
    }

    /// <summary>
    /// Runs after all Update calls each frame and animates every valid rig. Only arms rigs are
    /// timed separately for the first-person cost report.
    /// </summary>
    public void LateUpdate()
    {
        var started = Stopwatch.GetTimestamp();
        var baseline = GC.GetAllocatedBytesForCurrentThread();
        foreach (var rig in rigs)
        {
            try
            {
                if (rig.Valid)
                {
                    var armStarted = rig.Arms ? Stopwatch.GetTimestamp() : 0L;
                    rig.Animate();
                    if (rig.Arms)
                    {
                        var value = (Stopwatch.GetTimestamp() - armStarted) * 1000d /
                            Stopwatch.Frequency;
                        fpsAnimationMilliseconds += value;
                        fpsAnimationMaximum = Math.Max(fpsAnimationMaximum, value);
                        fpsAnimationSamples++;
                    }
                }
            }
            catch (Exception e)
            {
                // The failing rig is disposed but left in the list, because removing it inside the
                // foreach would break enumeration.
                rig.Dispose();
                Plugin.Logger.LogWarning("Retargeting stopped: " + e.Message);
            }
        }
        animationMilliseconds += (Stopwatch.GetTimestamp() - started) * 1000d /
            Stopwatch.Frequency;
        animationAllocated += GC.GetAllocatedBytesForCurrentThread() - baseline;
        performanceFrames++;
        // Every 30 seconds the report gives the average arms cost; for example, 12 ms over 400
        // samples logs 0.030. The accumulators reset even when there were no samples.
        if (Time.unscaledTime >= nextFpsReport)
        {
            if (fpsAnimationSamples > 0)
            {
                Plugin.Logger.LogInfo(
                    "AVATAR_FPS_COST cpu_avg_ms=" +
                    (fpsAnimationMilliseconds / fpsAnimationSamples).ToString("F3") +
                    " cpu_max_ms=" + fpsAnimationMaximum.ToString("F3") +
                    " samples=" + fpsAnimationSamples +
                    " toon=" + FirstPersonRendering.UseToon(
                        true,
                        Plugin.UseLilToon.Value,
                        Plugin.FirstPersonLilToon.Value));
            }
            fpsAnimationMilliseconds = fpsAnimationMaximum = 0d;
            fpsAnimationSamples = 0;
            nextFpsReport = Time.unscaledTime + 30f;
        }
        worstFrame = Math.Max(worstFrame, Time.unscaledDeltaTime * 1000f);
        // performanceAt starts at zero, so the first report comes after 10 seconds of unscaled
        // time; for example, 600 frames over 10.0 seconds logs fps=60.0. Math.Max(1, frames)
        // avoids division by zero, and the first collection deltas count from process start.
        if (Time.unscaledTime >= performanceAt + 10f)
        {
            var duration = Time.unscaledTime - performanceAt;
            var collection0 = GC.CollectionCount(0);
            var collection1 = GC.CollectionCount(1);
            var collection2 = GC.CollectionCount(2);
            Plugin.Logger.LogDebug("AVATAR_PERFORMANCE fps=" +
                (performanceFrames / duration).ToString("F1") + " retarget_ms=" +
                (animationMilliseconds / Math.Max(1, performanceFrames)).ToString("F3") +
                " worst_frame_ms=" + worstFrame.ToString("F1") +
                " update_max_ms=" + worstUpdate.ToString("F2") +
                " discovery_max_ms=" + worstDiscovery.ToString("F2") +
                " update_bytes_frame=" +
                (updateAllocated / Math.Max(1, performanceFrames)) +
                " animate_bytes_frame=" +
                (animationAllocated / Math.Max(1, performanceFrames)) +
                " managed_gc=" + (collection0 - previousGc0) + "," +
                (collection1 - previousGc1) + "," + (collection2 - previousGc2) +
                " enabled=" + Plugin.Enabled.Value +
                " rigs=" + rigs.Count);
            updateAllocated = 0L;
            animationAllocated = 0L;
            previousGc0 = collection0;
            previousGc1 = collection1;
            previousGc2 = collection2;
            worstUpdate = 0d;
            worstDiscovery = 0d;
            performanceAt = Time.unscaledTime;
            performanceFrames = 0;
            animationMilliseconds = 0d;
            worstFrame = 0f;
        }
    }

    /// <summary>
    /// Catches errors from each rig's diagnostics so the F8 loop continues to the next rig.
    /// </summary>
    private static void DiagnoseSafely(Rig rig)
    {
        try
        {
            rig.Diagnose();
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning("Avatar diagnostics unavailable: " + e.Message);
        }
    }

    public void OnDestroy()
    {
        // Rigs are disposed before the data they were built from.
        foreach (var rig in rigs)
        {
            rig.Dispose();
        }
        rigs.Clear();
        foreach (var data in datas.Values)
            data.Dispose();
        datas.Clear();
    }
}

/// <summary>
/// Holds a per-root deadline, keyed by GameObject instance ID, that Attach must pass before it
/// reattaches to a root that RestoreRoot released.
/// </summary>
internal sealed class EquipmentSettlement
{
    private readonly Dictionary<int, float> readyAt = new();

    internal void Changed(int root, float now)
    {
        // For example, a change at 12.00 makes Ready return false at 12.05 and true from 12.10.
        readyAt[root] = now + 0.1f;
    }

    internal void Selected(int root)
    {
        readyAt.Remove(root);
    }

    /// <summary>
    /// A root with no entry is ready. Once the deadline has passed, the entry is removed, so later
    /// calls return true without checking the time.
    /// </summary>
    internal bool Ready(int root, float now)
    {
        if (!readyAt.TryGetValue(root, out var ready))
        {
            return true;
        }
        if (now < ready)
        {
            return false;
        }
        readyAt.Remove(root);
        return true;
    }
}
