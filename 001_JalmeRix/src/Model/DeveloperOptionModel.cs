using JalmeRix.Service;
using JalmeRix.Strings;
using JalmeRix.Util;

using Xamarin.Forms;

namespace JalmeRix.Model
{
	/// <summary>
	/// DeveloperOption model.
	/// </summary>
	public class DeveloperOptionModel
	{
		/// <summary>
		/// The debug description.
		/// </summary>
		public string DebugDescription
		{
			// Reads the storage state on every get, so the text follows the current debug setting
			// without a change notification.
			get
			{
				if (DependencyService.Get<IStorage>().IsWriteable())
				{
					return PsStrings.DescriptionDebugEnabled;
				}
				else
				{
					return PsStrings.DescriptionDebugDisabled;
				}
			}
		}

		/// <summary>
		/// The send log description.
		/// </summary>
		public string SendLogDescription
		{
			get
			{
				// The size is whatever PsLog reports at the moment the property is read.
				return PsStrings.DescriptionSendLog + " " + PsLog.Instance.FileSize() + ".";
			}
		}
	}
}
