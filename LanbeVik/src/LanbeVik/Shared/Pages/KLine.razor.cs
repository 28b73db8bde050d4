/*
 * Renders a heading and an 800x500 container div, then after the first render calls the JavaScript
 * function TradingViewInterop.createChart with that div's id. Chart creation waits for
 * OnAfterRenderAsync because the div must already be in the DOM when the script looks it up.
 */
using LanbeVik.Shared.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Runtime.CompilerServices;
using System.Text.Json;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace LanbeVik.Shared.Pages
{
    [Route("/KLine")]
    public class KLine : BasePage
    {
        /// <summary>
        /// Set once the chart is requested, so a later render never creates a second chart.
        /// </summary>
        private bool _isInitialized = false;

        [Inject] private IJSRuntime JSRuntime { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>TradingView K 線圖</h3>\r\n\r\n");
            // The div id must match the id passed to createChart below.
            builder.AddMarkupContent(1, "<div class=\"card\"><div class=\"card-body d-flex justify-content-center\"><div id=\"tradingview_chart\" style=\"width: 800px; height: 500px;\"></div></div></div>");
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);

            if (firstRender && !_isInitialized)
            {
                _isInitialized = true;
                Console.WriteLine("調用 JS 來建立圖表...");
                await JSRuntime.InvokeVoidAsync("TradingViewInterop.createChart", "tradingview_chart");
            }
        }
    }
}
