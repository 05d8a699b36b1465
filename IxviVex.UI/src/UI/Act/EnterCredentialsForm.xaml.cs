/*
 * Modal dialog that asks how to run and for credentials, prefilled with the given username. OK
 * copies the radio choice and both fields into the public properties and sets DialogResult true;
 * Cancel sets it false, so callers should read the properties only after a true result.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace IxviVex.UI.Act
{
	/// <summary>
	/// Interaction logic for EnterCredentialsForm.xaml
	/// </summary>
	public partial class EnterCredentialsForm : Window
	{
		public bool runWhenLoggedIn { get; set; }

		public string username { get; set; }

		public string password { get; set; }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public EnterCredentialsForm(string currentUsername)
		{
			InitializeComponent();
			// Both events go to one handler, so the credentials grid tracks the background option
			// in either direction.
			rbBackground.Checked += RbBackground_Checked;
			rbBackground.Unchecked += RbBackground_Checked;
			txtUsername.Text = currentUsername;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RbBackground_Checked(object sender, RoutedEventArgs e)
		{
			// IsChecked is a nullable bool, so comparing with true treats an indeterminate (null)
			// state as unchecked.
			grdCredentials.IsEnabled = rbBackground.IsChecked == true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			runWhenLoggedIn = rbLoggedIn.IsChecked == true;
			username = txtUsername.Text;
			password = txtPassword.Password;
			DialogResult = true;
			Close();
		}
	}
}
