using LanbeVik.Shared.Layout;
using LanbeVik.Shared.Manager;
using Microsoft.AspNetCore.Components;
using static LanbeVik.Shared.Config;

namespace LanbeVik.Shared.Pages.Settings
{
    public partial class AccountAdmin
    {
    }
}
