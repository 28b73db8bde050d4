/*
 * Loads the saved AppSettings through AppSettingsService when the page initializes, copies them
 * into a private mutable SettingsModel that the form inputs bind to, and on a valid submit
 * converts the model back and saves it, then reports success or failure in an alert. The markup is
 * built by hand. BuildRenderTree emits the title, the heading, the optional status alert and an
 * EditForm whose child content is BuildForm. The AddTextInput, AddCheckbox and AddRadioGroup
 * helpers each wrap their output in a region, so their inner sequence numbers can restart at 0.
 * SaveAsync is the only writer of _saving, _status and _statusIsError after startup, and the next
 * render shows their values.
 */
using System.Linq.Expressions;
using LanbeVik.Shared.Components;
using LanbeVik.Shared.Interfaces;
using LanbeVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace LanbeVik.Shared.Pages;

[Route("/Settings")]
public partial class Settings : BasePage
{
    /// <summary>
    /// Supplies every localized string here: title, appearance and theme or language labels, save
    /// button text and the saved message.
    /// </summary>
    [Inject] private LocalizerService L { get; set; } = default!;

    [Inject] private AppSettingsService AppSettingsService { get; set; } = default!;

    [Inject] private IFormFactor FormFactor { get; set; } = default!;

    /// <summary>
    /// Starts as a default instance so EditForm has a non-null Model before OnInitializedAsync
    /// replaces it with the loaded values.
    /// </summary>
    private SettingsModel _model = new();

    /// <summary>
    /// While true, the submit button is disabled and shows the saving text instead of the save
    /// text.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Null or empty hides the alert. Otherwise _statusIsError picks alert-danger over
    /// alert-success.
    /// </summary>
    private string? _status;
    private bool _statusIsError;


