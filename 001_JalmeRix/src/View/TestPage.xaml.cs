/*
 * Test page that shows the log file's text on open, if the file exists. Its button asks for
 * location permission and fetches the location, logging the coordinates. UpdateLocation maps each
 * geolocation reply to a reply and message pair.
 */
using System;
using System.IO;
using System.Text;
using JalmeRix.Security;
using JalmeRix.Strings;
using JalmeRix.Service;
using Xamarin.Forms.Xaml;

namespace JalmeRix.View
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TestPage
	{
		private readonly StringBuilder SB = new StringBuilder();

		private Xamarin.Essentials.Location Location;
		private readonly Boolean LocationEnabled = true;
		private readonly double LocationExpire = 15;
		private readonly double LocationTimeout = 60;

		public TestPage()
		{
			InitializeComponent();

			if (File.Exists(PsLog.Instance.FileName))
			{
				Msg.Text = File.ReadAllText(PsLog.Instance.FileName);
			}
		}

		private async void Test_Clicked(object sender, EventArgs e)
		{
			await UpdateLocation();
		}

		/// <summary>
		/// Non-OK replies carry GetLocation's message; a denied permission gives NoPermission with
		/// the stored permission text. The result is not used by Test_Clicked.
		/// </summary>
		private async System.Threading.Tasks.Task<(LocationReply, String)> UpdateLocation()
		{
			if (LocationEnabled)
			{
				if (await PsPermissions.CheckAndRequestLocationPermissions() == Xamarin.Essentials.PermissionStatus.Granted)
				{
					var (reply, loc, exMsg) = await PsGeoLocation.GetLocation(LocationExpire, LocationTimeout);
					switch (reply)
					{
						case LocationReply.OK:
							Location = loc;
							PsLog.Instance.WriteLine($"Latitude: {loc.Latitude}, Longitude: {loc.Longitude}.");
							return (LocationReply.OK, "");

						case LocationReply.IsMock:
							return (LocationReply.IsMock, exMsg);

						case LocationReply.Exception:
							return (LocationReply.Exception, exMsg);

						case LocationReply.NotSupported:
							return (LocationReply.NotSupported, exMsg);

						case LocationReply.Disabled:
							return (LocationReply.Disabled, exMsg);

						case LocationReply.NoPermission:
							return (LocationReply.NoPermission, exMsg);
					}
				}
				else
				{
					return (LocationReply.NoPermission, PsStrings.LocationPermission);
				}
			}

			// Reached when location is off or the reply matches no case, and reports OK with no
			// message.
			return (LocationReply.OK, "");
		}

		/// <summary>
		/// Returns false at the first length or byte difference; a null array throws on Length.
		/// </summary>
		private Boolean Compare(Byte[] arr1, Byte[] arr2)
		{
			if (arr1.Length != arr2.Length)
			{
				return false;
			}

			for (Int32 i = 0; i < arr1.Length; i++)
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
