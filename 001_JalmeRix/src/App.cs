/*
 * Decides whether the home page may be shown each time the app starts or returns from the
 * background, using lock-screen, passcode and biometric checks. It also clears stored
 * configuration when the device model changes or a reinstall is detected. On iOS, OnStart and
 * OnResume return at once and the work runs in IosOnStart, which the "Start" message triggers;
 * other platforms use OnStart and OnResume. Each path runs ShowNotificationOnLockScreen, then
 * Authenticate or RequirePasscodeCheck, keeps the result in ShowPage, and calls
 * HomePage.SelectIndex and ShowPage only when it is true. OnSleep hides the home page, and the
 * private flags stop lifecycle calls that overlap from running the checks twice.
 */
using JalmeRix.Config;
using JalmeRix.Security;
using JalmeRix.Service;
using JalmeRix.Util;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace JalmeRix
{
	public class App : Application
	{
		/// <summary>
		/// Set in the constructor to the App being built.
		/// </summary>
		public static App Instance { get; private set; }

		/// <summary>
		/// One-shot switch: when true, the next IosOnStart or OnResume skips authentication and
		/// keeps the previous ShowPage, then sets it back to false. OnStart does not read it.
		/// </summary>
		public bool SkipAuthenticate { get; set; }

		private bool ShowPage { get; set; }

		/// <summary>
		/// True while a non-iOS OnStart or OnResume runs, so an OnResume that arrives meanwhile
		/// returns early.
		/// </summary>
		private bool HasStartedOrResumed { get; set; }

		/// <summary>
		/// True while IosOnStart runs, so a second "Start" message during its await is ignored.
		/// </summary>
		private bool IsStarted { get; set; }

		/// <summary>
		/// True only while IosOnStart awaits the biometric prompt; OnSleep reads it.
		/// </summary>
		private bool IsAuthenticating { get; set; }

		/// <summary>
		/// Set by OnSleep during the iOS biometric prompt; the next IosOnStart clears it and
		/// returns without checking.
		/// </summary>
		private bool SkipResumeOnce { get; set; }

		public App()
		{
			try
			{
				// Initialize variables
				SkipAuthenticate = false;
				ShowPage = true;
				HasStartedOrResumed = false;
				IsAuthenticating = false;
				IsStarted = false;
				SkipResumeOnce = false;
				App.Instance = this;

				// Check if first-time and remove configuration when re-installed
				NewInstallationCheck();

				// NewInstallationCheck runs before this line, so any configuration reset finishes
				// before the page is created.
				MainPage = new MainPage();

				// Init 3 system services
				PsLog.Instance.Writeable = DependencyService.Get<IStorage>().IsWriteable();
				PsLog.Instance.FileName = DependencyService.Get<IEmail>().GetFileNamePath();
				// IsAuthenticated holds a UTC tick deadline. A value of 0 is never greater than
				// DateTime.UtcNow.Ticks, so Authenticate always prompts after launch.
				ConfigurationStatic.Instance.AppSettings.IsAuthenticated = 0L;

				// IosOnStart is reached only through this "Start" subscription.
				MessagingCenter.Subscribe<object>(this, "Start", async (sender) =>
				{
					await IosOnStart();
				});
			}
			catch (Exception)
			{
				// Failed to initialize system components.
			}
		}

		private async Task IosOnStart()
		{
			try
			{
				PsLog.Instance.WriteLine("iOS OnStart");

				// Example: a second "Start" arrives while the first awaits Authenticate; IsStarted
				// is true, so it logs and returns. SkipResumeOnce is consumed here.
				if (IsStarted || SkipResumeOnce)
				{
					PsLog.Instance.WriteLine(string.Format("Skip, Started.: {0}, ResumeFromBiometrics: {1}", IsStarted, SkipResumeOnce));
					SkipResumeOnce = false;
					return;
				}

				IsStarted = true;

				// Remove app icon notification
				DependencyService.Get<IIconBadge>().SetIconBadgeNumber(0);

				// A false result means an alert is already queued that opens settings and then
				// closes the app.
				if (!ShowNotificationOnLockScreen() && ShowPage)
				{
					ShowPage = false;
				}

				if (!SkipAuthenticate) 
				{
					PsLog.Instance.WriteLine(string.Format("Authenticate with biometrics: {0}.", ConfigurationStatic.Instance.AppSettings.Biometrics));
	
					if (ConfigurationStatic.Instance.AppSettings.Biometrics) 
					{
						// The flag covers only the await, so only a sleep during the prompt sets
						// SkipResumeOnce.
						IsAuthenticating = true;
						ShowPage = await Authenticate();
						IsAuthenticating = false;
					} 
					else
					{
						ShowPage = RequirePasscodeCheck();
					}
				}

				SkipAuthenticate = false;

				// If MainPage is null, nc is null and the block is skipped. A Detail that is not a
				// NavigationPage throws, and the catch logs it.
				var nc = (NavigationPage)((MainPage) MainPage)?.Detail;
				if (ShowPage && nc != null && nc.CurrentPage is View.HomePage)
				{
					var hp = nc.CurrentPage as View.HomePage;
					hp.SelectIndex(ConfigurationStatic.Instance.AppSettings.CurrentPage);
					hp.ShowPage();
				}
			}
			catch (Exception ex)
			{
				// Failed to update user interface.
				PsLog.Instance.WriteLine("iOS OnStart Exception: " + ex.Message);
			}

			// Cleared after the catch, so a failed run does not block the next "Start".
			IsStarted = false;
		}

		protected override async void OnStart()
		{
			if (Device.RuntimePlatform == Device.iOS)
			{
				return;
			}

			try
			{
				PsLog.Instance.AppendLine("OnStart()");
				HasStartedOrResumed = true;
				// Clears the deadline so every non-iOS start asks for authentication again.
				ConfigurationStatic.Instance.AppSettings.IsAuthenticated = 0L;

                // Remove app icon notification
                DependencyService.Get<IIconBadge>().SetIconBadgeNumber(0);

				if (!ShowNotificationOnLockScreen() && ShowPage)
				{
					ShowPage = false;
				}

				PsLog.Instance.AppendLine(string.Format("Authenticate with biometrics: {0}.", ConfigurationStatic.Instance.AppSettings.Biometrics));
				// Writes out the appended log lines before the biometric await.
				PsLog.Instance.Flush();

				if (ConfigurationStatic.Instance.AppSettings.Biometrics)
				{
					ShowPage = await Authenticate();
				}
				else
				{
					ShowPage = RequirePasscodeCheck();
				}

				var nc = (NavigationPage)((MainPage)MainPage)?.Detail;
				if (ShowPage && nc != null)
				{
					var hp = nc.CurrentPage as View.HomePage;
					hp.SelectIndex(ConfigurationStatic.Instance.AppSettings.CurrentPage);
					hp.ShowPage();
				}

			}
			catch (Exception ex)
			{
				// Failed to update user interface.
				PsLog.Instance.WriteLine("OnStart Exception: " + ex.Message);
			}

			// Cleared after the catch so the next OnResume is not skipped for good.
			HasStartedOrResumed = false;
		}

		protected override void OnSleep()
		{
			try
			{
				PsLog.Instance.AppendLine("OnSleep()");
				if (IsAuthenticating) {
					SkipResumeOnce = true;
				}

				var nc = (NavigationPage)((MainPage)MainPage)?.Detail;
				if (nc != null && nc.CurrentPage is View.HomePage)
				{
					PsLog.Instance.AppendLine("HidePage...");
					var hp = nc.CurrentPage as View.HomePage;
					// After this the page stays hidden until a later check sets ShowPage to true.
					hp.HidePage();
				}
			}
			catch (Exception ex)
			{
				PsLog.Instance.AppendLine("OnSleep EX: " + ex.Message);
			}

			PsLog.Instance.Flush();
		}

		protected override async void OnResume()
		{
			try
			{
				if (Device.RuntimePlatform == Device.iOS) 
				{
					return;
				}

				PsLog.Instance.AppendLine("OnResume()");
				DependencyService.Get<IIconBadge>().SetIconBadgeNumber(0);

				// Skips an OnResume that overlaps an OnStart or an earlier OnResume still
				// awaiting.
				if (HasStartedOrResumed)
				{
					PsLog.Instance.AppendLine("Skip OnStart/OnResume, already started.");
					return;
				}

				HasStartedOrResumed = true;

				if (!SkipAuthenticate) 
				{
					PsLog.Instance.AppendLine(string.Format("Authenticate with biometrics: {0}.", ConfigurationStatic.Instance.AppSettings.Biometrics));

					if (ConfigurationStatic.Instance.AppSettings.Biometrics) 
					{
						ShowPage = await Authenticate();
					} 
					else 
					{
						ShowPage = RequirePasscodeCheck();
					}
				}

				SkipAuthenticate = false;

				var nc = (NavigationPage) ((MainPage) MainPage).Detail;
				if (ShowPage && nc != null && nc.CurrentPage is View.HomePage)
				{
					var hp = nc.CurrentPage as View.HomePage;
					hp.SelectIndex(ConfigurationStatic.Instance.AppSettings.CurrentPage);
					hp.ShowPage();
				}
			}
			catch (Exception ex)
			{
				PsLog.Instance.AppendLine("OnResume EX: " + ex.Message);
			}

			PsLog.Instance.Flush();
			HasStartedOrResumed = false;
		}

		private bool RequirePasscodeCheck()
		{
			try
			{
				// Rejects only when a username is stored, the login policy requires a passcode,
				// and ILock reports the device has none.
				if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username) && 
				    ConfigurationStatic.Instance.Login.IsPasscodeLocked && 
				    !DependencyService.Get<ILock>().IsPasscodeLocked()) 
				{
					PsLog.Instance.AppendLine("Require passcode: Reject.");
					// The alert is not awaited, so the method returns false at once. After the
					// alert is dismissed, the continuation closes the app on the main thread.
					MainPage.DisplayAlert(Strings.PsStrings.AlertTitleSecurityPolicy, Strings.PsStrings.AlertMessagePasscodeRequired, Strings.PsStrings.OK).ContinueWith(
						t =>
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								DependencyService.Get<ICloseApplication>().CloseApplication();
							});
						});

					return false;
				}
			}
			catch (Exception ex)
			{
				PsLog.Instance.AppendLine("RequirePasscodeCheck EX: " + ex.Message);
			}

			// Also returns true when the check throws, after logging the exception.
			return true;
		}

		private bool ShowNotificationOnLockScreen()
		{
			try
			{
				// A violation needs a stored username, a login policy that forbids lock-screen
				// notifications, and a device setting that shows them.
				if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username) && 
				    !ConfigurationStatic.Instance.Login.ShowNotificationOnLockScreen && 
				    DependencyService.Get<ISettings>().ShowNotificationOnLockScreen()) 
				{
					MainPage.DisplayAlert(Strings.PsStrings.AlertTitleSecurityPolicy, Strings.PsStrings.AlertMessageShowNotification, Strings.PsStrings.OK).ContinueWith(
						t =>
						{
							Device.BeginInvokeOnMainThread(() =>
							{
								// Opens the app's system settings before closing.
								Xamarin.Essentials.AppInfo.ShowSettingsUI();
								DependencyService.Get<ICloseApplication>().CloseApplication();
							});
						});

					return false;
				}
			}
			catch (Exception ex)
			{
				PsLog.Instance.WriteLine("ShowNotificationOnLockScreen EX: " + ex.Message);
			}

			return true;
		}

		private async Task<bool> Authenticate()
		{
			try
			{
				// Example: a deadline later than the current UTC ticks skips the prompt and
				// returns true. A deadline of 0 always falls through.
				if (ConfigurationStatic.Instance.AppSettings.IsAuthenticated > DateTime.UtcNow.Ticks) 
				{
					return true;
				}

				var nc = (NavigationPage)((MainPage)MainPage).Detail;

				// Each of the three None… cases awaits its alert and the close continuation, then
				// returns false. Any other type goes to the platform prompt.
				switch (DependencyService.Get<Auth.IBiometrics>().BiometryType())
				{
					case BiometricsType.NoneFingerprint:
						await MainPage.DisplayAlert(
							Strings.PsStrings.TitleFingerprint, 
							Strings.PsStrings.DescriptionNoFingerprint, 
							Strings.PsStrings.CLOSE).ContinueWith(
							t =>
							{
								Device.BeginInvokeOnMainThread(() =>
								{
									DependencyService.Get<ICloseApplication>().CloseApplication();
								});
							});

						return false;

					case BiometricsType.NoneTouchId:
						await MainPage.DisplayAlert(
							Strings.PsStrings.TitleTouchID, 
							Strings.PsStrings.DescriptionNoTouchID, 
							Strings.PsStrings.CLOSE).ContinueWith(
							t =>
							{
								Device.BeginInvokeOnMainThread(() =>
								{
									DependencyService.Get<ICloseApplication>().CloseApplication();
								});
							});

						return false;

					case BiometricsType.NoneFaceId:
						await MainPage.DisplayAlert(
							Strings.PsStrings.TitleFaceID, 
							Strings.PsStrings.DescriptionNoFaceID, 
							Strings.PsStrings.CLOSE).ContinueWith(
							t =>
							{
								Device.BeginInvokeOnMainThread(() =>
								{
									DependencyService.Get<ICloseApplication>().CloseApplication();
								});
							});

						return false;

					default:
						Auth.BiometricsAuthenticationStatus result = await DependencyService.Get<Auth.IBiometrics>().Authenticate();

						PsLog.Instance.WriteLine("Authenticate Result: " + result.ToString());

						// Every status other than kAuthenticated closes the app.
						if (result != Auth.BiometricsAuthenticationStatus.kAuthenticated)
						{
							DependencyService.Get<ICloseApplication>().CloseApplication();
							return false;
						}
						return true;
				}
			}
			catch (Exception ex)
			{
				// Any exception shows a short failure message, closes the app, and falls through
				// to return false.
				PsLog.Instance.WriteLine("Authenticate EX: " + ex.Message);
				DependencyService.Get<IMessage>().ShortAlert(Strings.PsStrings.TextAuthenticationFailed);
				DependencyService.Get<ICloseApplication>().CloseApplication();
			}

			return false;
		}

		private void NewInstallationCheck()
		{
			try
			{
				// First time
				if (string.IsNullOrEmpty(ConfigurationStatic.Instance.AppSettings.Model))
				{
					// On first run the current model is stored and the method continues to the
					// FirstTimeP check.
					ConfigurationStatic.Instance.AppSettings.Model = Xamarin.Essentials.DeviceInfo.Model;
				}
				else if (ConfigurationStatic.Instance.AppSettings.Model != Xamarin.Essentials.DeviceInfo.Model)
				{
					// New the same device but different model, clear old config
					PsLog.Instance.WriteLine("Device model changed, clear old configuration.");
					// A different stored model resets the configuration, clears both flags, and
					// returns before the FirstTimeP check.
					ConfigurationStatic.Reset();

					// Reset first-time check.
					ConfigurationStatic.Instance.AppSettings.FirstTimeP = false;
					ConfigurationStatic.Instance.AppSettings.FirstTimeS = "0";
					return;
				}

				// When FirstTimeP is true and FirstTimeS is "0", the configuration is reset; any
				// other FirstTimeS keeps it. Both branches end with FirstTimeP false and
				// FirstTimeS "0".
				if (ConfigurationStatic.Instance.AppSettings.FirstTimeP)
				{
					// Use feature of keychain data will be kept when app removed (iOS only)
					if (ConfigurationStatic.Instance.AppSettings.FirstTimeS == "0")
					{
						// Re-installation, clean old configuration
						PsLog.Instance.WriteLine("Re-installation, clear old configuration.");
						ConfigurationStatic.Reset();

						// Reset first-time check.
						ConfigurationStatic.Instance.AppSettings.FirstTimeP = false;
						ConfigurationStatic.Instance.AppSettings.FirstTimeS = "0";
					}
					else
					{
						// New installation, keep everything first time run
						PsLog.Instance.WriteLine("New installation.");

						// Reset first-time check.
						ConfigurationStatic.Instance.AppSettings.FirstTimeP = false;
						ConfigurationStatic.Instance.AppSettings.FirstTimeS = "0";
					}
				}
			}
			catch
			{
				// Failed to reset.
			}
		}

		/// <summary>
		/// Returns true only when the lengths match and every index holds the same byte, stopping
		/// at the first mismatch. Two empty arrays compare equal, and a null argument throws.
		/// </summary>
		private bool Compare(byte[] arr1, byte[] arr2)
		{
			if (arr1.Length != arr2.Length)
			{
				return false;
			}

			for (int i = 0; i < arr1.Length; i++)
			{
				if (arr1[i] != arr2[i])
				{
					return false;
				}
			}

			return true;
		}
	}
}
