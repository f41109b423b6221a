/*
 * Modal confirmation window. It falls back to the resource title when none is given and can hide
 * Cancel. OK sets DialogResult to true and Cancel to false; when the window is shown with
 * ShowDialog, that also closes it.
 */
using Zalsavex.Plugin.Resources;
using System.Windows;

namespace Zalsavex.Plugin.Installer.ViewsDialogs
{
	public partial class ConfirmationDialog : Window
	{
		public ConfirmationDialog(string message, string title = "", bool cancelButtonVisible = true)
		{
			InitializeComponent();
			this.Title = string.IsNullOrEmpty(title) ? UIStrings.ConfirmationDialogTitle : title;
			MessageBlock.Text = message;
			CancelButton.Visibility = cancelButtonVisible ? Visibility.Visible : Visibility.Collapsed;
        }

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
