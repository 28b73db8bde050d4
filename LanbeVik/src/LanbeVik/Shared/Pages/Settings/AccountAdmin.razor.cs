using LanbeVik.Shared.Layout;
using Microsoft.AspNetCore.Components;
using static LanbeVik.Shared.Config;

namespace LanbeVik.Shared.Pages
{
    public partial class AccountAdmin
    {
    }
}
