namespace LocalSuteraSwap;

static class UnityObjectUtil
{
    /// <summary>
    /// True for null and for a native object that was destroyed; the overloaded comparison in
    /// Interop.Exists covers both.
    /// </summary>
    internal static bool IsNullOrDestroyed(UnityEngine.Object obj) => !Interop.Exists(obj);
}
