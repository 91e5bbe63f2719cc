// The phone: starts the app's launcher activity on the Android stand-in as Android does, shows
// what the screen holds as text, and plays the user's touches, pushes, links and camera pictures.
// Tests drive the app through the same class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Firebase.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Phone
{
    public class Phone
    {
        private static readonly Assembly App = Assembly.Load("JalmeRix.Droid");
        private readonly List<(string text, Action tap)> tappables = new List<(string, Action)>();
        private IList<MenuItem> contextMenu;
        private static string opened;

        static Phone() => DeviceSettings.Opened += what => opened = what;

        public PhoneSettings Settings { get; }

        private Phone(PhoneSettings settings) => Settings = settings;

        /// <summary>
        /// Stops the app that runs (as the system does to its process), applies the settings and
        /// starts the launcher activity, then hands the Firebase token to the messaging service.
        /// </summary>
        public static Phone Start(PhoneSettings settings)
        {
            var running = MainActivity;
            if (running != null) PhoneDevice.Run(running.Pause);
            PhoneDevice.Reset();

            DeviceSettings.DataFolder = settings.DataFolder;
            DeviceSettings.Manufacturer = settings.Manufacturer;
            DeviceSettings.Model = settings.Model;
            DeviceSettings.Name = settings.Name;
            DeviceSettings.VersionString = settings.Version;
            DeviceSettings.LocationOff = settings.LocationOff;
            DeviceSettings.Location = settings.Location == null ? null
                : new Location(settings.Location[0], settings.Location[1]) { IsFromMockProvider = settings.LocationMock };
            DeviceSettings.Granted.Clear();
            settings.Granted.ForEach(p => DeviceSettings.Granted.Add(p));
            DeviceSettings.ClipboardText = null;
            opened = null;
            PhoneDevice.SdkInt = settings.Sdk;
            PhoneDevice.AndroidId = settings.AndroidId;
            PhoneDevice.SecureLock = settings.SecureLock;
            PhoneDevice.LockPattern = settings.LockPattern;
            PhoneDevice.FingerprintHardware = settings.FingerprintHardware;
            PhoneDevice.FingerprintEnrolled = settings.FingerprintEnrolled;
            PhoneDevice.ManagedConfiguration = settings.Mdm;
            ZXing.Mobile.MobileBarcodeScanner.NextPicture = null;

            // A new process: the app's saved state is read again.
            JalmeRix.Config.ConfigurationStatic.Reload();

            var launcher = App.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            PhoneDevice.Run(() =>
            {
                var activity = (Activity)Activator.CreateInstance(launcher);
                activity.Create(null);
                activity.Start();
            });

            var phone = new Phone(settings);
            if (!string.IsNullOrEmpty(settings.FirebaseToken))
            {
                phone.Messaging(service => service.OnNewToken(settings.FirebaseToken));
            }
            phone.Settle();
            return phone;
        }

        private static Activity MainActivity
        {
            get { lock (PhoneDevice.Activities) return PhoneDevice.Activities.FirstOrDefault(a => a.GetType().GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true); }
        }

        /// <summary>Firebase hands the app's messaging service a token or a message, off the main thread.</summary>
        private void Messaging(Action<FirebaseMessagingService> deliver)
        {
            var type = App.GetTypes().First(t => typeof(FirebaseMessagingService).IsAssignableFrom(t));
            Task.Run(() => deliver((FirebaseMessagingService)Activator.CreateInstance(type))).Wait();
        }

        /// <summary>Lets the work that an action started run on for a moment.</summary>
        private void Settle()
        {
            for (int i = 0; i < 3; i++)
            {
                Thread.Sleep(100);
                PhoneDevice.Run(() => { });
            }
        }

        /// <summary>Waits until the screen shows the text; false when it has not within the time.</summary>
        public bool WaitFor(string text, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (Screen().Contains(text)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        // Screen

        /// <summary>What the screen shows, a line a thing, top to bottom.</summary>
        public string Screen() => PhoneDevice.Run(() =>
        {
            var lines = new List<string>();
            tappables.Clear();
            editables.Clear();
            holdables.Clear();
            var app = FormsAppCompatActivity.Loaded;
            if (MainActivity == null || app == null)
            {
                lines.Add("(the app is closed)");
            }
            else
            {
                var page = PhoneDevice.PageOnScreen(app.MainPage);
                var toolbar = page.ToolbarItems.Select(item =>
                {
                    string name = string.IsNullOrWhiteSpace(item.Text) ? "(blank)" : item.Text;
                    tappables.Add((name, () => ((IMenuItemController)item).Activate()));
                    return $"[{name}]";
                });
                lines.Add($"== {page.Title} == {string.Join(" ", toolbar)}".TrimEnd());
                Show(page, lines, null);
            }
            Dialogs(lines);
            return string.Join("\n", lines);
        });

        private void Dialogs(List<string> lines)
        {
            // Modal dialogs take the touches first.
            var pending = new List<(string, Action)>();
            if (contextMenu != null)
            {
                lines.Add("Context actions: " + string.Join(" ", contextMenu.Select(m => $"[{m.Text}]")));
                pending.AddRange(contextMenu.Select(m => (m.Text, (Action)(() => { contextMenu = null; ((IMenuItemController)m).Activate(); }))));
            }
            if (PhoneDevice.Alert is AlertArguments alert)
            {
                lines.Add($"Alert: {alert.Title}: {alert.Message} " + string.Join(" ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(b => $"[{b}]")));
                pending.Add((alert.Accept ?? alert.Cancel, () => Answer(alert, alert.Accept != null)));
                if (alert.Accept != null && alert.Cancel != null) pending.Add((alert.Cancel, () => Answer(alert, false)));
            }
            if (PhoneDevice.ActionSheet is ActionSheetArguments sheet)
            {
                var buttons = sheet.Buttons.Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null).ToList();
                lines.Add($"Action sheet: {sheet.Title} " + string.Join(" ", buttons.Select(b => $"[{b}]")));
                pending.AddRange(buttons.Select(b => (b, (Action)(() => { PhoneDevice.ActionSheet = null; sheet.SetResult(b); }))));
            }
            if (PhoneDevice.CredentialPrompt is var (activity, code))
            {
                lines.Add("Confirm your screen lock [OK] [Cancel]");
                pending.Add(("OK", () => { PhoneDevice.CredentialPrompt = null; activity.AnswerActivityResult(code, Result.Ok); }));
                pending.Add(("Cancel", () => { PhoneDevice.CredentialPrompt = null; activity.AnswerActivityResult(code, Result.Canceled); }));
            }
            foreach (var notification in PhoneDevice.Notifications.Values)
            {
                lines.Add($"Notification: {notification.Title}: {notification.Text} " + string.Join(" ", notification.Actions.Select(a => $"[{a.Title}]")));
                pending.AddRange(notification.Actions.Select(a => (a.Title, (Action)(() => Task.Run(a.Intent.Send)))));
            }
            lock (PhoneDevice.Toasts) lines.AddRange(PhoneDevice.Toasts.Select(t => "Toast: " + t));
            if (PhoneDevice.MailComposer is Android.Content.Intent mail)
            {
                lines.Add($"Mail: {mail.GetStringExtra(Android.Content.Intent.ExtraSubject)}: {mail.GetStringExtra(Android.Content.Intent.ExtraText)} (attached: {mail.Extras[Android.Content.Intent.ExtraStream]})");
            }
            if (opened != null) lines.Add("Opened: " + opened);
            tappables.InsertRange(0, pending);
        }

        private static void Answer(AlertArguments alert, bool result)
        {
            PhoneDevice.Alert = null;
            alert.SetResult(result);
        }

        private void Show(Element element, List<string> lines, TapGestureRecognizer tap)
        {
            if (element is VisualElement visual && !visual.IsVisible) return;
            if (element is Xamarin.Forms.View view)
            {
                tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() ?? tap;
            }
            var tapped = tap;
            var target = element as Xamarin.Forms.View;
            switch (element)
            {
                case Label label:
                    string text = Text(label);
                    if (string.IsNullOrWhiteSpace(text)) return;
                    lines.Add(text);
                    if (tapped != null) tappables.Add((text, () => tapped.SendTapped(target)));
                    Links(label);
                    return;
                case Button button:
                    lines.Add(button.IsEnabled ? $"[{button.Text}]" : $"[{button.Text}] (disabled)");
                    if (button.IsEnabled) tappables.Add((button.Text, () => ((IButtonController)button).SendClicked()));
                    return;
                case Entry entry:
                    string shown = string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : (entry.IsPassword ? new string('*', entry.Text.Length) : entry.Text);
                    lines.Add($"<{shown}>");
                    editables.Add((shown, entry));
                    if (!string.IsNullOrEmpty(entry.Placeholder)) editables.Add((entry.Placeholder, entry));
                    return;
                case Picker picker:
                    lines.Add($"<{picker.Title}: {picker.SelectedItem}>");
                    editables.Add((picker.Title, picker));
                    return;
                case Switch toggle:
                    lines.Add(toggle.IsToggled ? "(on)" : "(off)");
                    return;
                case Image image when tapped != null && image.Source is FileImageSource file:
                    lines.Add($"[{file.File}]");
                    tappables.Add((file.File, () => tapped.SendTapped(image)));
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning) lines.Add("(loading)");
                    return;
                case ListView list:
                    var cells = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        int index = i;
                        var cell = cells[i];
                        string row = Row(cell);
                        lines.Add("- " + row);
                        tappables.Add((row, () => list.NotifyRowTapped(index, cell)));
                        holdables.Add((row, cell));
                        if (cell is ViewCell rowCell) rowCell.View.Descendants().OfType<Label>().ForEach(Links);
                    }
                    return;
                case TableView table:
                    var model = ((ITableViewController)table).Model;
                    foreach (var (section, sectionIndex) in table.Root.Select((section, i) => (section, i)))
                    {
                        if (!string.IsNullOrEmpty(section.Title)) lines.Add("# " + section.Title);
                        foreach (var (cell, rowIndex) in section.Select((cell, i) => (cell, i)))
                        {
                            string row = Row(cell);
                            lines.Add("- " + row);
                            var toggle = cell is ViewCell viewCell ? viewCell.View.Descendants().OfType<Switch>().FirstOrDefault() : null;
                            if (toggle != null)
                            {
                                tappables.Add((row, () => { if (toggle.IsEnabled) toggle.IsToggled = !toggle.IsToggled; }));
                            }
                            else
                            {
                                tappables.Add((row, () => model.RowSelected(sectionIndex, rowIndex)));
                            }
                        }
                    }
                    return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Show(child, lines, tap);
            }
        }

        /// <summary>A label's tappable spans (links), tapped by their text.</summary>
        private void Links(Label label)
        {
            foreach (var span in label.FormattedText?.Spans.Where(s => s.GestureRecognizers.Count > 0) ?? Enumerable.Empty<Span>())
            {
                var spanTap = (TapGestureRecognizer)span.GestureRecognizers[0];
                tappables.Add((span.Text, () => spanTap.SendTapped(label)));
            }
        }

        private readonly List<(string text, Xamarin.Forms.View view)> editables = new List<(string, Xamarin.Forms.View)>();
        private readonly List<(string text, Cell cell)> holdables = new List<(string, Cell)>();

        private static string Text(Label label) =>
            (label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text ?? "")
                .Replace("\r\n", " ").Replace("\n", " ").Trim();

        /// <summary>A row's texts, its switch shown as (on) or (off).</summary>
        private static string Row(Cell cell)
        {
            var parts = new List<string>();
            switch (cell)
            {
                case TextCell textCell:
                    parts.Add(textCell.Text);
                    parts.Add(textCell.Detail);
                    break;
                case ViewCell viewCell:
                    foreach (var element in new Element[] { viewCell.View }.Concat(viewCell.View.Descendants()))
                    {
                        if (element is VisualElement v && !IsShown(v)) continue;
                        if (element is Label label) parts.Add(Text(label));
                        if (element is Switch toggle) parts.Add(toggle.IsToggled ? "(on)" : "(off)");
                    }
                    break;
            }
            return string.Join(" | ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        private static bool IsShown(VisualElement element)
        {
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e is VisualElement v && !v.IsVisible) return false;
                if (e is Cell) break;
            }
            return true;
        }

        // Touches

        /// <summary>Plays one of the user's lines; see README for the list.</summary>
        public void Do(string line)
        {
            var words = Words(line);
            if (words.Count == 0) return;
            string rest(int from) => string.Join(" ", words.Skip(from));
            switch (words[0])
            {
                case "tap": Tap(rest(1)); break;
                case "hold": Hold(rest(1)); break;
                case "type": Edit(words[1], view => ((Entry)view).Text = rest(2)); break;
                case "enter": Edit(rest(1), view => ((Entry)view).SendCompleted()); break;
                case "pick": Edit(words[1], view => { var p = (Picker)view; p.SelectedIndex = p.Items.IndexOf(rest(2)); }); break;
                case "menu": PhoneDevice.Run(() => ((FlyoutPage)FormsAppCompatActivity.Loaded.MainPage).IsPresented = true); break;
                case "back": PhoneDevice.Run(Back); break;
                case "camera": ZXing.Mobile.MobileBarcodeScanner.NextPicture = System.IO.Path.GetFullPath(rest(1)); break;
                // The message goes to OnMessageReceived whatever the app's state, whereas Firebase
                // on Android shows a message that carries a notification itself while the app is
                // in the background.
                case "push": Messaging(service => service.OnMessageReceived(new RemoteMessage(words.Skip(1).Select(w => w.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1])))); break;
                case "link": Link(rest(1)); break;
                case "sleep": PhoneDevice.Run(() => MainActivity?.Pause()); break;
                case "resume": PhoneDevice.Run(() => MainActivity?.Resume()); break;
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture))); break;
                case "job": Android.App.Job.JobScheduler.RunNow(int.Parse(words[1])); break;
                default: throw new ArgumentException("unknown action: " + line);
            }
            Settle();
        }

        private static List<string> Words(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }

        private void Tap(string text)
        {
            Screen();
            var target = tappables.FirstOrDefault(t => t.text == text).tap
                ?? tappables.FirstOrDefault(t => t.text != null && t.text.Contains(text)).tap
                ?? throw new ArgumentException($"nothing to tap shows \"{text}\"");
            PhoneDevice.Run(target);
        }

        private void Hold(string text)
        {
            Screen();
            var cell = holdables.FirstOrDefault(h => h.text.Contains(text)).cell ?? throw new ArgumentException($"no row shows \"{text}\"");
            contextMenu = cell.ContextActions;
        }

        private void Edit(string text, Action<Xamarin.Forms.View> edit)
        {
            Screen();
            var view = editables.FirstOrDefault(e => e.text == text).view ?? throw new ArgumentException($"no entry shows \"{text}\"");
            PhoneDevice.Run(() => edit(view));
        }

        /// <summary>
        /// When nothing is open to close, back does nothing in this stub, whereas Android's back
        /// button on the root page finishes the activity.
        /// </summary>
        private static void Back()
        {
            if (PhoneDevice.MailComposer != null) { PhoneDevice.MailComposer = null; return; }
            if (opened != null) { opened = null; return; }
            var main = FormsAppCompatActivity.Loaded.MainPage;
            if (main.Navigation.ModalStack.Count > 0) { main.Navigation.PopModalAsync(); return; }
            if (main is FlyoutPage flyout)
            {
                if (flyout.IsPresented) { flyout.IsPresented = false; return; }
                if (flyout.Detail is NavigationPage navigation && navigation.StackDepth > 1) navigation.PopAsync();
            }
        }

        /// <summary>A link opened with the app starts the activity whose intent filter takes its scheme.</summary>
        private static void Link(string uri)
        {
            string scheme = uri.Substring(0, uri.IndexOf(':'));
            var type = App.GetTypes().First(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.DataSchemes?.Contains(scheme) == true));
            PhoneDevice.Run(() =>
            {
                var activity = (Activity)Activator.CreateInstance(type);
                activity.Intent = new Android.Content.Intent(Android.Content.Intent.ActionView, Android.Net.Uri.Parse(uri));
                activity.Create(null);
            });
        }
    }
}
