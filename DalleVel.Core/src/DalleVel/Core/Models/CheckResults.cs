namespace DalleVel.Core.Models;

/// <summary>1 サイト分のチェック結果。<see cref="Overall"/> は <see cref="CheckStatuses"/> の値。</summary>
public sealed class SiteCheckResult
{
    public string SiteId { get; init; } = "";

    public string Name { get; init; } = "";

    public string Url { get; init; } = "";

    /// <summary>
    /// ResultWindow compares this with CheckStatuses.Failed by string equality, so it must hold one
    /// of those constants.
    /// </summary>
    public required string Overall { get; init; }

    public required HttpCheckResult Http { get; init; }

    public required BodyCheckResult Body { get; init; }

    public required ScreenshotCheckResult Screenshot { get; init; }
}

public sealed class HttpCheckResult
{
    /// <summary>
    /// HttpChecker reports a response without a status code as 0, so a null Status means no
    /// response at all.
    /// </summary>
    public bool Ok { get; init; }

    /// <summary>応答のステータス。通信できなかったときは null。</summary>
    public int? Status { get; init; }

    public string? Error { get; init; }
}

public sealed class BodyCheckResult
{
    public required string Status { get; init; }

    public string? Detail { get; init; }
}

public sealed class ScreenshotCheckResult
{
    public required string Status { get; init; }

    public string? Detail { get; init; }

    /// <summary>
    /// Shown to one decimal place: 97.46 displays as 97.5%.
    /// </summary>
    public double? MatchPercent { get; init; }

    public string? PathBaseline { get; init; }

    public string? PathActual { get; init; }
}

/// <summary>進捗表示の 1 行。</summary>
public sealed record CheckProgress(string Message);
