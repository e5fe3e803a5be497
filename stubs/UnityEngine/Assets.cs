// Stand-in for the Unity engine's asset loading (ImageConversion, AssetBundle, ScreenCapture).
// Images are PNG, checked by signature and header; asset bundles are a plain text format of this
// stand-in's own:
//   UNITY_STANDIN_ASSETBUNDLE 1
//   shader <asset path> <shader name>
//   property <name> <Color|Vector|Float|Range|Texture|Int>
//   pass <name>
// where each property and pass line belongs to the shader above it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Accepts a PNG whose signature and IHDR header are sound, and takes its size.</summary>
        public static bool LoadImage(Texture2D texture, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            // Only PNG is accepted here and only its size is read: no pixels are loaded and
            // markNonReadable is ignored. Unity's LoadImage also takes JPG and decodes the pixels
            // into the texture.
            byte[] bytes = data;
            if (bytes == null || bytes.Length < 33 || !bytes.Take(8).SequenceEqual(Signature)) return false;
            if (BigEndian(bytes, 8) != 13 || System.Text.Encoding.ASCII.GetString(bytes, 12, 4) != "IHDR") return false;
            int width = (int)BigEndian(bytes, 16), height = (int)BigEndian(bytes, 20);
            if (width <= 0 || height <= 0) return false;
            texture.width = width; texture.height = height;
            return true;
        }

        /// <summary>A blank (transparent) RGBA image of the texture's size.</summary>
        public static byte[] EncodeToPNG(Texture2D texture)
        {
            var output = new MemoryStream();
            output.Write(Signature);
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)texture.width); WriteBigEndian(header, 4, (uint)texture.height);
            header[8] = 8; header[9] = 6;
            Chunk(output, "IHDR", header);
            var raw = new byte[texture.height * (texture.width * 4 + 1)];
            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) zlib.Write(raw);
            Chunk(output, "IDAT", compressed.ToArray());
            Chunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        private static void Chunk(Stream output, string type, byte[] body)
        {
            var length = new byte[4]; WriteBigEndian(length, 0, (uint)body.Length); output.Write(length);
            var typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(body).ToArray();
            output.Write(typed);
            var crc = new byte[4]; WriteBigEndian(crc, 0, Crc32(typed)); output.Write(crc);
        }

        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        private static uint BigEndian(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
        private static void WriteBigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// This stub writes a blank image straight away, while Unity's CaptureScreenshot saves the
        /// frame that was rendered.
        /// </summary>
        public static void CaptureScreenshot(string filename) =>
            File.WriteAllBytes(filename, ImageConversion.EncodeToPNG(new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false)));
    }

    public static class Screen
    {
        /// <summary>
        /// These are settable here, with a fixed 320 × 180 default; in Unity they are read-only and
        /// follow the actual window.
        /// </summary>
        public static int width { get; set; } = 320;
        public static int height { get; set; } = 180;
    }

    public sealed class AssetBundle : Object
    {
        private const string Header = "UNITY_STANDIN_ASSETBUNDLE 1";
        private readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Null for a missing file or one that is not in the bundle format.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
            if (lines.Length == 0 || lines[0] != Header) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            string assetPath = null, shaderName = null;
            var properties = new List<(string, ShaderPropertyType)>();
            var passes = new List<string>();
            void Flush()
            {
                if (assetPath != null) bundle.assets[assetPath] = new Shader(shaderName, properties, passes);
                properties.Clear(); passes.Clear();
            }
            foreach (var line in lines.Skip(1))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "shader" when parts.Length == 3: Flush(); assetPath = parts[1]; shaderName = parts[2]; break;
                    case "property" when parts.Length == 3 && assetPath != null && Enum.TryParse(parts[2], out ShaderPropertyType type): properties.Add((parts[1], type)); break;
                    case "pass" when parts.Length == 2 && assetPath != null: passes.Add(parts[1]); break;
                    default: Destroy(bundle); return null;
                }
            }
            Flush();
            return bundle;
        }

        public Il2CppReferenceArray<Object> LoadAllAssets(Il2CppSystem.Type type) =>
            assets.Values.Where(a => a && type.Managed.IsInstanceOfType(a)).ToArray();

        public Object LoadAsset(string name, Il2CppSystem.Type type) =>
            assets.TryGetValue(name, out var asset) && asset && type.Managed.IsInstanceOfType(asset) ? asset : null;

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var asset in assets.Values) Destroy(asset);
            Destroy(this);
        }
    }
}
