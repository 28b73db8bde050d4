/*
 * Backs a watch-list table. On each parameter set it copies Items into MyModel.SelectedList, sums
 * amount and profit per section and overall from MyModel.SymbolColumns, and builds _displayList,
 * grouped by section when section headers apply. Header clicks re-sort that shared list and
 * rebuild _displayList. Column visibility is read from browser local storage after the first
 * render and written back on every toggle. Row and button clicks are passed to the parent's
 * callbacks.
 */
using IBApi;
using BelraRel.Protocols;
using LanbeVik.Shared.Model;
using LanbeVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;
using Blazored.LocalStorage;
using LanbeVik.Shared.Helper;

namespace LanbeVik.Shared.Components;

public partial class WatchListSection
{
    [Parameter]
    public string? Title { get; set; }

    /// <summary>
    /// Copied into MyModel.SelectedList on every parameter set, which replaces any order left by an
    /// earlier header-click sort.
    /// </summary>
    [Parameter]
    public IEnumerable<BaseListItem>? Items { get; set; }

    /// <summary>
    /// Each click handler below invokes its callback only when the parent has bound one.
    /// </summary>
    [Parameter]
    public EventCallback<BaseListItem> OnRowSelected { get; set; }

    [Parameter]
    public EventCallback<BaseListItem> OnBuyClick { get; set; }

    [Parameter]
    public EventCallback<BaseListItem> OnSellClick { get; set; }

    [Parameter]
    public EventCallback<BaseListItem> OnChartClick { get; set; }

    /// <summary>全清單中「已展開」的操作列（與 <see cref="MyModel.Selected"/> 分離）。</summary>
    [Parameter]
    public string? ExpandedContractKey { get; set; }

    /// <summary>是否顯示區塊標籤列與總計列。</summary>
    [Parameter]
    public bool ShowSections { get; set; } = true;

    /// <summary>總計列左側標籤。</summary>
    [Parameter]
    public string SectionTotalLabel { get; set; } = "本區塊總計";

    /// <summary>欄位顯示持久化 key，區分不同版型。</summary>
    [Parameter]
    public string ColumnSettingsKey { get; set; } = "default";

    /// <summary>
    /// For example, ColumnSettingsKey "default" gives "gw_watchlist_cols_v1_default", so each
    /// layout keeps its own saved visibility.
    /// </summary>
    private string StorageKey => $"gw_watchlist_cols_v1_{ColumnSettingsKey}";

    [Inject]
    private ILocalStorageService LocalStorage { get; set; } = null!;

    /// <summary>
    /// Starts at the ColumnTag whose value is zero, so the first click on that column flips to
    /// descending instead of starting ascending.
    /// </summary>
    private ColumnTag sortColumn;
    private bool sortAscend = true;
    /// <summary>
    /// Keyed by section name, with "" for items without one; the ordinal comparer keeps names that
    /// differ only in case as separate sections.
    /// </summary>
    private readonly Dictionary<string, (double Amount, double Profit)> _sectionTotals = new(StringComparer.Ordinal);

    /// <summary>
    /// Overall totals across all items that have a SymbolColumns entry; recomputed from zero on
    /// every parameter set.
    /// </summary>
    private double _sectionTotalAmount;
    private double _sectionTotalProfit;
    /// <summary>
    /// Rows in render order, rebuilt after parameters are set and after each sort.
    /// </summary>
    private List<BaseListItem> _displayList = [];

    /// <summary>
    /// The thirteen toggleable columns in display order; only these are loaded from and saved to
    /// storage.
    /// </summary>
    private static readonly ColumnTag[] OrderedColumns =
    [
        ColumnTag.Type, ColumnTag.Symbol, ColumnTag.Change, ColumnTag.HighLow, ColumnTag.DiffFirst,
        ColumnTag.DiffLast, ColumnTag.Volp,
        ColumnTag.CurrentAmountUsd, ColumnTag.Profit, ColumnTag.SuggestedAmountUsd,
        ColumnTag.InScore, ColumnTag.OutScore, ColumnTag.Action
    ];

    /// <summary>
    /// The visible count of these sets the label cell's colspan, so the section and footer totals
    /// fall under the amount and profit columns.
    /// </summary>
    private static readonly ColumnTag[] TagsBeforeAmount =
    [
        ColumnTag.Type, ColumnTag.Symbol, ColumnTag.Change, ColumnTag.HighLow,
        ColumnTag.DiffFirst, ColumnTag.DiffLast, ColumnTag.Volp
    ];

    /// <summary>
    /// The visible count of these fills the cells after the profit total, and can be zero.
    /// </summary>
    private static readonly ColumnTag[] TagsAfterProfit =
    [
        ColumnTag.SuggestedAmountUsd, ColumnTag.InScore, ColumnTag.OutScore, ColumnTag.Action
    ];

    /// <summary>
    /// Holds only explicit choices; a column with no entry counts as visible.
    /// </summary>
    private readonly Dictionary<ColumnTag, bool> _columnVisible = new();
    private bool _showColumnSettings;

