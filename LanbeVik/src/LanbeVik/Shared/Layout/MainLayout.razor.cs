/*
 * Lays out the page as a sidebar holding NavMenu next to a main article whose Body is wrapped in
 * an ErrorBoundary, and tags the outer div with a theme class taken from _theme.
 * OnInitializedAsync loads the saved settings to set the starting theme, then subscribes to the
 * settings service's theme and language events. Each handler re-renders the layout, and Dispose
 * removes both handlers.
 */
using LanbeVik.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;


namespace LanbeVik.Shared.Layout
{
    public class MainLayout : LayoutComponentBase, IDisposable
    {
        [Inject]
        private AppSettingsService AppSettingsService { get; set; }

        private AppSettings.ThemeMode _theme;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // Any theme value other than Light yields theme-dark, including the enum's default
            // value that _theme holds before OnInitializedAsync has assigned the loaded setting.
            builder.AddAttribute(1, "class", "page " + (_theme == AppSettings.ThemeMode.Light ? "theme-light" : "theme-dark"));

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "sidebar");
            builder.OpenComponent<NavMenu>(4);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(5, "\n\n    ");

            builder.OpenElement(6, "main");
            builder.OpenElement(7, "article");
            builder.AddAttribute(8, "class", "content px-4");
            // ErrorBoundary renders Body as its child content; if that throws, it shows
            // ErrorContent instead: a centered, full-viewport red message made of a fixed prefix
            // followed by the exception's Message.
            builder.OpenComponent<ErrorBoundary>(9);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(content => content.AddContent(11, Body)));
            builder.AddAttribute(12, "ErrorContent", (RenderFragment<Exception>)(error => content =>
            {
                content.OpenElement(13, "div");
                content.AddAttribute(14, "style", "position: fixed; width: 100%; height: 100%; display: flex; justify-content: center; align-items: center");
                content.OpenElement(15, "p");
                content.AddAttribute(16, "style", "color: red; font-weight: bold; text-align: center");
                content.AddMarkupContent(17, "發生錯誤：");
                content.AddContent(18, error.Message);
                content.CloseElement();
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
            var settings = await AppSettingsService.LoadAsync();
            _theme = settings.Theme;
            // Handlers are attached only after LoadAsync has finished, so a change raised while
            // the settings load is not picked up here.
            AppSettingsService.ThemeChanged += OnThemeChanged;
            AppSettingsService.LanguageChanged += OnLanguageChanged;

        }

        private void OnThemeChanged(AppSettings.ThemeMode theme)
        {
            _theme = theme;
            // The event can be raised outside the renderer's synchronization context, so
            // StateHasChanged is dispatched through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }
        private void OnLanguageChanged(AppSettings.LanguageMode lang)
        {
            // Nothing is stored on a language change; the layout is only re-rendered.
            InvokeAsync(StateHasChanged);
        }
        public void Dispose()
        {

            AppSettingsService.ThemeChanged -= OnThemeChanged;
            AppSettingsService.LanguageChanged -= OnLanguageChanged;

        }
    }
}
