using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Forms;

using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using LanbeVik.Shared;
using LanbeVik.Shared.Access;
using LanbeVik.Shared.Action;
using LanbeVik.Shared.Clients;
using LanbeVik.Shared.Components;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Enums;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Interfaces.Data;
using LanbeVik.Shared.Interfaces.Exchanges;
using LanbeVik.Shared.Interfaces.Instruments;
using LanbeVik.Shared.Interfaces.Options;
using LanbeVik.Shared.Interfaces.Quotes;
using LanbeVik.Shared.Interfaces.Streaming;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Model.Data;
using LanbeVik.Shared.Model.Data.Options;
using LanbeVik.Shared.Model.Data.Quotes;
using System.Text.Json;
using BelraRel;
using BelraRel.Maui.Services;
using BelraRel.Web.Components;

namespace BelraRel.Components
{
    public partial class _Imports
    {
        /// <summary>
        /// Empty body; this partial class only gathers the using directives for the component
        /// namespace.
        /// </summary>
        protected void Execute()
        {
        }
    }
}
