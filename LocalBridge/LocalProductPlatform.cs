/*
 * Reports the running OS as one of three platform strings.
 */
using System;

namespace LocalBridge;

public static class LocalProductPlatform
{
    public const string Windows = "windows";
    public const string MacOS = "macos";
    public const string Ubuntu = "ubuntu";

    public static string Current()
    {
        if (OperatingSystem.IsWindows()) return Windows;
        if (OperatingSystem.IsMacOS()) return MacOS;
        // Every OS other than Windows or macOS reports ubuntu.
        return Ubuntu;
    }
}
