using LanbeVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace LanbeVik.Shared.Pages;

public partial class Settings
{
}
