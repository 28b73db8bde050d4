/*
 * Root page shown in the app window; logs construction, then loads its XAML.
 */
namespace BelraRel;

public partial class MainPage : ContentPage
{
	public MainPage()
	{
		LogTool.LogMethodEntry();

		InitializeComponent();
	}
}
