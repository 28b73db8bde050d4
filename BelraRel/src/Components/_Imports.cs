/*
 * Brings Blazor rendering, forms and WebView namespaces, the shared library's models, contracts
 * and interfaces, and this app's services into scope for the Components namespace; the partial
 * class's Execute method has an empty body.
 */
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Forms;

using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using LanbeVik.Shared;
using LanbeVik.Shared.Components;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Interfaces.Data;
using LanbeVik.Shared.Model;
using System.Text.Json;
using BelraRel;
using BelraRel.Maui.Services;

namespace BelraRel.Components
{
    public partial class _Imports
    {
        protected void Execute()
        {
        }
    }
}
