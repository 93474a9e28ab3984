namespace DalleVel.Core.Models;

/// <summary>1 回の HTTP 取得の結果。本文の文字列チェックもこの結果を使う。</summary>
public sealed class HttpFetchResult
{
    /// <summary>応答を受け取れたか。false のときは <see cref="Error"/> に理由。</summary>
    public bool TransportOk { get; init; }

    public int? StatusCode { get; init; }

    public string? Location { get; init; }

    public string? Body { get; init; }

    public string? BodyDecodeError { get; init; }

    public string? Error { get; init; }
}

/// <summary>ページキャプチャの結果。成功時は PNG とそのデコード済み画像の両方を持つ。</summary>
public sealed class PageCaptureResult
{
    public bool Success { get; init; }

    public byte[]? PngBytes { get; init; }

    public BgraImage? Image { get; init; }

    public string? Error { get; init; }
}

/// <summary>基準画像の読み込み結果。ファイルがなければ Exists は false。</summary>
public sealed class BaselineLoad
{
    public bool Exists { get; init; }

    public string? Path { get; init; }

    public BgraImage? Image { get; init; }

    public string? Error { get; init; }
}

/// <summary>1 画素 4 バイト（B, G, R, A の順）、行は上から詰めて並ぶ画像。</summary>
public sealed class BgraImage
{
    public required int Width { get; init; }

    public required int Height { get; init; }

    public required byte[] Pixels { get; init; }
}
