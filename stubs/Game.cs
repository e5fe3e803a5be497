// Stand-in for the game's own classes (its Assembly-CSharp): players and their network identity,
// the lobby's loadout page with its player bars and menu cards, and the first-person renderer
// list. Only the members the plug-in calls, plus what the host needs to set them up.
using System.Linq;
using UnityEngine;

namespace SNetwork
{
    public sealed class SNet_Player : Object
    {
        public SNet_Player(ulong lookup, bool bot) { Lookup = lookup; IsBot = bot; name = "SNet_Player " + lookup; }
        public ulong Lookup { get; }
        public bool IsBot { get; }
        public bool IsLocal => this == SNet.LocalPlayer;
    }

    public static class SNet
    {
        public static SNet_Player LocalPlayer { get; set; }
        public static SNet_Player Master { get; set; }
    }
}

namespace Player
{
    using SNetwork;

    /// <summary>Which object holds a model's renderers.</summary>
    public sealed class PlayerRigSwitch : Il2CppSystem.Object
    {
        public sealed class RigData : Il2CppSystem.Object { public GameObject m_rootObject; }
        public RigData m_data;
    }

    public sealed class PlayerAgent : MonoBehaviour
    {
        public SNet_Player Owner;
        public int PlayerSlotIndex;
        public Animator AnimatorBody;
        public PlayerRigSwitch RigSwitch;
        public PlayerSyncModel PlayerSyncModel;
        public FirstPersonItemHolder FPItemHolder;
        public Vector3 Position => transform.position;
        /// <summary>The local player's own agent, and bots while the local player is the session master.</summary>
        public bool IsLocallyOwned => Owner != null && (Owner.IsLocal || Owner.IsBot && SNet.Master != null && SNet.Master.IsLocal);
    }

    public sealed class PlayerSyncModel : MonoBehaviour { }

    public sealed class FirstPersonItemHolder : MonoBehaviour
    {
        public FirstPersonArms FPSArms;
    }

    public sealed class FirstPersonArms : MonoBehaviour
    {
        public Animator m_anim;
        public GameObject m_modelRoot;
        public PlayerRigSwitch m_rigSwitch;
    }

    public sealed class PlayerFaceController : MonoBehaviour { }

    public static class PlayerManager
    {
        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel { get; set; }
    }
}

namespace CellMenu
{
    public sealed class CM_PageLoadout : MonoBehaviour
    {
        public static CM_PageLoadout Current { get; set; }
        public Il2CppSystem.Collections.Generic.List<CM_PlayerLobbyBar> m_playerLobbyBars = new();
    }

    public sealed class CM_PlayerLobbyBar : MonoBehaviour
    {
        public SNetwork.SNet_Player m_player;
        public GameObject m_playerModel;
        public Animator m_playerAnim;
        public Player.PlayerRigSwitch m_rigSwitch;
    }

    /// <summary>A menu card: its text, its id, and the callback a press invokes with that id.</summary>
    public sealed class CM_Item : MonoBehaviour
    {
        public int ID;
        public Il2CppSystem.Action<int> OnBtnPressCallback;
        public string Text { get; private set; } = "";
        public void SetText(string text) => Text = text;
        public void Press() => OnBtnPressCallback?.Invoke(ID);
    }
}

namespace Agents
{
    /// <summary>Placeholder: the plug-in imports this namespace but calls nothing in it.</summary>
    public static class AgentsPlaceholder { }
}

namespace GameData
{
    /// <summary>Placeholder: the plug-in imports this namespace but calls nothing in it.</summary>
    public static class GameDataPlaceholder { }
}

/// <summary>Draws its listed renderers in the first-person pass.</summary>
public sealed class FPSRenderer : MonoBehaviour
{
    public sealed class RendererData : Il2CppSystem.Object
    {
        public Renderer renderer;
        public Material material;
        public int forwardPass;
    }

    public Il2CppSystem.Collections.Generic.List<RendererData> m_rendererData = new();

    /// <summary>Drops entries whose renderer no longer exists.</summary>
    public void UpdateRendererList()
    {
        foreach (var entry in m_rendererData.ToArray().Where(e => e.renderer == null)) m_rendererData.Remove(entry);
    }
}
