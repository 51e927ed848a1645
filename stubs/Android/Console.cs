// Stand-in for the phone's screen and finger: renders what the top activity shows as plain lines and
// runs the console's touch commands (all on the UI thread).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Gms.Maps;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace Android.Emulator
{
    /// <summary>A command the phone refuses (nothing there, not visible, no dialog, ...).</summary>
    internal sealed class RefusedException : Exception
    {
        internal RefusedException(string message) : base(message)
        {
        }
    }

    internal static class PhoneConsole
    {
        internal const string Help =
@"commands (ids by name, numbers from 1):
  tap <id> | longtap <id> | type <id> <text> | choose <id> <n>
  row <list> <n> | longrow <list> <n> | nav <item> | menu <item> | popup <item>
  item <n> | button positive|negative|neutral | date <yyyy-mm-dd> | time <hh:mm>
  refresh <id> | page <n> | gps <lat> <lon> | notification <n> | action <n> <k>
  back | up | wait [seconds] | show | help | quit";

        #region Screen

        internal static string Render(Device device)
        {
            var lines = new List<string>();
            var top = device.Top;
            var table = device.Resources.Table;
            if (top == null)
                lines.Add("home screen (the app is not running)");
            else
            {
                lines.Add("activity: " + top.GetType().Name);
                lines.Add("title: " + OneLine(top.ScreenTitle));
                if (!string.IsNullOrEmpty(top.Subtitle))
                    lines.Add("subtitle: " + OneLine(top.Subtitle));
                if (top.ShowsUp)
                    lines.Add("up: shown");
                RenderView(top.Decor, lines, table);
                try
                {
                    var items = top.CreateOptionsMenu().VisibleItems.ToList();
                    if (items.Count > 0)
                        lines.Add("menu: " + string.Join(", ", items.Select(i => $"{table.GetName(i.ItemId)} ({i.Title})")));
                }
                catch (Exception e)
                {
                    device.Crash(e);
                }
                if (device.Popup?.Owner == top)
                    lines.Add("popup: " + string.Join(", ", device.Popup.MenuItems.VisibleItems.Select(i => $"{table.GetName(i.ItemId)} ({i.Title})")));
                var dialog = TopDialog(device);
                if (dialog != null)
                    lines.AddRange(dialog.Render().Select(OneLine));
            }
            lock (device.Toasts)
                lines.AddRange(device.Toasts.Skip(device.ToastMark).Select(t => "toast: " + OneLine(t)));
            for (int i = 0; i < device.Notifications.Count; i++)
            {
                var n = device.Notifications[i].Notification;
                lines.Add($"notification {i + 1}: {OneLine(n.Title)} — {OneLine(n.Text)}");
                if (!string.IsNullOrEmpty(n.BigText) && n.BigText != n.Text)
                    lines.Add("  more: " + OneLine(n.BigText));
                for (int k = 0; k < n.Actions.Count; k++)
                    lines.Add($"  action {k + 1}: {OneLine(n.Actions[k].Title)}");
            }
            lock (device.Crashes)
                lines.AddRange(device.Crashes.Skip(device.CrashMark).Select(c => "crash: " + OneLine(c)));
            return string.Join("\n", lines);
        }

        private static string OneLine(string text) => (text ?? "").Replace("\r", "").Replace("\n", " / ");

        private static Dialog TopDialog(Device device) => device.Dialogs.LastOrDefault(d => d.Owner == device.Top);

        private static string IdName(View view, ResourceTable table) => view.Id != 0 && table.GetKind(view.Id) == "Id" ? table.GetName(view.Id) : null;

        private static void RenderView(View view, List<string> lines, ResourceTable table)
        {
            if (view.Visibility != ViewStates.Visible)
                return;
            var name = IdName(view, table);
            var state = (view.Enabled ? "" : " (disabled)") + (view is SwipeRefreshLayout { Refreshing: true } ? " (refreshing)" : "");
            switch (view)
            {
                case RecyclerView list:
                    lines.Add($"list {name ?? "(no id)"}:" + (list.Rows.Count == 0 ? " (empty)" : ""));
                    for (int i = 0; i < list.Rows.Count; i++)
                        lines.Add($"  {i + 1}. {RowText(list.Rows[i].ItemView)}");
                    return;
                case MapView map:
                    RenderMap(name, map.Map, lines);
                    return;
                case BottomNavigationView navigation:
                    lines.Add($"nav {name}: " + string.Join(", ", navigation.Menu.VisibleItems.Select(i => (i.ItemId == navigation.SelectedItemId ? "*" : "") + $"{table.GetName(i.ItemId)} ({i.Title})")));
                    return;
                case TextView text when name != null:
                    lines.Add($"{name}: {OneLine(text.Text)}{state}");
                    if (text is AutoCompleteTextView auto && auto.IsPopupShowing)
                    {
                        lines.Add($"suggestions {name}:");
                        for (int i = 0; i < auto.Adapter.Count; i++)
                            lines.Add($"  {i + 1}. {OneLine(auto.Suggestion(i))}");
                    }
                    break;
                case ViewPager pager when name != null:
                    lines.Add($"{name}: page {pager.CurrentItem + 1} of {pager.Adapter?.Count ?? 0}");
                    break;
                default:
                    if (name != null)
                        lines.Add(name + state);
                    break;
            }
            if (view is ViewGroup group)
                foreach (var child in group.Children.ToList())
                    RenderView(child, lines, table);
        }

        private static string RowText(View row)
        {
            var texts = new List<string>();
            void Walk(View view)
            {
                if (view.Visibility != ViewStates.Visible)
                    return;
                if (view is TextView text && !string.IsNullOrWhiteSpace(text.Text))
                    texts.Add(OneLine(text.Text));
                if (view is ViewGroup group)
                    foreach (var child in group.Children)
                        Walk(child);
            }
            Walk(row);
            return string.Join(" | ", texts);
        }

        private static void RenderMap(string name, GoogleMap map, List<string> lines)
        {
            var camera = map.Camera;
            string where = camera == null ? "camera not moved"
                : camera.Bounds != null ? $"camera bounds {camera.Bounds.Southwest} - {camera.Bounds.Northeast}"
                : $"camera {camera.Target} zoom {camera.Zoom.ToString(CultureInfo.InvariantCulture)}";
            lines.Add($"map {name ?? "(no id)"}: {where}");
            foreach (var polyline in map.Polylines)
                lines.Add($"  polyline: {polyline.Points.Count} points");
            foreach (var marker in map.Markers)
                lines.Add($"  marker: {OneLine(marker.Title)}" + (string.IsNullOrEmpty(marker.Snippet) ? "" : " — " + OneLine(marker.Snippet)));
        }

        #endregion

        #region Commands

        /// <summary>Runs one command on the UI thread; refusals throw RefusedException.</summary>
        internal static void Execute(Device device, string command, string[] args)
        {
            var top = device.Top;
            var dialog = TopDialog(device);
            switch (command)
            {
                case "gps":
                    Need(args, 2, "gps <lat> <lon>");
                    device.LocationManager.Fix(Number(args[0]), Number(args[1]));
                    return;
                case "notification":
                case "action":
                    Need(args, command == "action" ? 2 : 1, command == "action" ? "action <n> <k>" : "notification <n>");
                    int index = Index(args[0], device.Notifications.Count, "notification");
                    var (id, n) = device.Notifications[index];
                    if (command == "action")
                    {
                        var action = n.Actions[Index(args[1], n.Actions.Count, "action")];
                        action.Intent?.Send();
                        return;
                    }
                    if (n.ContentIntent == null)
                        throw new RefusedException("the notification has no content intent");
                    n.ContentIntent.Send();
                    if (n.AutoCancel)
                        device.Cancel(id);
                    return;
            }

            if (top == null)
                throw new RefusedException("the app is not running");

            switch (command)
            {
                case "item":
                    Need(args, 1, "item <n>");
                    var d = dialog ?? throw new RefusedException("no dialog is open");
                    d.ClickItem(Index(args[0], d.Alert?.Items?.Length ?? 0, "item"));
                    return;
                case "button":
                    Need(args, 1, "button positive|negative|neutral");
                    int which = args[0] switch { "positive" => AlertParams.Positive, "negative" => AlertParams.Negative, "neutral" => AlertParams.Neutral, _ => throw new RefusedException("button positive|negative|neutral") };
                    Refuse(dialog == null, "no dialog is open");
                    if (dialog.Alert == null || !dialog.Alert.Buttons.ContainsKey(which))
                        throw new RefusedException($"the dialog has no {args[0]} button");
                    dialog.ClickButton(which);
                    return;
                case "date":
                    Need(args, 1, "date <yyyy-mm-dd>");
                    var datePicker = dialog as DatePickerDialog ?? throw new RefusedException("no date picker is open");
                    datePicker.Date = DateTime.ParseExact(args[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    datePicker.ClickButton(AlertParams.Positive);
                    return;
                case "time":
                    Need(args, 1, "time <hh:mm>");
                    var timePicker = dialog as TimePickerDialog ?? throw new RefusedException("no time picker is open");
                    var time = TimeSpan.ParseExact(args[0], new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture);
                    timePicker.HourOfDay = time.Hours;
                    timePicker.Minute = time.Minutes;
                    timePicker.ClickButton(AlertParams.Positive);
                    return;
                case "back":
                    if (dialog != null)
                    {
                        Refuse(!dialog.Cancelable, "the dialog cannot be cancelled");
                        dialog.Dismiss();
                    }
                    else if (device.Popup?.Owner == top)
                        device.Popup.Dismiss();
                    else if (top.CurrentFocus is AutoCompleteTextView { IsPopupShowing: true } focused)
                        focused.DismissDropDown();
                    else
                        top.OnKeyUp(Keycode.Back, new KeyEvent(KeyEventActions.Up, Keycode.Back));
                    return;
            }

            // Everything else is a touch on the activity's window: a dialog takes it, an open popup
            // menu closes on a touch outside it.
            Refuse(dialog != null, "a dialog is open (item, button or back)");
            if (command != "popup" && device.Popup?.Owner == top)
            {
                device.Popup.Dismiss();
                throw new RefusedException("the popup menu was open; the touch closed it");
            }
            var table = device.Resources.Table;
            switch (command)
            {
                case "tap":
                case "longtap":
                {
                    Need(args, 1, command + " <id>");
                    var view = Find<View>(top, args[0], table);
                    Refuse(!view.Enabled, args[0] + " is disabled");
                    DismissDropDowns(top, view);
                    if (command == "longtap")
                        view.PerformLongClick();
                    else if (!view.Focusable || view.IsFocused || !view.RequestFocus())
                        view.PerformClick();
                    return;
                }
                case "type":
                {
                    Need(args, 2, "type <id> <text>");
                    var field = Find<EditText>(top, args[0], table);
                    Refuse(!field.Enabled, args[0] + " is disabled");
                    DismissDropDowns(top, field);
                    field.RequestFocus();
                    // The whole text is set in one assignment, so TextChanged is raised once,
                    // whereas typing on a phone's keyboard usually changes the text key by key and
                    // notifies watchers for each change.
                    field.Text = string.Join(" ", args.Skip(1));
                    return;
                }
                case "choose":
                {
                    Need(args, 2, "choose <id> <n>");
                    var field = Find<AutoCompleteTextView>(top, args[0], table);
                    Refuse(!field.IsPopupShowing, "no suggestions are shown for " + args[0]);
                    // Positions count over all adapter items, since the drop-down here is never
                    // filtered by the typed text.
                    field.PerformCompletion(Index(args[1], field.Adapter.Count, "suggestion"));
                    return;
                }
                case "row":
                case "longrow":
                {
                    Need(args, 2, command + " <list> <n>");
                    var list = Find<RecyclerView>(top, args[0], table);
                    var row = list.Rows[Index(args[1], list.Rows.Count, "row")].ItemView;
                    DismissDropDowns(top, null);
                    if (command == "row")
                        row.PerformClick();
                    else
                        row.PerformLongClick();
                    return;
                }
                case "nav":
                {
                    Need(args, 1, "nav <item>");
                    var navigation = All(top.Decor).OfType<BottomNavigationView>().FirstOrDefault(v => v.IsShown) ?? throw new RefusedException("no bottom navigation is shown");
                    var item = navigation.Menu.VisibleItems.FirstOrDefault(i => table.GetName(i.ItemId) == args[0]) ?? throw new RefusedException("the bottom navigation has no item " + args[0]);
                    DismissDropDowns(top, null);
                    navigation.SelectedItemId = item.ItemId;
                    return;
                }
                case "menu":
                {
                    Need(args, 1, "menu <item>");
                    var item = top.CreateOptionsMenu().VisibleItems.FirstOrDefault(i => table.GetName(i.ItemId) == args[0]) ?? throw new RefusedException("the options menu has no item " + args[0]);
                    DismissDropDowns(top, null);
                    top.DispatchOptionsItemSelected(item);
                    return;
                }
                case "popup":
                {
                    Need(args, 1, "popup <item>");
                    var popup = device.Popup?.Owner == top ? device.Popup : throw new RefusedException("no popup menu is open");
                    var item = popup.MenuItems.VisibleItems.FirstOrDefault(i => table.GetName(i.ItemId) == args[0]) ?? throw new RefusedException("the popup menu has no item " + args[0]);
                    popup.Click(item);
                    return;
                }
                case "refresh":
                {
                    Need(args, 1, "refresh <id>");
                    var layout = Find<SwipeRefreshLayout>(top, args[0], table);
                    Refuse(!layout.Enabled, args[0] + " cannot be pulled (disabled)");
                    DismissDropDowns(top, null);
                    layout.Pull();
                    return;
                }
                case "page":
                {
                    Need(args, 1, "page <n>");
                    var pager = All(top.Decor).OfType<ViewPager>().FirstOrDefault(v => v.IsShown) ?? throw new RefusedException("no pager is shown");
                    pager.CurrentItem = Index(args[0], pager.Adapter?.Count ?? 0, "page");
                    return;
                }
                case "up":
                {
                    Refuse(!top.ShowsUp, "no Up button is shown");
                    DismissDropDowns(top, null);
                    if (top.DispatchOptionsItemSelected(new MenuBuilder.MenuItem(Resource.Id.Home, "Up")))
                        return;
                    // Not handled: the action bar navigates to the parent activity.
                    var parent = top.Attribute?.ParentActivity;
                    if (parent != null)
                    {
                        top.StartActivity(new Intent(top, parent).AddFlags(ActivityFlags.ClearTop));
                        top.Finish();
                    }
                    return;
                }
                default:
                    throw new RefusedException($"unknown command '{command}' (try help)");
            }
        }

        private static void Need(string[] args, int count, string usage)
        {
            if (args.Length < count)
                throw new RefusedException("usage: " + usage);
        }

        private static void Refuse(bool condition, string message)
        {
            if (condition)
                throw new RefusedException(message);
        }

        private static double Number(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw new RefusedException("not a number: " + text);

        private static int Index(string text, int count, string what)
        {
            if (!int.TryParse(text, out int n) || n < 1 || n > count)
                throw new RefusedException(count == 0 ? $"there is no {what}" : $"{what} {text} is not there (1..{count})");
            return n - 1;
        }

        private static IEnumerable<View> All(View view)
        {
            yield return view;
            if (view is ViewGroup group)
                foreach (var child in group.Children.ToList())
                    foreach (var descendant in All(child))
                        yield return descendant;
        }

        private static bool InRow(View view)
        {
            for (var parent = view.ParentView; parent != null; parent = parent.ParentView)
                if (parent is RecyclerView)
                    return true;
            return false;
        }

        /// <summary>The view with that id name on the top activity's screen: shown ones first, those outside lists first.</summary>
        private static T Find<T>(Activity top, string idName, ResourceTable table) where T : View
        {
            int id = table.GetId("Id", idName);
            Refuse(id == 0, "the app has no id " + idName);
            var views = All(top.Decor).Where(v => v.Id == id).ToList();
            Refuse(views.Count == 0, $"no view {idName} on this screen");
            var shown = views.Where(v => v.IsShown).OrderBy(InRow).FirstOrDefault();
            Refuse(shown == null, $"{idName} is not visible");
            return shown as T ?? throw new RefusedException($"{idName} is a {shown.GetType().Name}, not a {typeof(T).Name}");
        }

        /// <summary>A touch elsewhere closes the suggestion drop-downs.</summary>
        private static void DismissDropDowns(Activity top, View target)
        {
            foreach (var auto in All(top.Decor).OfType<AutoCompleteTextView>())
                if (auto != target)
                    auto.DismissDropDown();
        }

        #endregion
    }
}
