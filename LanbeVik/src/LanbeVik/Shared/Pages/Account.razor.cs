/*
 * Renders an account page with a toolbar and two cards: account summary values from IBClient,
 * grouped by account and then currency, and positions from MyModel, sorted by symbol. On
 * initialization, after the base setup and RefreshIbBridgeStatusAsync, it requests a refresh only
 * when the client is connected and the summary is still empty. RefreshAsync sends the cash balance
 * and position requests, shows a status message and holds _refreshing true for a short delay.
 * Nothing here waits for the replies, so the tables show whatever IBClient.Summary and
 * MyModel.PositionList contain at the next render.
 */
using LanbeVik.Shared.Components;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Services;
using BelraRel.Protocols;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace LanbeVik.Shared.Pages;

[Route("/Account")]
public class Account : BasePage
{
    /// <summary>
    /// True from the start of RefreshAsync until its delay ends; the render uses it to disable the
    /// button and to swap the button's label.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Status text shown beside the button; it is cleared at the start of each refresh, and the
    /// render hides it when it is null or empty.
    /// </summary>
    private string? _message;

    /// <summary>
    /// Flattened view records built fresh on every read of SummaryByAccountThenCurrency; they hold
    /// only the strings the tables print.
    /// </summary>
    private sealed record SummaryRow(string Tag, string Value);
    private sealed record CurrencyGroup(string Currency, List<SummaryRow> Rows);
    private sealed record AccountSummaryGroup(string Account, List<CurrencyGroup> Currencies);

    /// <summary>
    /// Re-groups the flat summary entries, each keyed by account, currency and tag, into a
    /// three-level tree, with every level sorted by the default string ordering. For example,
    /// entries (U2, USD, Cash), (U1, USD, NetLiq) and (U1, HKD, Cash) yield U1 with HKD then USD,
    /// followed by U2 with USD. The query runs again on each enumeration, so each render sees the
    /// summary as it is at that moment.
    /// </summary>
    private IEnumerable<AccountSummaryGroup> SummaryByAccountThenCurrency
        => IBClient.Summary
            .GroupBy(k => k.Key.Account)
            .OrderBy(g => g.Key)
            .Select(g => new AccountSummaryGroup(
                g.Key,
                g.GroupBy(x => x.Key.Currency)
                    .OrderBy(c => c.Key)
                    .Select(c => new CurrencyGroup(
                        c.Key,
                        c.OrderBy(r => r.Key.Tag)
                            .Select(r => new SummaryRow(r.Key.Tag, r.Value))
                            .ToList()))
                    .ToList()));