    /// <summary>
    /// Loaded only once, after the first render, which used the all-visible defaults;
    /// StateHasChanged then renders again with the loaded choices.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await LoadColumnVisibilityAsync();
            StateHasChanged();
        }
    }

    private async Task LoadColumnVisibilityAsync()
    {
        try
        {
            var json = await LocalStorage.GetItemAsStringAsync(StorageKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            // Malformed JSON throws here before any entry is set, so the catch leaves the defaults
            // in place.
            var map = JsonSerializer.Deserialize<Dictionary<string, bool>>(json);
            if (map is null)
            {
                return;
            }

            foreach (var kvp in map)
            {
                // Names that don't parse, or tags outside OrderedColumns, are skipped.
                if (Enum.TryParse<ColumnTag>(kvp.Key, out var col) && OrderedColumns.Contains(col))
                {
                    _columnVisible[col] = kvp.Value;
                }
            }
        }
        catch
        {
            // LocalStorage 不可用時使用預設全部可見
        }
    }

    private async Task SaveColumnVisibilityAsync()
    {
        try
        {
            // Writes every column in OrderedColumns, visible or not, so the stored map is always
            // complete.
            var dict = OrderedColumns.ToDictionary(c => c.ToString(), IsVisible);
            await LocalStorage.SetItemAsStringAsync(StorageKey, JsonSerializer.Serialize(dict));
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// No entry gives true; an entry of false gives false.
    /// </summary>
    private bool IsVisible(ColumnTag col) => !_columnVisible.TryGetValue(col, out var v) || v;

    private int VisibleColumnCount() => OrderedColumns.Count(IsVisible);

    /// <summary>
    /// Math.Max keeps the label cell at least one column wide when all seven leading columns are
    /// hidden. With Type and Symbol hidden it gives 5.
    /// </summary>
    private int SectionLabelColspan() => Math.Max(1, TagsBeforeAmount.Count(IsVisible));

    private int SectionTrailingColspan() => TagsAfterProfit.Count(IsVisible);

    // FooterLabelColspan and FooterTrailingColspan are the same values as
    // SectionLabelColspan/SectionTrailingColspan — used when rendering the
    // tfoot total row so the labels align with the section header rows above.
    private int FooterLabelColspan() => Math.Max(1, TagsBeforeAmount.Count(IsVisible));

    private int FooterTrailingColspan() => TagsAfterProfit.Count(IsVisible);

    /// <summary>
    /// A hidden column can always be changed. A visible one can be hidden only if another column
    /// stays visible, so with Symbol alone visible, Symbol cannot be turned off.
    /// </summary>
    private bool CanToggleOff(ColumnTag col) =>
        !IsVisible(col) || OrderedColumns.Count(c => c != col && IsVisible(c)) > 0;

    private async Task OnColumnVisibilityChangeAsync(ColumnTag col, ChangeEventArgs e)
    {
        // Any non-bool value is treated as unchecked.
        var b = e.Value switch
        {
            bool x => x,
            _ => false
        };

        // A rejected toggle returns without saving or re-rendering.
        if (!b && !CanToggleOff(col))
        {
            return;
        }

        _columnVisible[col] = b;
        await SaveColumnVisibilityAsync();
        StateHasChanged();
    }

    // Toggle the settings panel open/closed on every click of the 欄位 button.
    private void ToggleSettingsPanel()
    {
        _showColumnSettings = !_showColumnSettings;
    }

    protected override void OnParametersSet()
    {
        // Totals are cleared before summing, so repeated parameter sets don't double count.
        MyModel.SelectedList = Items;

        _sectionTotalAmount = 0d;
        _sectionTotalProfit = 0d;
        _sectionTotals.Clear();
        if (Items != null)
        {
            foreach (var item in Items)
            {
                // Items with no column entry add nothing. For example, two section "A" items with
                // amounts 100 and 50 and profits 10 and -5 give _sectionTotals["A"] = (150, 5).
                var column = MyModel.SymbolColumns.GetValueOrDefault(item.Contract.GetKey());
                if (column != null)
                {
                    _sectionTotalAmount += column.CurrentAmountUsd;
                    _sectionTotalProfit += column.Profit;
                    var key = GetSectionKey(item);
                    var prev = _sectionTotals.TryGetValue(key, out var p) ? p : (0d, 0d);
                    _sectionTotals[key] = (prev.Item1 + column.CurrentAmountUsd, prev.Item2 + column.Profit);
                }
            }
        }

        _displayList = GetDisplayOrderedItems();
    }

    private List<BaseListItem> GetDisplayOrderedItems()
    {
        // A copy, so grouping never changes the shared list itself.
        var list = MyModel.SelectedList?.ToList() ?? [];
        // 只有實際顯示「區塊」時才依區塊重新排列順序。
        return ShouldShowSectionHeaders() ? GroupBySectionOrder(list) : list;
    }

    /// <summary>
    /// Only WatchListItem rows are considered. Sections "A" and "" give two keys and return true. A
    /// lone "A" returns true, while a lone "" (all empty or null names) returns false.
    /// </summary>
    private bool ShouldShowSectionHeaders()
    {
        if (!ShowSections)
        {
            return false;
        }

        if (MyModel.SelectedList == null)
        {
            return false;
        }

        var list = MyModel.SelectedList.OfType<WatchListItem>().ToList();
        if (list.Count == 0)
        {
            return false;
        }

        var keys = list.Select(w => w.SectionName ?? "").Distinct().ToList();
        if (keys.Count > 1)
        {
            return true;
        }

        return keys.Count == 1 && !string.IsNullOrEmpty(keys[0]);
    }

    private static string GetSectionKey(BaseListItem item) =>
        item is WatchListItem w ? w.SectionName ?? "" : "";

    private static string FormatSectionTag(string key) => !string.IsNullOrEmpty(key) ? key : "—";

    /// <summary>
    /// Groups rows by each section's first appearance and keeps their order within a section. For
    /// example, sections A, B, A, C give A, A, B, C.
    /// </summary>
    private static List<BaseListItem> GroupBySectionOrder(IReadOnlyList<BaseListItem> items)
    {
        if (items.Count == 0)
        {
            return [];
        }

        var sectionOrder = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var key = GetSectionKey(item);
            if (seen.Add(key))
            {
                sectionOrder.Add(key);
            }
        }

        var grouped = new List<BaseListItem>(items.Count);
        foreach (var key in sectionOrder)
        {
            foreach (var item in items)
            {
                if (GetSectionKey(item) == key)
                {
                    grouped.Add(item);
                }
            }
        }

        return grouped;
    }

    /// <summary>
    /// Clicking the same column reverses the direction; a different column starts ascending.
    /// </summary>
    public void OnHeaderClick(ColumnTag col)
    {
        if (col == sortColumn)
        {
            this.sortAscend = !this.sortAscend;
        }
        else
        {
            sortColumn = col;
            this.sortAscend = true;
        }

        // Columns are looked up by contract key, as the rows show them; an item with none yet sorts
        // on empty columns and stays in the list.
        var list = from item in MyModel.SelectedList
                   select new { Item = item, Column = MyModel.SymbolColumns.GetValueOrDefault(item.Contract.GetKey()) ?? new SymbolColumn() };

        // Tags missing from this map fall back to sorting by Symbol.
        if (!new Dictionary<ColumnTag, Func<dynamic, object>>()
            {
                { ColumnTag.Type, x => x.Column.Type },
                { ColumnTag.Symbol, x => x.Item.Symbol },
                { ColumnTag.Change, x => x.Column.ChangeD1 },
                { ColumnTag.HighLow, x => x.Column.HighLowD1 },
                { ColumnTag.DiffFirst, x => x.Column.DiffFirst },
                { ColumnTag.DiffLast, x => x.Column.DiffLast },
                { ColumnTag.Volp, x => x.Column.VolpD1 },
                { ColumnTag.CurrentAmountUsd, x => x.Column.CurrentAmountUsd },
                { ColumnTag.Profit, x => x.Column.Profit },
                { ColumnTag.SuggestedAmountUsd, x => x.Column.SuggestedAmountUsd },
                { ColumnTag.InScore, x => x.Column.InScore },
                { ColumnTag.OutScore, x => x.Column.OutScore },
                { ColumnTag.Action, x => x.Column.Action },
            }.TryGetValue(col, out var method))
        {
            method = x => x.Item.Symbol;
        }

        // OrderBy is stable, so rows with equal keys keep their previous relative order.
        var sortedItems = (sortAscend ? list.OrderBy(method) : list.OrderByDescending(method))
            .Select(x => (BaseListItem)x.Item).ToList();

        // Regrouping keeps the sort within each section, and sections are ordered by their first
        // row in the sorted result. This becomes the shared list that GetDisplayOrderedItems reads
        // next.
        MyModel.SelectedList = ShouldShowSectionHeaders() ? GroupBySectionOrder(sortedItems) : sortedItems;
        _displayList = GetDisplayOrderedItems();
        StateHasChanged();
    }

    private async Task OnRowClick(BaseListItem item)
    {
        if (OnRowSelected.HasDelegate)
        {
            await OnRowSelected.InvokeAsync(item);
        }
    }

    private async Task OnBuyClickAsync(BaseListItem item)
    {
        if (OnBuyClick.HasDelegate)
        {
            await OnBuyClick.InvokeAsync(item);
        }
    }

    private async Task OnSellClickAsync(BaseListItem item)
    {
        if (OnSellClick.HasDelegate)
        {
            await OnSellClick.InvokeAsync(item);
        }
    }

    private async Task OnChartClickAsync(BaseListItem item)
    {
        if (OnChartClick.HasDelegate)
        {
            await OnChartClick.InvokeAsync(item);
        }
    }

    /// <summary>
    /// Uses the trimmed LongName from SymbolDetails. It falls back to Symbol when there is no entry
    /// or the name is null or blank after trimming.
    /// </summary>
    private static string GetContractFullName(BaseListItem item)
    {
        var key = item.Contract.GetKey();
        if (MyModel.SymbolDetails.TryGetValue(key, out var detail))
        {
            var longName = detail?.LongName?.Trim();
            if (!string.IsNullOrEmpty(longName))
            {
                return longName;
            }
        }

        return item.Symbol;
    }
}
