/*
 * Controls whether the app starts at login by keeping or removing a shortcut file in the current
 * user's Startup folder. Register builds that shortcut through the late-bound WScript.Shell COM
 * object, while IsRegistered and Unregister only check for or delete the file at LinkPath.
 * RefreshTargetIfRegistered repeats registration so an existing shortcut follows the current
 * executable.
 */
using System;
using System.IO;

namespace DalleVel.Services;

/// <summary>
/// ログイン時に DalleVel を起動するかを、
/// ユーザーの Startup フォルダのショートカットで制御する。
/// </summary>
public static class StartupRegistration
{
    public const string LinkFileName = "DalleVel.lnk";

    /// <summary>現在のユーザーの Startup フォルダ上にあるショートカットのパス。</summary>
    public static string LinkPath
    {
        get
        {
            var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            return Path.Combine(startup, LinkFileName);
        }
    }

    public static bool IsRegistered => File.Exists(LinkPath);

    /// <summary>現在の実行ファイルを指すショートカットを Startup に作成する（引数 <c>--startup</c> 付き）。</summary>
    public static void Register()
    {
        // ProcessPath can be null, so registration throws rather than saving a shortcut with no
        // target.
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            throw new InvalidOperationException("実行ファイルのパスを取得できません。");
        }

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("ショートカットを作成できません。");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(LinkPath);
        shortcut.TargetPath = exePath;
        shortcut.Arguments = "--startup";
        shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
        shortcut.WindowStyle = 1; // 通常ウィンドウ
        shortcut.Description = AppIdentity.DisplayName;
        // The ",0" suffix picks the first icon resource inside the executable.
        shortcut.IconLocation = exePath + ",0";
        shortcut.Save();
    }

    public static void Unregister()
    {
        // Unregister does nothing when no shortcut exists.
        if (File.Exists(LinkPath))
        {
            File.Delete(LinkPath);
        }
    }

    /// <summary>すでに登録済みなら、指す実行ファイルのパスを今のものに更新する。未登録なら何もしない。</summary>
    public static void RefreshTargetIfRegistered()
    {
        if (IsRegistered)
        {
            // Register rewrites the shortcut at the same LinkPath with the current process path
            // and arguments.
            Register();
        }
    }
}
