/*
 * Code-behind that only loads the view's XAML markup.
 */
using System.Windows.Controls;

namespace Zalsavex.Plugin.Installer.Views
{
	public partial class FinishedView : UserControl
	{
		public FinishedView()
		{
			InitializeComponent();
		}
	}
}
