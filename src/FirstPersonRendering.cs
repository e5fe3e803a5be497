/*
 * Returns true only when enabled; arm meshes additionally need firstPersonEnabled.
 */
namespace LocalSuteraSwap;

static class FirstPersonRendering
{
    internal static bool UseToon(bool arms, bool enabled, bool firstPersonEnabled) => enabled && (!arms || firstPersonEnabled);
}
