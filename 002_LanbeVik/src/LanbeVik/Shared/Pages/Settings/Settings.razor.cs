using LanbeVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace LanbeVik.Shared.Pages.Settings;

public partial class Settings
{
}
