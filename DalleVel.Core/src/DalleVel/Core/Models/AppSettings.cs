namespace DalleVel.Core.Models;

/// <summary>アプリ全体の設定。既定値は設定画面の既定値と同じ。</summary>
public sealed class AppSettings
{
    /// <summary>
    /// These setters do not check ranges; SettingsValidator does, and a loaded settings file is not
    /// validated.
    /// </summary>
    public int StartupDelaySeconds { get; set; } = 60;

    public int ShiftTolerancePx { get; set; } = 12;

    /// <summary>
    /// Per-channel difference, kept within 0 to 255 by the validator.
    /// </summary>
    public int ColorTolerance { get; set; } = 16;

    public ViewportSize DefaultViewport { get; set; } = new();

    public int RunsRetentionDays { get; set; } = 14;

    public int HttpTimeoutSeconds { get; set; } = 30;

    public int CaptureTimeoutSeconds { get; set; } = 45;

    /// <summary>
    /// Milliseconds, unlike the timeouts above, which are in seconds.
    /// </summary>
    public int CaptureSettleMs { get; set; } = 1500;

    public string UserAgent { get; set; } = "";

    public bool HideStartupResult { get; set; }

    public bool UseResultEmail { get; set; }

    public string SmtpHost { get; set; } = "";

    /// <summary>
    /// The default of 587 is paired with SmtpUseSsl off; the two are set independently.
    /// </summary>
    public int SmtpPort { get; set; } = 587;

    public bool SmtpUseSsl { get; set; }

    public string SmtpUser { get; set; } = "";

    public string SmtpPassword { get; set; } = "";

    public string SmtpFrom { get; set; } = "";

    /// <summary>宛先。複数はカンマ区切り。</summary>
    public string SmtpTo { get; set; } = "";
}

public sealed class ViewportSize
{
    public int Width { get; set; } = 1280;

    public int Height { get; set; } = 720;
}