    /// <summary>
    /// Expression-bodied, so FormFactor is queried again on every render of the footer rather than
    /// cached.
    /// </summary>
    private string _factor => FormFactor.GetFormFactor();
    private string _platform => FormFactor.GetPlatform();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.GetString("Settings.Title"))));
        builder.CloseComponent();

        builder.OpenElement(3, "h3");
        builder.AddContent(4, L.GetString("Settings.Title"));
        builder.CloseElement();

        // The alert exists only after a save attempt, because SaveAsync is the only code that sets
        // _status.
        if (!string.IsNullOrEmpty(_status))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "alert " + (_statusIsError ? "alert-danger" : "alert-success"));
            builder.AddAttribute(7, "role", "alert");
            builder.AddContent(8, _status);
            builder.CloseElement();
        }

        builder.OpenComponent<EditForm>(9);
        builder.AddComponentParameter(10, "Model", _model);
        // Binding the callback to this makes the component re-render after SaveAsync. EditForm
        // invokes it only when the DataAnnotationsValidator finds no errors.
        builder.AddComponentParameter(11, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        // Ignores the EditContext and hands BuildForm over as the fragment, so the form body is
        // rebuilt on each render of the EditForm.
        builder.AddAttribute(12, "ChildContent", (RenderFragment<EditContext>)(context => BuildForm));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the validator and summary, then one grid row of four cards: gateway path, account,
    /// appearance and Flex settings. The Flex card's footer holds the submit button. Sequence
    /// numbers are fixed literals that increase through the method; each helper call takes a single
    /// outer number.
    /// </summary>
    private void BuildForm(RenderTreeBuilder b)
    {
        b.OpenComponent<DataAnnotationsValidator>(0);
        b.CloseComponent();
        b.OpenComponent<ValidationSummary>(1);
        b.CloseComponent();

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "row g-3");

        // IB Gateway
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "col-12 col-lg-6");
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "card");
        b.AddMarkupContent(8, "<div class=\"card-header\">IB Gateway</div>");
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "card-body");
        b.AddMarkupContent(11, "<div class=\"mb-2 text-secondary small\">\n                        用於自動啟動 IB Gateway（Windows 會優先使用此路徑；空白則改用常見預設路徑）。\n                    </div>");
        b.AddMarkupContent(12, "<label class=\"form-label\">IB Gateway 路徑</label>");
        // The placeholder is the only text-input call here that passes the optional argument.
        AddTextInput(b, 13, _model.IbGatewayPath, v => _model.IbGatewayPath = v, () => _model.IbGatewayPath,
            "例如：C:\\Jts\\ibgateway\\1036\\run.bat 或 ibgateway.exe");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // 帳戶
        b.OpenElement(14, "div");
        b.AddAttribute(15, "class", "col-12 col-lg-6");
        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "card");
        b.AddMarkupContent(18, "<div class=\"card-header\">帳戶（只保存帳號，不保存密碼）</div>");
        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "card-body");

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "mb-3");
        b.AddMarkupContent(23, "<label class=\"form-label\">IBKR 帳號</label>");
        AddTextInput(b, 24, _model.IbkrUsername, v => _model.IbkrUsername = v, () => _model.IbkrUsername);
        b.CloseElement();

        b.OpenElement(25, "div");
        b.AddAttribute(26, "class", "mb-3");
        b.AddMarkupContent(27, "<label class=\"form-label\">Youtube 帳號</label>");
        AddTextInput(b, 28, _model.YtUsername, v => _model.YtUsername = v, () => _model.YtUsername);
        b.CloseElement();

        b.OpenElement(29, "div");
        b.AddAttribute(30, "class", "mb-3");
        // The id string becomes both the input id and the label's for attribute, so it must be
        // unique on the page.
        AddCheckbox(b, 31, "allow-order-place", _model.AllowOrderPlace, v => _model.AllowOrderPlace = v, () => _model.AllowOrderPlace,
            "AllowOrderPlace：允許向 IB 送出委託（關閉時手動下單與自動下單皆不送單）");
        b.CloseElement();

        b.OpenElement(32, "div");
        b.AddAttribute(33, "class", "mb-0");
        AddCheckbox(b, 34, "auto-trade-alert", _model.AutoTradeEnabled, v => _model.AutoTradeEnabled = v, () => _model.AutoTradeEnabled,
            "依 Alert 自動下單（In 買入／Out 賣出，金額為 SuggestedAmountUsd；須開啟 AllowOrderPlace）");
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // 外觀與語言
        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "col-12");
        b.OpenElement(37, "div");
        b.AddAttribute(38, "class", "card");
        b.OpenElement(39, "div");
        b.AddAttribute(40, "class", "card-header");
        b.AddContent(41, L.GetString("Settings.Appearance"));
        b.CloseElement();
        b.OpenElement(42, "div");
        b.AddAttribute(43, "class", "card-body");
        b.OpenElement(44, "div");
        b.AddAttribute(45, "class", "mb-2 text-secondary small");
        b.AddContent(46, L.GetString("Settings.ThemeDescription"));
        b.CloseElement();
        // Each tuple is (enum value, element id, label). The radio whose value equals _model.Theme
        // renders checked.
        AddRadioGroup(b, 47, _model.Theme, v => _model.Theme = v, () => _model.Theme,
            (AppSettings.ThemeMode.Dark, "theme-dark", L.GetString("Settings.DarkMode")),
            (AppSettings.ThemeMode.Light, "theme-light", L.GetString("Settings.LightMode")));
        b.OpenElement(48, "div");
        b.AddAttribute(49, "class", "mt-3 pt-3 border-top");
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "mb-2 text-secondary small");
        b.AddContent(52, L.GetString("Settings.LanguageDescription"));
        b.CloseElement();
        AddRadioGroup(b, 53, _model.Language, v => _model.Language = v, () => _model.Language,
            (AppSettings.LanguageMode.English, "lang-en", L.GetString("Settings.English")),
            (AppSettings.LanguageMode.TraditionalChinese, "lang-zh", L.GetString("Settings.TraditionalChinese")));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // IBKR Flex Web Service
        b.OpenElement(54, "div");
        b.AddAttribute(55, "class", "col-12");
        b.OpenElement(56, "div");
        b.AddAttribute(57, "class", "card");
        b.AddMarkupContent(58, "<div class=\"card-header\">IBKR Flex Web Service</div>");
        b.OpenElement(59, "div");
        b.AddAttribute(60, "class", "card-body");
        b.AddMarkupContent(61, "<div class=\"mb-2 text-secondary small\">\n                        這些設定會套用到 Flex 下載交易記錄（`GetTradeFlex()`）。若未設定，Flex 下載會直接提示並跳過。\n                    </div>");
        b.OpenElement(62, "div");
        b.AddAttribute(63, "class", "row g-3");
        b.OpenElement(64, "div");
        b.AddAttribute(65, "class", "col-12 col-lg-6");
        b.AddMarkupContent(66, "<label class=\"form-label\">Token</label>");
        AddTextInput(b, 67, _model.FlexToken, v => _model.FlexToken = v, () => _model.FlexToken);
        b.CloseElement();
        b.OpenElement(68, "div");
        b.AddAttribute(69, "class", "col-12 col-lg-6");
        b.AddMarkupContent(70, "<label class=\"form-label\">QueryId</label>");
        AddTextInput(b, 71, _model.FlexQueryId, v => _model.FlexQueryId = v, () => _model.FlexQueryId);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // The submit button sits in this footer, and it works because the whole card is rendered
        // inside the EditForm.
        b.OpenElement(72, "div");
        b.AddAttribute(73, "class", "card-footer d-flex align-items-center justify-content-between");
        b.OpenElement(74, "div");
        b.AddAttribute(75, "class", "text-secondary small");
        b.AddMarkupContent(76, "\n                        Platform: ");
        b.AddContent(77, _platform);
        b.AddContent(78, " / ");
        b.AddContent(79, _factor);
        b.CloseElement();
        b.OpenElement(80, "button");
        b.AddAttribute(81, "type", "submit");
        b.AddAttribute(82, "class", "btn btn-primary");
        // A false bool attribute is omitted from the rendered element, so the button is enabled
        // whenever _saving is false.
        b.AddAttribute(83, "disabled", _saving);
        b.AddContent(84, _saving ? L.GetString("Settings.Saving") : L.GetString("Settings.SaveButton"));
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// value, setter and expression must all name the same model property. ValueExpression lets
    /// EditForm tie validation messages to that field. When placeholder is null, sequence 2 is
    /// skipped, which is allowed because sequence numbers only need to increase.
    /// </summary>
    private void AddTextInput(RenderTreeBuilder b, int sequence, string value, Action<string> setter,
        Expression<Func<string>> expression, string? placeholder = null)
    {
        // The region gives this block its own sequence space, so inner numbers 0 through 5 cannot
        // collide with the caller's numbers.
        b.OpenRegion(sequence);
        b.OpenComponent<InputText>(0);
        b.AddComponentParameter(1, "class", "form-control");
        if (placeholder != null)
        {
            b.AddComponentParameter(2, "placeholder", placeholder);
        }
        b.AddComponentParameter(3, "Value", value);
        b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
        b.AddComponentParameter(5, "ValueExpression", expression);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Renders an InputCheckbox and a label linked to it through id, both inside a form-check div,
    /// under one region.
    /// </summary>
    private void AddCheckbox(RenderTreeBuilder b, int sequence, string id, bool value, Action<bool> setter,
        Expression<Func<bool>> expression, string label)
    {
        b.OpenRegion(sequence);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-check");
        b.OpenComponent<InputCheckbox>(2);
        b.AddComponentParameter(3, "class", "form-check-input");
        b.AddComponentParameter(4, "id", id);
        b.AddComponentParameter(5, "Value", value);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, setter));
        b.AddComponentParameter(7, "ValueExpression", expression);
        b.CloseComponent();
        b.OpenElement(8, "label");
        b.AddAttribute(9, "class", "form-check-label");
        b.AddAttribute(10, "for", id);
        b.AddContent(11, label);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// InputRadioGroup owns the binding. Each InputRadio inside finds its enclosing group and is
    /// checked when its Value equals the group's current value. With options (Dark, Light) and
    /// value Light, only the second radio is checked.
    /// </summary>
    private void AddRadioGroup<T>(RenderTreeBuilder b, int sequence, T value, Action<T> setter,
        Expression<Func<T>> expression, params (T Value, string Id, string Label)[] options)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<InputRadioGroup<T>>(0);
        b.AddComponentParameter(1, "Value", value);
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<T>(this, setter));
        b.AddComponentParameter(3, "ValueExpression", expression);
        // The loop reuses sequences 7 through 16 on every iteration. Blazor's diff accepts
        // repeated numbers within a loop and matches the siblings by position.
        b.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(5, "div");
            content.AddAttribute(6, "class", "d-flex flex-wrap gap-3");
            foreach (var option in options)
            {
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "form-check");
                content.OpenComponent<InputRadio<T>>(9);
                content.AddComponentParameter(10, "class", "form-check-input");
                content.AddComponentParameter(11, "id", option.Id);
                content.AddComponentParameter(12, "Value", option.Value);
                content.CloseComponent();
                content.OpenElement(13, "label");
                content.AddAttribute(14, "class", "form-check-label");
                content.AddAttribute(15, "for", option.Id);
                content.AddContent(16, option.Label);
                content.CloseElement();
                content.CloseElement();
            }
            content.CloseElement();
        }));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The base initialization runs first. Any exception from LoadAsync is not caught here and
    /// propagates.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        var s = await AppSettingsService.LoadAsync();

        // The model is replaced, not updated field by field, so the inputs rebind to the new
        // instance on the next render.
        _model = SettingsModel.From(s);
    }

    /// <summary>
    /// Clears the previous status before saving. Because the handler awaits, the component renders
    /// once at the first await with _saving true, then again after completion with the final
    /// status. The finally block resets _saving even on failure.
    /// </summary>
    private async Task SaveAsync()
    {   
        _saving = true;
        _status = null;
        _statusIsError = false;
        try
        {
            var s = _model.ToSettings();
            await AppSettingsService.SaveAsync(s);
            _status = L.GetString("Settings.Saved");
        }
        catch (Exception ex)
        {
            // The failure text is a fixed prefix followed by the exception message, and it
            // switches the alert to the danger style.
            _status = "儲存失敗：" + ex.Message;
            _statusIsError = true;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Mutable copy of AppSettings that the inputs edit, so the loaded settings object is never
    /// modified directly. From and ToSettings map the same nine properties in both directions.
    /// </summary>
    private sealed class SettingsModel
    {
        public string IbGatewayPath { get; set; } = "";

        public string IbkrUsername { get; set; } = "";

        public string YtUsername { get; set; } = "";

        public string FlexToken { get; set; } = "";

        public string FlexQueryId { get; set; } = "";

        public AppSettings.ThemeMode Theme { get; set; }

        /// <summary>
        /// These initializers matter only for the placeholder instance shown before loading,
        /// because From sets every property.
        /// </summary>
        public AppSettings.LanguageMode Language { get; set; } = AppSettings.LanguageMode.TraditionalChinese;

        public bool AllowOrderPlace { get; set; } = true;

        public bool AutoTradeEnabled { get; set; }

        /// <summary>
        /// A missing AllowOrderPlace in storage (null) becomes true. For example, a null value
        /// loads as a checked box.
        /// </summary>
        public static SettingsModel From(AppSettings s) => new()
        {
            IbGatewayPath = s.IbGatewayPath,
            IbkrUsername = s.IbkrUsername,
            YtUsername = s.YtUsername,
            FlexToken = s.FlexToken,
            FlexQueryId = s.FlexQueryId,
            Theme = s.Theme,
            Language = s.Language,
            AllowOrderPlace = s.AllowOrderPlace ?? true,
            AutoTradeEnabled = s.AutoTradeEnabled,
        };

        /// <summary>
        /// Builds a fresh AppSettings. AllowOrderPlace is always written as an explicit true or
        /// false, so a stored null becomes a concrete value after the first save.
        /// </summary>
        public AppSettings ToSettings() => new()
        {
            IbGatewayPath = IbGatewayPath,
            IbkrUsername = IbkrUsername,
            YtUsername = YtUsername,
            FlexToken = FlexToken,
            FlexQueryId = FlexQueryId,
            Theme = Theme,
            Language = Language,
            AllowOrderPlace = AllowOrderPlace,
            AutoTradeEnabled = AutoTradeEnabled,
        };
    }
}
