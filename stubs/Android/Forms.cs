// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init gives
// Forms a platform on the phone (the main thread and its timers, RuntimePlatform "Android", the
// app's assemblies for DependencyService, alerts and action sheets answered by the phone's user,
// appearing events for the page on screen, renderers for Entries through the Forms registrar).
// Also the few other platform members the head calls: AndroidClientHandler,
// CardsViewRenderer.Preserve and Xamarin.Essentials' Platform.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

[assembly: Dependency(typeof(SystemResources))]

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            if (IsInitialized)
            {
                return;
            }
            IsInitialized = true;
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Forms), Page.AlertSignalName, (page, args) => PhoneDevice.Alert = args);
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(typeof(Forms), Page.ActionSheetSignalName, (page, args) => PhoneDevice.ActionSheet = args);
        }

        private class ScreenInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);

            public override Size ScaledScreenSize => new Size(360, 640);

            public override double ScalingFactor => 3;
        }

        private class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !PhoneDevice.IsMainThread;

            /// <summary>
            /// The theme is always Light in this stub, whereas Android reports the system's
            /// night-mode setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => PhoneDevice.Post(action);

            /// <summary>
            /// EnableTimer and DisableTimer do nothing in this stub, so Forms animations never get
            /// a tick. On Android, the ticker fires while animations run.
            /// </summary>
            public Ticker CreateTicker() => new NoTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                {
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
                }
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10,
                NamedSize.Small => 12,
                NamedSize.Medium => 16,
                NamedSize.Large => 20,
                _ => 14,
            };

            public Color GetNamedColor(string name) => Color.Default;

            /// <summary>
            /// The cancellation token is ignored in this stub, unlike the Android platform
            /// services, which pass it on to the request.
            /// </summary>
            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
                await new HttpClient().GetStreamAsync(uri);

            /// <summary>
            /// Always throws in this stub, whereas on Android this returns the app's isolated
            /// storage.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

            public void OpenUriAction(Uri uri) => Xamarin.Essentials.Launcher.OpenAsync(uri);

            /// <summary>The callback runs on the main thread, again after the interval while it returns true.</summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => PhoneDevice.Post(() =>
                {
                    if (callback())
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else
                        timer.Dispose();
                }), null, interval, Timeout.InfiniteTimeSpan);
            }

            public void QuitApplication() => PhoneDevice.Run(() => { lock (PhoneDevice.Activities) PhoneDevice.Activities.ToList().ForEach(a => a.Finish()); });

            /// <summary>
            /// Every view measures zero by zero in this stub, where Android measures the native
            /// view.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
        }

        private class NoTicker : Ticker
        {
            protected override void EnableTimer() { }

            protected override void DisableTimer() { }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    internal class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Gives an empty dictionary in this stub, so the Device.Styles keys that Android's
        /// provider fills resolve to nothing.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public class EntryRenderer
    {
        public EntryRenderer(Context context) { }

        public global::Android.Widget.EditText Control { get; private set; }

        public Entry Element { get; private set; }

        public void SetElement(Entry element)
        {
            var old = Element;
            Element = element;
            Control = new global::Android.Widget.EditText();
            OnElementChanged(new ElementChangedEventArgs<Entry>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Entry> e) { }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        private Xamarin.Forms.Application application;
        private bool started;

        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        /// <summary>The Forms app that a launcher activity loaded.</summary>
        public static Xamarin.Forms.Application Loaded { get; private set; }

        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            this.application = application;
            Loaded = application;
            Xamarin.Forms.Application.SetCurrentApplication(application);
            application.DescendantAdded += (sender, e) => Attach(e.Element);
            Attach(application.MainPage);
            foreach (var element in application.MainPage.Descendants()) Attach(element);
            PhoneDevice.Idle = SendAppearing;
        }

        private Page onScreen;

        /// <summary>The page that comes on screen gets Appearing, the one it replaces Disappearing.</summary>
        private void SendAppearing()
        {
            var page = PhoneDevice.PageOnScreen(application.MainPage);
            if (page == onScreen) return;
            onScreen?.SendDisappearing();
            onScreen = page;
            page?.SendAppearing();
        }

        /// <summary>Enables the element on the platform and gives an Entry its registered renderer.</summary>
        private void Attach(Element element)
        {
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
            }
            if (element is Entry entry && Registrar.Registered.GetHandlerType(entry.GetType()) is Type type)
            {
                ((EntryRenderer)Activator.CreateInstance(type, this)).SetElement(entry);
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application != null && !started)
            {
                started = true;
                application.SendStart();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            application?.SendSleep();
        }

        protected override void OnResume()
        {
            base.OnResume();
            application?.SendResume();
        }
    }
}

namespace Android.Widget
{
    public class EditText
    {
        public global::Android.Content.Res.ColorStateList BackgroundTintList { get; set; }
    }
}

namespace Xamarin.Android.Net
{
    public class AndroidClientHandler : HttpClientHandler
    {
    }
}

namespace PanCardView.Droid
{
    public static class CardsViewRenderer
    {
        public static void Preserve() { }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        /// <summary>
        /// Does nothing in this stub, whereas Xamarin.Essentials on Android keeps the activity for
        /// its later calls.
        /// </summary>
        public static void Init(global::Android.App.Activity activity, Bundle bundle) { }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults) { }
    }
}
