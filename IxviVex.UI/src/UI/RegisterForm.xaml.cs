/*
 * Registers a product from a dialog, using the email, serial number and product id on its view
 * model, or starts a trial with only email and product id. Either way, a result with no error text
 * has its token copied to the window and the view model, then the dialog closes with DialogResult
 * true. Otherwise the returned error is shown and the dialog stays open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IxviVex.Models;

namespace IxviVex.UI
{
	/// <summary>
	/// Interaction logic for RegisterForm.xaml
	/// </summary>
	public partial class RegisterForm : Window
	{
		/// <summary>
		/// Set only on success, so callers can read it after the dialog closes.
		/// </summary>
		public string newRegistrationToken = null;

		public RegisterForm(RegisterViewModel vm)
		{
			InitializeComponent();

			this.DataContext = vm;

			// While a trial is already running, the trial button is hidden and this dialog can't
			// request another trial.
			if (vm.isInTrial)
			{
				btnTrial.Visibility = Visibility.Hidden;
			}
		}

		private async void Button_Click(object sender, RoutedEventArgs e)
		{
			Registration result = null;

			result = await Registrations.RegisterSerialNumber(
				((RegisterViewModel)this.DataContext).emailAddress,
				((RegisterViewModel)this.DataContext).newSerialNumber,
				((RegisterViewModel)this.DataContext).productId);

			// Success needs a non-null result whose error is blank. Any error text, even with a
			// token, counts as failure.
			if (result != null && string.IsNullOrWhiteSpace(result.error))
			{
				((RegisterViewModel)this.DataContext).newRegistrationToken = this.newRegistrationToken = result?.token;

				// Returns true from ShowDialog, telling the caller a fresh token is available.
				DialogResult = true;
				this.Close();
			}
			else
			{
				MessageBox.Show(result.error ?? "", eibMRcQ0Ks0IoRspGg.e4C95TCrIaf4yGe7oL.e6ehhpDAp(16972), MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private async void btnTrial_Click(object sender, RoutedEventArgs e)
		{
			Registration result = null;

			result = await Registrations.StartTrial(
				((RegisterViewModel)this.DataContext).emailAddress,
				((RegisterViewModel)this.DataContext).productId);

			// Uses the same success test and token handoff as the serial-number path.
			if (result != null && string.IsNullOrWhiteSpace(result.error))
			{
				((RegisterViewModel)this.DataContext).newRegistrationToken = this.newRegistrationToken = result?.token;

				DialogResult = true;
				this.Close();
			}
			else
			{
				MessageBox.Show(result.error ?? "", eibMRcQ0Ks0IoRspGg.e4C95TCrIaf4yGe7oL.e6ehhpDAp(17008), MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}
	}
}
