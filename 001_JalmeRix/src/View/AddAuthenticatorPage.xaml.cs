/*
 * Collects a name and an activation code, builds a one-time-password token from them, and stores
 * it in the shared configuration. The title starts as a fixed prefix plus the current UTC date, so
 * its label is shown from the start. The Add button is enabled only when both entries have text
 * and the code length is 6 to 8 or 32. The click handler applies the same length rule to choose
 * the token type. Focus handlers swap each entry's placeholder for its label.
 */
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Strings;
using JalmeRix.Util;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix.View
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AddAuthenticatorPage : ContentPage
	{
		private AuthenticatorView _view;
		public AddAuthenticatorPage(AuthenticatorView view)
		{
			InitializeComponent();

			_view = view;
			this.TitleEntry.Text = "Brirotro " + DateTime.UtcNow.ToString("yyyy-MM-dd");
			// The title already has text here, so its label is shown instead of waiting for a
			// focus event.
			this.LabelName.IsVisible = true;
		}

		protected override void OnAppearing()
		{
			ActivationEntry.Focus();
		}

		private async void Add_Clicked(object sender, EventArgs e)
		{
			var code = ActivationEntry.Text ?? "";

			// Length alone picks the type: 6 to 8 characters, e.g. "A1B2C3", become a BRIROTRO
			// token; exactly 32 become TOTP; 9 to 31 are rejected.
			if (code.Length >= 6 && code.Length <= 8) // PS-Code
			{
				await AddToken(TitleEntry.Text, code, OathType.BRIROTRO);
			}
			else if (code.Length == 32) // TOTP
			{
				// Uppercasing means lower- and upper-case input for the same code reach OtpToken
				// as the same string.
				await AddToken(TitleEntry.Text, code.ToUpper(), OathType.TOTP);
			}
			else
			{
				await DisplayAlert(PsStrings.Error, PsStrings.AlertInvalidActivationCode + " " + code, PsStrings.OK);
			}
		}

		private async Task AddToken(string title, string secret, OathType type)
		{
			OtpToken otp = new OtpToken(title, secret, type);

			// Duplicates are found by the token's secret bytes, not by title, so the same code
			// under a new name is still refused.
			if (ConfigurationStatic.Instance.Authenticators.Any(x => this.Compare(x.OathSettings.Secret, otp.OathSettings.Secret)))
			{
				DependencyService.Get<IMessage>().LongAlert(PsStrings.AlertAuthenticatorExist);
				return;
			}

			ConfigurationStatic.Instance.Authenticators.Add(otp);
			ConfigurationStatic.Instance.Save(ConfigKey.Authenticator);
			// With no view passed in, only the stored configuration gains the token.
			_view?.Items.Add(otp);

			await Navigation.PopAsync();
		}

		private void ActivationEntry_Focused(object sender, FocusEventArgs e)
		{
			this.ActivationEntry.Placeholder = "";
			this.LabelCode.IsVisible = true;
		}

		private void ActivationEntry_Unfocused(object sender, FocusEventArgs e)
		{
			if (String.IsNullOrEmpty(ActivationEntry.Text))
			{
				this.LabelCode.IsVisible = false;
				this.ActivationEntry.Placeholder = PsStrings.LabelActivationCode;
			}
		}

		private void TitleEntry_Focused(object sender, FocusEventArgs e)
		{
			this.TitleEntry.Placeholder = "";
			this.LabelName.IsVisible = true;
		}

		private void TitleEntry_Unfocused(object sender, FocusEventArgs e)
		{
			if (String.IsNullOrEmpty(TitleEntry.Text))
			{
				this.LabelName.IsVisible = false;
				this.TitleEntry.Placeholder = PsStrings.LabelAuthenticatorName;
			}
		}

		private void ActivationEntry_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Both TextChanged handlers repeat the length rule in Add_Clicked, so any change to
			// that rule must be made in all three places.
			if (String.IsNullOrEmpty(TitleEntry.Text) || String.IsNullOrEmpty(ActivationEntry.Text))
			{
				this.Add.IsEnabled = false;
				return;
			}

			if (this.ActivationEntry.Text.Length >= 6 && this.ActivationEntry.Text.Length <= 8
				|| this.ActivationEntry.Text.Length == 32)
			{
				this.Add.IsEnabled = true;
			}
			else
			{
				this.Add.IsEnabled = false;
			}
		}

		private void TitleEntry_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (!String.IsNullOrEmpty(TitleEntry.Text) && !String.IsNullOrEmpty(ActivationEntry.Text)
				&& (this.ActivationEntry.Text.Length >= 6 && this.ActivationEntry.Text.Length <= 8
				|| this.ActivationEntry.Text.Length == 32))
			{
				this.Add.IsEnabled = true;
			}
			else
			{
				this.Add.IsEnabled = false;
			}
		}

		/// <summary>
		/// Byte-by-byte equality: a length mismatch returns false before any element is read.
		/// </summary>
		private bool Compare(byte[] arr1, byte[] arr2)
		{
			if (arr1.Length != arr2.Length)
				return false;
			for (int i = 0; i < arr1.Length; i++)
				if (arr1[i] != arr2[i])
					return false;
			return true;
		}

		private void TitleEntry_Completed(object sender, EventArgs e)
		{
			this.ActivationEntry.Focus();
		}
	}
}
