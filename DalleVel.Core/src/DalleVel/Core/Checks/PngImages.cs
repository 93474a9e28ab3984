using DalleVel.Core.Models;
using StbImageSharp;

namespace DalleVel.Core.Checks;

/// <summary>PNG を <see cref="BgraImage"/> にデコードする（StbImageSharp を使う）。</summary>
public static class PngImages
{
    public static async Task<BgraImage> FromFileAsync(string path, CancellationToken cancellationToken = default)
        => FromBytes(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));

    /// <summary>壊れたデータは <see cref="InvalidOperationException"/> を投げる。</summary>
    public static BgraImage FromBytes(byte[] png)
    {
        var decoded = ImageResult.FromMemory(png, ColorComponents.RedGreenBlueAlpha);
        var pixels = decoded.Data;
        // StbImageSharp gives RGBA; swapping R and B in place gives the BGRA that ImageDiff reads.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
        }
        return new BgraImage { Width = decoded.Width, Height = decoded.Height, Pixels = pixels };
    }
}
