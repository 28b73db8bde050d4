/*
 * Application class that logs entry, loads its XAML and opens a window titled BelraRel hosting
 * MainPage.
 */
namespace BelraRel;

public partial class App : Application
{
	public App()
	{
		LogTool.LogMethodEntry();

		InitializeComponent();
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		LogTool.LogMethodEntry();

		return new Window(new MainPage())
		{
			Title = "BelraRel"
		};
	}
}
