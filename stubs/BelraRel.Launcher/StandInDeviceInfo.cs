// Stands in for the platform's DeviceInfo implementation, which plain net10.0 lacks (its
// properties throw): this machine's OS as the runtime reports it, on a desktop.
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Maui.Devices;

namespace BelraRel.Launcher;

internal sealed class StandInDeviceInfo : IDeviceInfo
{
    public string Model => "";
    public string Manufacturer => "";
    public string Name => Environment.MachineName;
    public string VersionString => Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.Create(OsName());
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;

    private static string OsName() =>
        OperatingSystem.IsLinux() ? "Linux"
        : OperatingSystem.IsWindows() ? "Windows"
        : OperatingSystem.IsMacOS() ? "macOS"
        : OperatingSystem.IsFreeBSD() ? "FreeBSD"
        : RuntimeInformation.OSDescription;

    /// <summary>
    /// Makes this MAUI's DeviceInfo.Current. Essentials keeps DeviceInfo.SetCurrent internal (each
    /// platform build sets its own implementation), so it is called through reflection.
    /// </summary>
    public static void Install()
    {
        var setCurrent = typeof(DeviceInfo).GetMethod("SetCurrent", BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new MissingMethodException(nameof(DeviceInfo), "SetCurrent");
        setCurrent.Invoke(null, [new StandInDeviceInfo()]);
    }
}
