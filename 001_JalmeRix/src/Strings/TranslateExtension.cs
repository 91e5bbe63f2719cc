/*
 * XAML markup extension that looks up the resource key in Text among the PsStrings resources for
 * the current culture. If the lookup finds nothing, it shows the key itself.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix.Strings
{
	[ContentProperty("Text")]
	public class TranslateExtension : IMarkupExtension
	{
		private const string ResourceId = "JalmeRix.Strings.PsStrings";

		/// <summary>
		/// Created on the first lookup and shared by every instance.
		/// </summary>
		private static readonly Lazy<ResourceManager> ResMgr =
			new Lazy<ResourceManager>(() =>
				new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly));
		public string Text { get; set; }

		public object ProvideValue(IServiceProvider serviceProvider)
		{
			if (Text == null)
			{
				return string.Empty;
			}

			var value = ResMgr.Value.GetString(Text, CultureInfo.CurrentCulture);

			if (value == null)
			{
				value = Text; // Returns the key, which gets displayed to the user
			}
			return value;
		}
	}
}
