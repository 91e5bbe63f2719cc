/*
 * Returns the bold Brirotro font name in each platform's form, or an empty string elsewhere.
 */
using System;
using Xamarin.Forms;

namespace JalmeRix.Util
{
    public static class Fonts
    {
        public static String GetFont() => Device.RuntimePlatform switch
        {
            Device.Android => "Brirotro-Bold.ttf#Brirotro",
            Device.iOS => "Brirotro-Bold",
            _ => "",
        };
    }
}
