// The host's part for the other avatar mod: loading it before the plug-in, as the mod loader does
// when both are installed, and its user's and network's commands. Only touched with --with-manuka,
// so without it that mod's assembly is never loaded.
using System.Globalization;
using System.IO;
using LocalAvatarSwap;

namespace Example;

internal sealed class ManukaHost
{
    internal ManukaHost() => new ManukaPlugin().Load();

    /// <summary>manuka choose true|false, or manuka message LOOKUP B0 B1 B2.</summary>
    internal void Execute(string[] words)
    {
        if (words[1] == "choose") ManukaOutfit.Choose(bool.Parse(words[2]));
        else if (words[1] == "message")
            ManukaOutfit.Receive(ulong.Parse(words[2], CultureInfo.InvariantCulture), Host.Payload(words, 3));
    }

    internal void State(TextWriter output) => output.WriteLine(Driver.Instance ? Driver.Instance.Describe() : "manuka not running");
}
