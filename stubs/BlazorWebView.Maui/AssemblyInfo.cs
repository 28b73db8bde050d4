// Stands in for Microsoft.AspNetCore.Components.WebView.Maui's assembly attributes: maps its namespace
// into MAUI's default XAML namespace, so <BlazorWebView> and <RootComponent> need no prefix.
[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]
