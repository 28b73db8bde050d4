/*
 * Runs a backend page where a signed-in user lists, filters, creates, edits and deletes watch-list
 * rows through IWatchListsDataService. The render tree is built by hand from three parts: filter
 * inputs, a create form bound to _createModel, and a table in which the row whose Id equals
 * _editingId is drawn as inputs bound to the detached copy in _editModel. Filtering is done in
 * memory over _rows at render time, so typing a filter never calls the service. Create, save and
 * delete each run inside the inherited LoadingSpin wrapper, set a status message, refresh the
 * in-memory data through ReloadMemoryAfterMutationAsync and then re-read the rows with LoadAsync.
 * When Auth reports no signed-in user, the page shows only a warning and loads nothing.
 */
using System.Linq.Expressions;
using LanbeVik.Shared.Components;
using LanbeVik.Shared.Contracts;
using LanbeVik.Shared.Data;
using LanbeVik.Shared.Interfaces.AppData;
using LanbeVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.JSInterop;
using LanbeVik.Shared.Model;

namespace LanbeVik.Shared.Pages.Backend
{
    /// <summary>
    /// Both BuildRenderTree and OnInitializedAsync check Auth.IsAuthenticated, so the page draws a
    /// warning instead of the table and skips loading when no user is signed in.
    /// </summary>
    [Route("/Backend/WatchLists")]
    public class WatchListsManage : BasePage
    {
        /// <summary>
        /// The data service is the only source of rows and the only target of create, update and
        /// delete calls. The fallback path in ReloadMemoryAfterMutationAsync also reads from it.
        /// </summary>
        [Inject] private IWatchListsDataService WatchLists { get; set; }
        [Inject] private AuthSessionService Auth { get; set; }
        [Inject] private LocalizerService L { get; set; }
        [Inject] private NavigationManager Nav { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        /// <summary>
        /// Used only by ReloadMemoryAfterMutationAsync, which asks for AppDbContext and
        /// IWebHostEnvironment as optional services and accepts null for either.
        /// </summary>
        [Inject] private IServiceProvider Sp { get; set; }

        /// <summary>
        /// Holds the full sorted result of the last successful LoadAsync. It is replaced as a whole
        /// and never filtered in place, so a failed reload leaves the earlier rows on screen.
        /// </summary>
        private List<WatchListRowDto> _rows = new();
        /// <summary>
        /// The two filter texts are trimmed when they are applied. An empty or whitespace-only
        /// value turns that filter off.
        /// </summary>
        private string _filterListName = "";
        private string _filterSymbol = "";
        /// <summary>
        /// An empty _status hides the alert. _statusIsError selects the danger or success style,
        /// and it also lets LoadAsync clear only error messages.
        /// </summary>
        private string _status = "";
        private bool _statusIsError;
        /// <summary>
        /// Both fields are set together by StartEdit and cleared together by CancelEdit. The table
        /// relies on _editModel being non-null whenever _editingId matches a row.
        /// </summary>
        private long? _editingId;
        private WatchListRowDto? _editModel;
        /// <summary>
        /// One instance is reused for every submission. After a successful create only SectionName
        /// and Symbol are reset, so ListName, SecType, Currency, Exchange and PrimaryExch carry
        /// over to the next entry. The STK, USD and SMART values are only initial form values. If
        /// the user clears Currency or Exchange, CreateAsync sends null and not these defaults.
        /// </summary>
        private readonly WatchListRowDto _createModel = new()
        {
            ListName = "",
            SectionName = "",
            Symbol = "",
            SecType = "STK",
            Currency = "USD",
            Exchange = "SMART",
            PrimaryExch = ""
        };

        /// <summary>
        /// This is a lazy query that runs again each time it is enumerated, which BuildRenderTree
        /// does twice. Both filters must match, and each is a case-insensitive substring test. For
        /// example, a symbol filter of " aa " is trimmed to "aa" and keeps rows whose Symbol is
        /// "AAPL" or "AAL".
        /// </summary>
        private IEnumerable<WatchListRowDto> FilteredRows => _rows.Where(r =>
        {
            if (!string.IsNullOrWhiteSpace(_filterListName) &&
                !r.ListName.Contains(_filterListName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(_filterSymbol) &&
                !r.Symbol.Contains(_filterSymbol.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        });

        /// <summary>
        /// Sequence numbers are fixed literals tied to each source position, and the diffing
        /// compares them between renders. Inside the row loop the same numbers repeat for every
        /// row. Any new element needs its own number in source order, not a computed one.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The same localized title is used for the browser title via PageTitle and for the
            // visible heading.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, L.GetString("Backend.WatchLists.Title"));
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\r\n\r\n");
            builder.OpenElement(4, "h3");
            builder.AddAttribute(5, "class", "mb-3");
            builder.AddContent(6, L.GetString("Backend.WatchLists.Title"));
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n");
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "text-secondary small mb-3");
            builder.AddContent(10, L.GetString("Backend.WatchLists.Description"));
            builder.CloseElement();

            // Only the warning is drawn here. The MessagePopup at the end lies outside this
            // if/else, so it is rendered in both cases.
            if (!Auth.IsAuthenticated)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "alert alert-warning");
                builder.AddContent(13, L.GetString("Backend.WatchLists.LoginRequired"));
                builder.CloseElement();
            }
            else
            {
                // Only one message is kept at a time. Each later SetStatus call overwrites the
                // previous message and its style.
                if (!string.IsNullOrEmpty(_status))
                {
                    builder.OpenElement(14, "div");
                    builder.AddAttribute(15, "class", "alert " + (_statusIsError ? "alert-danger" : "alert-success") + " mb-3");
                    builder.AddAttribute(16, "role", "alert");
                    builder.AddContent(17, _status);
                    builder.CloseElement();
                }

                // Filters
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "row g-3 mb-3");

                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "col-12 col-md-4");
                builder.OpenElement(22, "label");
                builder.AddAttribute(23, "class", "form-label");
                builder.AddContent(24, L.GetString("Backend.WatchLists.FilterListName"));
                builder.CloseElement();
                builder.AddMarkupContent(25, "\r\n            ");
                builder.OpenComponent<InputText>(26);
                builder.AddComponentParameter(27, "class", "form-control");
                builder.AddComponentParameter(28, "placeholder", "(optional)");
                builder.AddComponentParameter(29, "Value", _filterListName);
                // InputText reports changes on the input's change event, so a filter is applied
                // when the field loses focus or Enter is pressed, not on every keystroke. The
                // callback only stores the text and re-renders, and FilteredRows does the rest
                // during rendering.
                builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                {
                    _filterListName = value;
                    OnFilterChanged();
                }));
                // InputText needs ValueExpression alongside Value and ValueChanged to identify the
                // bound field. Each input in this file passes a lambda over the same field it
                // writes.
                builder.AddComponentParameter(31, "ValueExpression", (Expression<Func<string>>)(() => _filterListName));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(32, "\r\n        ");

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "col-12 col-md-4");
                builder.OpenElement(35, "label");
                builder.AddAttribute(36, "class", "form-label");
                builder.AddContent(37, L.GetString("Backend.WatchLists.FilterSymbol"));
                builder.CloseElement();
                builder.AddMarkupContent(38, "\r\n            ");
                builder.OpenComponent<InputText>(39);
                builder.AddComponentParameter(40, "class", "form-control");
                builder.AddComponentParameter(41, "placeholder", "(optional)");
                builder.AddComponentParameter(42, "Value", _filterSymbol);
                builder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                {
                    _filterSymbol = value;
                    OnFilterChanged();
                }));
                builder.AddComponentParameter(44, "ValueExpression", (Expression<Func<string>>)(() => _filterSymbol));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(45, "\r\n        ");

                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "col-12 col-md-4 d-flex align-items-end gap-2");
                builder.OpenElement(48, "button");
                builder.AddAttribute(49, "type", "button");
                builder.AddAttribute(50, "class", "btn btn-outline-secondary");
                // Refresh re-reads all rows from the service. The filter texts and any open edit
                // row are left unchanged.
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
                builder.AddContent(52, L.GetString("Backend.WatchLists.Refresh"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Create form
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "card mb-4");
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "card-header d-flex justify-content-between align-items-center flex-wrap gap-2");
                builder.OpenElement(57, "span");
                builder.AddContent(58, L.GetString("Backend.WatchLists.AddNew"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(59, "\r\n        ");
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "card-body");
                // The form fields are bound directly to _createModel rather than through the
                // EditContext. No validator component is placed inside this form, so a submit
                // reaches CreateAsync unless the browser blocks it.
                builder.OpenComponent<EditForm>(62);
                builder.AddComponentParameter(63, "Model", _createModel);
                // CreateAsync takes no arguments, so the EditContext supplied by OnValidSubmit is
                // not used.
                builder.AddComponentParameter(64, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, CreateAsync));
                builder.AddAttribute(65, "ChildContent", (RenderFragment<EditContext>)(context => form =>
                {
                    form.OpenElement(66, "div");
                    form.AddAttribute(67, "class", "row g-2 align-items-end");

                    form.OpenElement(68, "div");
                    form.AddAttribute(69, "class", "col-6 col-md-2");
                    form.OpenElement(70, "label");
                    form.AddAttribute(71, "class", "form-label small");
                    form.AddContent(72, L.GetString("Backend.WatchLists.ColListName"));
                    form.CloseElement();
                    form.AddMarkupContent(73, "\r\n                        ");
                    form.OpenComponent<InputText>(74);
                    form.AddComponentParameter(75, "class", "form-control form-control-sm");
                    // The required attributes on ListName and Symbol pass through to the HTML
                    // input, so the browser refuses an empty value. A value of only spaces still
                    // passes and is trimmed to an empty string in CreateAsync.
                    form.AddComponentParameter(76, "required", true);
                    form.AddComponentParameter(77, "Value", _createModel.ListName);
                    form.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _createModel.ListName = value; }));
                    form.AddComponentParameter(79, "ValueExpression", (Expression<Func<string>>)(() => _createModel.ListName));
                    form.CloseComponent();
                    form.CloseElement();
                    form.AddMarkupContent(80, "\r\n                    ");

                    form.OpenElement(81, "div");
                    form.AddAttribute(82, "class", "col-6 col-md-2");
                    form.OpenElement(83, "label");
                    form.AddAttribute(84, "class", "form-label small");
                    form.AddContent(85, L.GetString("Backend.WatchLists.ColSection"));
                    form.CloseElement();
                    form.AddMarkupContent(86, "\r\n                        ");
                    form.OpenComponent<InputText>(87);
                    form.AddComponentParameter(88, "class", "form-control form-control-sm");
                    form.AddComponentParameter(89, "Value", _createModel.SectionName);
                    form.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _createModel.SectionName = value; }));
                    form.AddComponentParameter(91, "ValueExpression", (Expression<Func<string>>)(() => _createModel.SectionName));
                    form.CloseComponent();
                    form.CloseElement();
                    form.AddMarkupContent(92, "\r\n                    ");

                    form.OpenElement(93, "div");
                    form.AddAttribute(94, "class", "col-6 col-md-2");
                    form.OpenElement(95, "label");
                    form.AddAttribute(96, "class", "form-label small");
                    form.AddContent(97, L.GetString("Backend.WatchLists.ColSymbol"));
                    form.CloseElement();
                    form.AddMarkupContent(98, "\r\n                        ");
                    form.OpenComponent<InputText>(99);
                    form.AddComponentParameter(100, "class", "form-control form-control-sm");
                    form.AddComponentParameter(101, "required", true);
                    form.AddComponentParameter(102, "Value", _createModel.Symbol);
                    form.AddComponentParameter(103, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _createModel.Symbol = value; }));
                    form.AddComponentParameter(104, "ValueExpression", (Expression<Func<string>>)(() => _createModel.Symbol));
                    form.CloseComponent();
                    form.CloseElement();
                    form.AddMarkupContent(105, "\r\n                    ");

                    form.OpenElement(106, "div");
                    form.AddAttribute(107, "class", "col-6 col-md-1");
                    // The SecType, Ccy, Exchange and PrimaryExch labels are fixed markup text and
                    // do not go through the localizer.
                    form.AddMarkupContent(108, "<label class=\"form-label small\">SecType</label>\r\n                        ");
                    form.OpenComponent<InputText>(109);
                    form.AddComponentParameter(110, "class", "form-control form-control-sm");
                    form.AddComponentParameter(111, "placeholder", "STK");
                    form.AddComponentParameter(112, "Value", _createModel.SecType);
                    form.AddComponentParameter(113, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _createModel.SecType = value; }));
                    form.AddComponentParameter(114, "ValueExpression", (Expression<Func<string>>)(() => _createModel.SecType));
                    form.CloseComponent();
                    form.CloseElement();
                    form.AddMarkupContent(115, "\r\n                    ");

                    form.OpenElement(116, "div");
                    form.AddAttribute(117, "class", "col-6 col-md-1");
                    form.AddMarkupContent(118, "<label class=\"form-label small\">Ccy</label>\r\n                        ");
                    form.OpenComponent<InputText>(119);
                    form.AddComponentParameter(120, "class", "form-control form-control-sm");
                    form.AddComponentParameter(121, "Value", _createModel.Currency);
                    form.AddComponentParameter(122, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _createModel.Currency = value; }));
                    form.AddComponentParameter(123, "ValueExpression", (Expression<Func<string>>)(() => _createModel.Currency));
                    form.CloseComponent();
                    form.CloseElement();
                    form.AddMarkupContent(124, "\r\n                    ");

                    form.OpenElement(125, "div");
                    form.AddAttribute(126, "class", "col-6 col-md-2");
                    form.AddMarkupContent(127, "<label class=\"form-label small\">Exchange</label>\r\n                        ");
                    form.OpenComponent<InputText>(128);
                    form.AddComponentParameter(129, "class", "form-control form-control-sm");
                    form.AddComponentParameter(130, "Value", _createModel.Exchange);
                    form.AddComponentParameter(131, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _createModel.Exchange = value; }));
                    form.AddComponentParameter(132, "ValueExpression", (Expression<Func<string>>)(() => _createModel.Exchange));
                    form.CloseComponent();
                    form.CloseElement();
                    form.AddMarkupContent(133, "\r\n                    ");

                    form.OpenElement(134, "div");
                    form.AddAttribute(135, "class", "col-6 col-md-2");
                    form.AddMarkupContent(136, "<label class=\"form-label small\">PrimaryExch</label>\r\n                        ");
                    form.OpenComponent<InputText>(137);
                    form.AddComponentParameter(138, "class", "form-control form-control-sm");
                    form.AddComponentParameter(139, "Value", _createModel.PrimaryExch);
                    form.AddComponentParameter(140, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _createModel.PrimaryExch = value; }));
                    form.AddComponentParameter(141, "ValueExpression", (Expression<Func<string>>)(() => _createModel.PrimaryExch));
                    form.CloseComponent();
                    form.CloseElement();
                    form.AddMarkupContent(142, "\r\n                    ");

                    form.OpenElement(143, "div");
                    form.AddAttribute(144, "class", "col-12 col-md-auto");
                    form.OpenElement(145, "button");
                    form.AddAttribute(146, "type", "submit");
                    form.AddAttribute(147, "class", "btn btn-primary btn-sm");
                    // The submit button is disabled while IsLoading is true, which stops a second
                    // create from starting while one is still running.
                    form.AddAttribute(148, "disabled", IsLoading);
                    form.AddContent(149, L.GetString("Backend.WatchLists.Create"));
                    form.CloseElement();
                    form.CloseElement();

                    form.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                // Table
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "table-responsive");
                builder.OpenElement(152, "table");
                builder.AddAttribute(153, "class", "table table-sm table-striped align-middle");
                builder.OpenElement(154, "thead");
                builder.OpenElement(155, "tr");
                // The Id and market-field headers are literal markup. The last empty header sits
                // above the column of action buttons.
                builder.AddMarkupContent(156, "<th>Id</th>\r\n                    ");
                builder.OpenElement(157, "th");
                builder.AddContent(158, L.GetString("Backend.WatchLists.ColListName"));
                builder.CloseElement();
                builder.AddMarkupContent(159, "\r\n                    ");
                builder.OpenElement(160, "th");
                builder.AddContent(161, L.GetString("Backend.WatchLists.ColSection"));
                builder.CloseElement();
                builder.AddMarkupContent(162, "\r\n                    ");
                builder.OpenElement(163, "th");
                builder.AddContent(164, L.GetString("Backend.WatchLists.ColSymbol"));
                builder.CloseElement();
                builder.AddMarkupContent(165, "\r\n                    ");
                builder.AddMarkupContent(166, "<th>SecType</th>\r\n                    ");
                builder.AddMarkupContent(167, "<th>Ccy</th>\r\n                    ");
                builder.AddMarkupContent(168, "<th>Exchange</th>\r\n                    ");
                builder.AddMarkupContent(169, "<th>PrimaryExch</th>\r\n                    <th></th>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(170, "\r\n            ");
                builder.OpenElement(171, "tbody");

                // FilteredRows is evaluated here against the current _rows and filter values. A
                // row in edit mode that no longer matches a filter is hidden, but its edit state
                // stays in place.
                foreach (var row in FilteredRows)
                {
                    // _editingId is null when no edit is open, and null never equals a row's Id,
                    // so every row is then drawn read-only. At most one row matches, because
                    // StartEdit stores a single Id.
                    if (_editingId == row.Id)
                    {
                        builder.OpenElement(172, "tr");
                        builder.OpenElement(173, "td");
                        builder.AddContent(174, row.Id);
                        builder.CloseElement();
                        builder.AddMarkupContent(175, "\r\n                            ");

                        builder.OpenElement(176, "td");
                        builder.OpenComponent<InputText>(177);
                        builder.AddComponentParameter(178, "class", "form-control form-control-sm");
                        // The inputs write only to the _editModel copy. The displayed row in _rows
                        // changes only after SaveEditAsync succeeds and LoadAsync reloads.
                        builder.AddComponentParameter(179, "Value", _editModel!.ListName);
                        builder.AddComponentParameter(180, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editModel!.ListName = value; }));
                        builder.AddComponentParameter(181, "ValueExpression", (Expression<Func<string>>)(() => _editModel!.ListName));
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(182, "\r\n                            ");

                        builder.OpenElement(183, "td");
                        builder.OpenComponent<InputText>(184);
                        builder.AddComponentParameter(185, "class", "form-control form-control-sm");
                        builder.AddComponentParameter(186, "Value", _editModel!.SectionName);
                        builder.AddComponentParameter(187, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editModel!.SectionName = value; }));
                        builder.AddComponentParameter(188, "ValueExpression", (Expression<Func<string>>)(() => _editModel!.SectionName));
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(189, "\r\n                            ");

                        builder.OpenElement(190, "td");
                        builder.OpenComponent<InputText>(191);
                        builder.AddComponentParameter(192, "class", "form-control form-control-sm");
                        builder.AddComponentParameter(193, "Value", _editModel!.Symbol);
                        builder.AddComponentParameter(194, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editModel!.Symbol = value; }));
                        builder.AddComponentParameter(195, "ValueExpression", (Expression<Func<string>>)(() => _editModel!.Symbol));
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(196, "\r\n                            ");

                        builder.OpenElement(197, "td");
                        builder.OpenComponent<InputText>(198);
                        builder.AddComponentParameter(199, "class", "form-control form-control-sm");
                        builder.AddComponentParameter(200, "Value", _editModel!.SecType);
                        builder.AddComponentParameter(201, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editModel!.SecType = value; }));
                        builder.AddComponentParameter(202, "ValueExpression", (Expression<Func<string>>)(() => _editModel!.SecType));
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(203, "\r\n                            ");

                        builder.OpenElement(204, "td");
                        builder.OpenComponent<InputText>(205);
                        builder.AddComponentParameter(206, "class", "form-control form-control-sm");
                        builder.AddComponentParameter(207, "Value", _editModel!.Currency);
                        builder.AddComponentParameter(208, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editModel!.Currency = value; }));
                        builder.AddComponentParameter(209, "ValueExpression", (Expression<Func<string>>)(() => _editModel!.Currency));
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(210, "\r\n                            ");

                        builder.OpenElement(211, "td");
                        builder.OpenComponent<InputText>(212);
                        builder.AddComponentParameter(213, "class", "form-control form-control-sm");
                        builder.AddComponentParameter(214, "Value", _editModel!.Exchange);
                        builder.AddComponentParameter(215, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editModel!.Exchange = value; }));
                        builder.AddComponentParameter(216, "ValueExpression", (Expression<Func<string>>)(() => _editModel!.Exchange));
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(217, "\r\n                            ");

                        builder.OpenElement(218, "td");
                        builder.OpenComponent<InputText>(219);
                        builder.AddComponentParameter(220, "class", "form-control form-control-sm");
                        builder.AddComponentParameter(221, "Value", _editModel!.PrimaryExch);
                        builder.AddComponentParameter(222, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editModel!.PrimaryExch = value; }));
                        builder.AddComponentParameter(223, "ValueExpression", (Expression<Func<string>>)(() => _editModel!.PrimaryExch));
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.AddMarkupContent(224, "\r\n                            ");

                        builder.OpenElement(225, "td");
                        builder.AddAttribute(226, "class", "text-nowrap");
                        builder.OpenElement(227, "button");
                        builder.AddAttribute(228, "type", "button");
                        builder.AddAttribute(229, "class", "btn btn-success btn-sm");
                        // Save and Cancel are plain buttons, not form submits, so no browser
                        // required check applies to the edit inputs.
                        builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditAsync));
                        builder.AddContent(231, L.GetString("Backend.WatchLists.Save"));
                        builder.CloseElement();
                        builder.AddMarkupContent(232, "\r\n                                ");
                        builder.OpenElement(233, "button");
                        builder.AddAttribute(234, "type", "button");
                        builder.AddAttribute(235, "class", "btn btn-outline-secondary btn-sm");
                        builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                        builder.AddContent(237, L.GetString("Backend.WatchLists.Cancel"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(238, "tr");
                        builder.OpenElement(239, "td");
                        builder.AddContent(240, row.Id);
                        builder.CloseElement();
                        builder.AddMarkupContent(241, "\r\n                            ");
                        builder.OpenElement(242, "td");
                        builder.AddContent(243, row.ListName);
                        builder.CloseElement();
                        builder.AddMarkupContent(244, "\r\n                            ");
                        builder.OpenElement(245, "td");
                        builder.AddContent(246, row.SectionName);
                        builder.CloseElement();
                        builder.AddMarkupContent(247, "\r\n                            ");
                        builder.OpenElement(248, "td");
                        builder.AddContent(249, row.Symbol);
                        builder.CloseElement();
                        builder.AddMarkupContent(250, "\r\n                            ");
                        builder.OpenElement(251, "td");
                        builder.AddContent(252, row.SecType);
                        builder.CloseElement();
                        builder.AddMarkupContent(253, "\r\n                            ");
                        builder.OpenElement(254, "td");
                        builder.AddContent(255, row.Currency);
                        builder.CloseElement();
                        builder.AddMarkupContent(256, "\r\n                            ");
                        builder.OpenElement(257, "td");
                        builder.AddContent(258, row.Exchange);
                        builder.CloseElement();
                        builder.AddMarkupContent(259, "\r\n                            ");
                        builder.OpenElement(260, "td");
                        builder.AddContent(261, row.PrimaryExch);
                        builder.CloseElement();
                        builder.AddMarkupContent(262, "\r\n                            ");

                        builder.OpenElement(263, "td");
                        builder.AddAttribute(264, "class", "text-nowrap");
                        builder.OpenElement(265, "button");
                        builder.AddAttribute(266, "type", "button");
                        builder.AddAttribute(267, "class", "btn btn-outline-primary btn-sm");
                        // Each loop iteration has its own row variable, so every Edit and Delete
                        // button captures the row it was drawn for.
                        builder.AddAttribute(268, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEdit(row)));
                        builder.AddContent(269, L.GetString("Backend.WatchLists.Edit"));
                        builder.CloseElement();
                        builder.AddMarkupContent(270, "\r\n                                ");
                        builder.OpenElement(271, "button");
                        builder.AddAttribute(272, "type", "button");
                        builder.AddAttribute(273, "class", "btn btn-outline-danger btn-sm");
                        builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(row)));
                        builder.AddContent(275, L.GetString("Backend.WatchLists.Delete"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // This enumerates FilteredRows a second time. The message appears both when
                // nothing is loaded and when the filters match no rows.
                if (!FilteredRows.Any())
                {
                    builder.OpenElement(276, "p");
                    builder.AddAttribute(277, "class", "text-secondary");
                    builder.AddContent(278, L.GetString("Backend.WatchLists.NoRows"));
                    builder.CloseElement();
                }
            }

            // The popup is outside the authentication branch, so the messagePopup field is
            // assigned on every render whether or not a user is signed in.
            builder.OpenComponent<MessagePopup>(279);
            builder.AddComponentReferenceCapture(280, value => messagePopup = (MessagePopup)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Rows are fetched here only once, on first initialization. If sign-in state changes
        /// afterwards without reinitialization, the table stays empty until Refresh or an action
        /// triggers LoadAsync.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            if (!Auth.IsAuthenticated)
            {
                return;
            }

            await LoadAsync();
        }

        private void OnFilterChanged()
        {
            // The change is already stored by the time this runs, and re-rendering re-evaluates
            // FilteredRows. No data is fetched.
            StateHasChanged();
        }

        /// <summary>
        /// Rows are sorted by ListName and then by Id, so entries of one list stay together in
        /// insertion order. On success a previous error status is cleared. On failure, the
        /// exception text becomes an error status and the old _rows are kept.
        /// </summary>
        private async Task LoadAsync()
        {
            // When CreateAsync, SaveEditAsync or DeleteAsync call this method, it runs inside
            // their own LoadingSpin call.
            await LoadingSpin(async () =>
            {
                try
                {
                    var list = await WatchLists.GetAllAsync();
                    // Sorting uses the default string comparer on ListName. Equal names are then
                    // ordered by Id, so rows 7 and 3 in list "Tech" appear as 3, then 7.
                    _rows = list
                        .OrderBy(w => w.ListName)
                        .ThenBy(w => w.Id)
                        .ToList();
                    // Only an error is cleared, so the success message just set by CreateAsync,
                    // SaveEditAsync or DeleteAsync, which call LoadAsync last, stays shown.
                    if (_statusIsError) _status = "";
                }
                catch (Exception ex)
                {
                    SetStatus(ex.Message, true);
                }

                // The re-render happens after both success and failure, so either the new rows or
                // the error alert is shown.
                StateHasChanged();
            });
        }

        /// <summary>
        /// A new DTO is built instead of sending _createModel, so the normalizing below does not
        /// change what the user sees in the form. ListName and Symbol are trimmed, and Symbol is
        /// upper-cased. Blank SecType becomes "STK", while blank Currency, Exchange and PrimaryExch
        /// become null. SectionName is sent as typed. For example, " msft " with SecType "  " is
        /// sent as Symbol "MSFT" with SecType "STK".
        /// </summary>
        private async Task CreateAsync()
        {
            await LoadingSpin(async () =>
            {
                try
                {
                    var dto = new WatchListRowDto
                    {
                        ListName = _createModel.ListName.Trim(),
                        SectionName = _createModel.SectionName,
                        Symbol = _createModel.Symbol.Trim().ToUpperInvariant(),
                        SecType = string.IsNullOrWhiteSpace(_createModel.SecType)
                            ? "STK"
                            : _createModel.SecType.Trim(),
                        Currency = string.IsNullOrWhiteSpace(_createModel.Currency)
                            ? null
                            : _createModel.Currency.Trim(),
                        Exchange = string.IsNullOrWhiteSpace(_createModel.Exchange)
                            ? null
                            : _createModel.Exchange.Trim(),
                        PrimaryExch = string.IsNullOrWhiteSpace(_createModel.PrimaryExch)
                            ? null
                            : _createModel.PrimaryExch.Trim()
                    };
                    // Any exception from this call or from the steps after it is shown as an error
                    // status. If the reload steps fail, the row has already been created, yet the
                    // success message is replaced by the error.
                    await WatchLists.CreateAsync(dto);
                    // The success message is set before LoadAsync because LoadAsync clears only
                    // error statuses, so this message survives the reload.
                    SetStatus(L.GetString("Backend.WatchLists.MsgCreated"), false);
                    _createModel.SectionName = "";
                    _createModel.Symbol = "";
                    // The in-memory data is refreshed before the rows are re-read, so both reflect
                    // the new row by the time the table renders.
                    await ReloadMemoryAfterMutationAsync();
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    SetStatus(ex.Message, true);
                }
            });
        }

        /// <summary>
        /// The copy lets CancelEdit drop changes without touching the row in _rows. Starting an
        /// edit on another row replaces the open edit and discards its unsaved changes.
        /// </summary>
        private void StartEdit(WatchListRowDto row)
        {
            _editingId = row.Id;
            _editModel = new WatchListRowDto
            {
                Id = row.Id,
                ListName = row.ListName,
                SectionName = row.SectionName,
                Symbol = row.Symbol,
                SecType = row.SecType,
                Currency = row.Currency,
                Exchange = row.Exchange,
                PrimaryExch = row.PrimaryExch
            };
        }

        private void CancelEdit()
        {
            // This is called after a successful save and after deleting the row being edited. It
            // returns every row to read-only display.
            _editingId = null;
            _editModel = null;
        }

        /// <summary>
        /// The guard covers a save with no edit open. The fields are normalized in place on
        /// _editModel with the same rules as CreateAsync, and SectionName is left untouched. If
        /// UpdateAsync throws, the edit row stays open showing the normalized values, next to the
        /// error message.
        /// </summary>
        private async Task SaveEditAsync()
        {
            if (_editModel is null)
            {
                return;
            }

            await LoadingSpin(async () =>
            {
                try
                {
                    _editModel.ListName = _editModel.ListName.Trim();
                    _editModel.Symbol = _editModel.Symbol.Trim().ToUpperInvariant();
                    // As on create, a blank SecType falls back to "STK".
                    _editModel.SecType = string.IsNullOrWhiteSpace(_editModel.SecType)
                        ? "STK"
                        : _editModel.SecType.Trim();
                    // Blank values become null, so a cleared Currency, Exchange or PrimaryExch is
                    // sent as null and not as an empty string.
                    _editModel.Currency = string.IsNullOrWhiteSpace(_editModel.Currency)
                        ? null
                        : _editModel.Currency.Trim();
                    _editModel.Exchange = string.IsNullOrWhiteSpace(_editModel.Exchange)
                        ? null
                        : _editModel.Exchange.Trim();
                    _editModel.PrimaryExch = string.IsNullOrWhiteSpace(_editModel.PrimaryExch)
                        ? null
                        : _editModel.PrimaryExch.Trim();
                    await WatchLists.UpdateAsync(_editModel);
                    SetStatus(L.GetString("Backend.WatchLists.MsgUpdated"), false);
                    // The edit is closed before the reload so the updated row renders read-only.
                    // Doing this after LoadAsync would also work, but only if no exception occurs
                    // in between.
                    CancelEdit();
                    await ReloadMemoryAfterMutationAsync();
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    SetStatus(ex.Message, true);
                }
            });
        }

        /// <summary>
        /// The browser's confirm dialog is called through JS interop and returns true only on OK. A
        /// declined confirmation returns before any spinner, service call or status change.
        /// </summary>
        private async Task DeleteAsync(WatchListRowDto row)
        {
            var ok = await JS.InvokeAsync<bool>("confirm", L.GetString("Backend.WatchLists.ConfirmDelete"));
            if (!ok)
            {
                return;
            }

            await LoadingSpin(async () =>
            {
                try
                {
                    await WatchLists.DeleteAsync(row.Id);
                    SetStatus(L.GetString("Backend.WatchLists.MsgDeleted"), false);
                    // If the deleted row was open for editing, the edit state is cleared so
                    // _editingId and _editModel do not keep referring to an Id that no longer
                    // exists.
                    if (_editingId == row.Id)
                    {
                        CancelEdit();
                    }

                    await ReloadMemoryAfterMutationAsync();
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    SetStatus(ex.Message, true);
                }
            });
        }

        /// <summary>
        /// The message and its error flag are always set together, so the alert style always
        /// matches the text shown.
        /// </summary>
        private void SetStatus(string message, bool error)
        {
            _status = message;
            _statusIsError = error;
        }

        /// <summary>
        /// After a change, this refreshes the data kept in MyModel in one of two ways. If an
        /// AppDbContext can be resolved, MyModel.InitializeData rebuilds from the database, using
        /// the directory that SystemWatchListSeeder.ResolveTvListDirectory returns for the content
        /// root, or null when no IWebHostEnvironment is registered. Otherwise, all rows are read
        /// again through the data service and passed to LoadSystemWatchListsFromDtoRows.
        /// </summary>
        private async Task ReloadMemoryAfterMutationAsync()
        {
            // GetService returns null for an unregistered service, and the as-casts also give null
            // on a type mismatch. Both cases lead to the fallback path below.
            var db = Sp.GetService(typeof(AppDbContext)) as AppDbContext;
            var webEnv = Sp.GetService(typeof(IWebHostEnvironment)) as IWebHostEnvironment;
            var tvDir = webEnv != null ? SystemWatchListSeeder.ResolveTvListDirectory(webEnv.ContentRootPath) : null;

            if (db is not null)
            {
                MyModel.InitializeData(db, tvDir);
                // The return ensures only one refresh path runs. The database path does not read
                // the service's rows here.
                return;
            }

            // This fallback makes a separate GetAllAsync call. The callers then run LoadAsync,
            // which fetches the rows once more for the table.
            var rows = await WatchLists.GetAllAsync();
            MyModel.LoadSystemWatchListsFromDtoRows(rows);
        }
    }
}
