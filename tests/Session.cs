/*
 * Routes Console output to an in-memory writer for the session's lifetime. Dispose restores the
 * previous writer and deletes the temporary config folder. Optional config text is written before
 * the Host is constructed so it is in place when the host starts. Parallel tests are disabled
 * assembly-wide because Console.Out and Unity object counts are shared across the process.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LocalSuteraSwap.Tests;

/// <summary>
/// One run of the example host with a fresh config folder; what the plug-in and the stand-ins
/// print is kept in Log.
/// </summary>
internal sealed class Session : IDisposable
{
    private readonly StringWriter log = new();
    private readonly TextWriter console = Console.Out;
    /// <summary>
    /// A new temporary directory for every session, so runs never share config files.
    /// </summary>
    internal readonly string ConfigFolder = Directory.CreateTempSubdirectory("sutera-config").FullName;
    internal readonly Host Host;

    internal Session(string config = null)
    {
        if (config != null) File.WriteAllText(ConfigPath, config);
        Console.SetOut(log);
        Host = new Host(ConfigFolder, log);
    }

    internal string ConfigPath => Path.Combine(ConfigFolder, "local.gtfo.nailong.avatar.cfg");
    internal string Log => log.ToString();

    internal Session Run(params string[] commands)
    {
        foreach (var command in commands) Host.Execute(command);
        return this;
    }

    /// <summary>
    /// Single throws unless exactly one native renderer's path ends with the given suffix.
    /// </summary>
    internal Renderer Native(string path) => Host.NativeRenderers.Single(r => PathOf(r.transform).EndsWith(path));

    internal static Mesh MeshOf(Renderer renderer) =>
        renderer is SkinnedMeshRenderer skin ? skin.sharedMesh : renderer.GetComponent<MeshFilter>().sharedMesh;

    internal static Transform[] Roots(string name) =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t.name == name).ToArray();

    /// <summary>
    /// Builds the path recursively from the root, so C under B under A gives "A/B/C".
    /// </summary>
    internal static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    public void Dispose()
    {
        Console.SetOut(console);
        Directory.Delete(ConfigFolder, true);
    }
}