    [Inject] private IBClient IBClient { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed per source position and repeat on every loop iteration, which the
    /// renderer's diffing expects; giving one number to a different element would make it mismatch
    /// frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h3>帳戶資訊 (IBKR)</h3>\n\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "d-flex align-items-center gap-2 mb-3");
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        // Disabled when the client is disconnected or a refresh is in progress, which matches the
        // early return in RefreshAsync.
        builder.AddAttribute(6, "disabled", !IBClient.IsConnected || _refreshing);
        builder.AddContent(7, _refreshing ? "更新中…" : "重新整理");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "text-secondary small");
            builder.AddContent(10, _message);
            builder.CloseElement();
        }
        // Closes the toolbar div; the message span, when present, sits inside it after the button.
        builder.CloseElement();

        builder.AddMarkupContent(11, "\n\n");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "row g-3");

        // Account summary card
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "col-12 col-lg-7");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "card");
        builder.AddMarkupContent(18, "<div class=\"card-header\">Account Summary</div>\n            ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "card-body");
        // An empty summary shows a placeholder instead of the grouped tables, so the grouping
        // query does not run in that case.
        if (IBClient.Summary.Count == 0)
        {
            builder.AddMarkupContent(21, "<div class=\"text-secondary\">尚無資料。請按「重新整理」或等待 IBKR 回推。</div>");
        }
        else
        {
            // One block per account, with a bold heading followed by one table per currency that
            // holds that currency's tag rows.
            foreach (var account in SummaryByAccountThenCurrency)
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "mb-3");
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "fw-bold");
                builder.AddContent(26, account.Account);
                builder.CloseElement();
                foreach (var currency in account.Currencies)
                {
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "text-secondary small mt-2");
                    builder.AddContent(29, currency.Currency);
                    builder.CloseElement();
                    builder.AddMarkupContent(30, "\n                                ");
                    builder.OpenElement(31, "table");
                    builder.AddAttribute(32, "class", "table table-sm table-striped align-middle mb-0");
                    builder.AddMarkupContent(33, "<thead><tr><th style=\"width: 45%\">Tag</th>\n                                            <th>Value</th></tr></thead>\n                                    ");
                    builder.OpenElement(34, "tbody");
                    foreach (var row in currency.Rows)
                    {
                        builder.OpenElement(35, "tr");
                        builder.OpenElement(36, "td");
                        builder.OpenElement(37, "code");
                        builder.AddContent(38, row.Tag);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(39, "\n                                                ");
                        builder.OpenElement(40, "td");
                        builder.AddContent(41, row.Value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        // Closes card-body, card and the column div, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Positions card
        builder.AddMarkupContent(42, "\n\n    ");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "col-12 col-lg-5");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "card");
        builder.AddMarkupContent(47, "<div class=\"card-header\">Positions (from IBKR)</div>\n            ");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "card-body");
        // Positions come from MyModel rather than IBClient, so this card can be filled or empty
        // independently of the summary card.
        if (MyModel.PositionList.Count == 0)
        {
            builder.AddMarkupContent(50, "<div class=\"text-secondary\">尚無部位資料（或尚未回傳）。</div>");
        }
        else
        {
            builder.OpenElement(51, "table");
            builder.AddAttribute(52, "class", "table table-sm table-striped align-middle mb-0");
            builder.AddMarkupContent(53, "<thead><tr><th>Symbol</th>\n                                <th>SecType</th>\n                                <th>Currency</th>\n                                <th class=\"text-end\">Qty</th></tr></thead>\n                        ");
            builder.OpenElement(54, "tbody");
            // Sorted by contract symbol on each render; positions that share a symbol keep their
            // list order, since OrderBy is stable.
            foreach (PositionListItem position in MyModel.PositionList.OrderBy(p => p.Contract.Symbol))
            {
                builder.OpenElement(55, "tr");
                builder.OpenElement(56, "td");
                builder.AddContent(57, position.Contract.Symbol);
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                                    ");
                builder.OpenElement(59, "td");
                builder.AddAttribute(60, "class", "text-secondary");
                builder.AddContent(61, position.Contract.SecType);
                builder.CloseElement();
                builder.AddMarkupContent(62, "\n                                    ");
                builder.OpenElement(63, "td");
                builder.AddAttribute(64, "class", "text-secondary");
                builder.AddContent(65, position.Contract.Currency);
                builder.CloseElement();
                builder.AddMarkupContent(66, "\n                                    ");
                builder.OpenElement(67, "td");
                builder.AddAttribute(68, "class", "text-end");
                // QtySum is right-aligned to match the Qty header.
                builder.AddContent(69, position.QtySum);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Closes the row container opened before the summary card.
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // The IsConnected check below runs only after both the base initialization and this call
        // have completed, so it sees the state they leave.
        await RefreshIbBridgeStatusAsync();
        // Refreshes automatically only when there is no summary data yet; if data is already
        // present, the page shows it without sending new requests.
        if (IBClient.IsConnected && IBClient.Summary.Count == 0)
            await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Does nothing while disconnected, so no requests are sent and no fields change.
        if (!IBClient.IsConnected) return;
        _refreshing = true;
        _message = null;
        try
        {
            // Both requests are issued before any await; the summary and positions shown come from
            // whatever the client holds at the next render.
            IBClient.RequestCashBalanceUsd();
            IBClient.RefreshPositionsFromGateway();
            _message = "已送出更新請求…";
            // 等 IBKR 回推（UI 需自行再 refresh）；這裡只做一次 delay，避免阻塞
            await Task.Delay(300);
        }
        finally
        {
            // Reset in finally so that an exception from either request, which still propagates,
            // does not leave the button disabled.
            _refreshing = false;
        }
    }
}
