/*
 * Named app colours as static properties; each read builds a new Color from its hex string, since
 * the expression body runs on every access.
 */
using Xamarin.Forms;

namespace JalmeRix.Util
{
    public static class PSColor
    {
		public static Color Blue => Color.FromHex("#0047bb");
		public static Color Green => Color.FromHex("#00c389");
		public static Color Grape => Color.FromHex("#7f56c5");
		public static Color Red => Color.FromHex("#ff585d");

		public static Color AlmostWhite => Color.FromHex("#f4f7f8");
		public static Color Silver => Color.FromHex("#dde1e9");
		public static Color Grey => Color.FromHex("#7d868c");
		public static Color AlmostBlack => Color.FromHex("#1d1f29");
	}
}
