/*
 * Reports the device idiom as the form factor, and the platform together with its OS version
 * string.
 */
using LanbeVik.Shared.Interfaces;
using BelraRel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace BelraRel.Maui.Services;

public class FormFactor : IFormFactor
{
    public string GetFormFactor()
    {
        LogTool.LogMethodEntry();
        return DeviceInfo.Idiom.ToString();
    }

    public string GetPlatform()
    {
        LogTool.LogMethodEntry();
        // Yields e.g. "Android - 14".
        return $"{DeviceInfo.Platform} - {DeviceInfo.VersionString}";
    }
}
