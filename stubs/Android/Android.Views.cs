// Stand-in for Mono.Android: Android.Views (the view tree, layout inflation from the app's
// Resources/layout, menus from Resources/menu, keys) and Android.Views.InputMethods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Emulator;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Widget;

namespace Android.Views
{
    /// <summary>
    /// Views find their window by walking ParentView up to a DecorView whose activity is not
    /// destroyed, and focus, shown state and UI-thread checks all depend on that walk.
    /// LayoutInflater turns layout XML from the ResourceTable into views by matching element names,
    /// through reflection, to View subclasses in this assembly and the app. It expands include and
    /// merge, and hands fragment elements to the activity's fragment manager. MenuInflater fills a
    /// MenuBuilder from menu XML.
    /// </summary>
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    public class View : Java.Lang.Object
    {
        private ViewStates visibility;
        internal ViewGroup ParentView;
        internal int[] Padding = new int[4];

        public View(Context context) => Context = context;

        public Context Context { get; }
        public Resources Resources => Context.Resources;
        internal int Id { get; set; }
        public bool Enabled { get; set; } = true;
        public Drawable Background { get; set; }

        public ViewStates Visibility
        {
            get => visibility;
            set
            {
                CheckThread();
                visibility = value;
                if (value != ViewStates.Visible && IsFocused)
                    ClearFocus();
            }
        }

        /// <summary>The token of the window the view is in; null while it is in none.</summary>
        public IBinder WindowToken => Window?.Token;

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public bool PerformClick()
        {
            var handler = Click;
            if (handler == null)
                return false;
            handler(this, EventArgs.Empty);
            return true;
        }

        public bool PerformLongClick()
        {
            var handler = LongClick;
            if (handler == null)
                return false;
            var e = new LongClickEventArgs(true);
            handler(this, e);
            return e.Handled;
        }

        public bool RequestFocus()
        {
            var window = Window;
            if (!Focusable || !Enabled || !IsShown || window == null)
                return false;
            var old = window.CurrentFocus;
            if (old == this)
                return true;
            window.CurrentFocus = this;
            old?.OnFocusChanged(false);
            OnFocusChanged(true);
            return true;
        }

        public void ClearFocus()
        {
            var window = Window;
            if (window?.CurrentFocus != this)
                return;
            window.CurrentFocus = null;
            OnFocusChanged(false);
        }

        public void SetPadding(int left, int top, int right, int bottom) => Padding = new[] { left, top, right, bottom };

        public View FindViewById(int id) => FindViewTraversal(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) => Handled = handled;
            public bool Handled { get; set; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus) => HasFocus = hasFocus;
            public bool HasFocus { get; }
        }

        #region Used by the phone

        internal virtual bool Focusable => false;
        internal bool IsFocused => Window?.CurrentFocus == this;

        internal virtual void OnFocusChanged(bool gainFocus) => FocusChange?.Invoke(this, new FocusChangeEventArgs(gainFocus));

        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

        /// <summary>The activity whose window holds the view (null when detached or destroyed).</summary>
        internal Activity Window
        {
            get
            {
                View view = this;
                while (view.ParentView != null)
                    view = view.ParentView;
                return view is DecorView decor && !decor.Owner.IsDestroyed ? decor.Owner : null;
            }
        }

        /// <summary>Visible itself and every parent up to a window.</summary>
        internal bool IsShown
        {
            get
            {
                for (View view = this; view != null; view = view.ParentView)
                {
                    if (view.visibility != ViewStates.Visible)
                        return false;
                    if (view is DecorView)
                        return true;
                }
                return false;
            }
        }

        internal bool Contains(View other)
        {
            for (; other != null; other = other.ParentView)
                if (other == this)
                    return true;
            return false;
        }

        /// <summary>As Android, views in a window may be touched only from the UI thread.</summary>
        internal void CheckThread()
        {
            if (!Context.Device.Looper.IsCurrentThread && Window != null)
                throw new InvalidOperationException("android.view.ViewRootImpl$CalledFromWrongThreadException: Only the original thread that created a view hierarchy can touch its views.");
        }

        /// <summary>Takes the layout XML attributes the stand-in knows.</summary>
        internal virtual void Inflate(XElement e, ResourceTable table)
        {
            Id = table.ResolveId(LayoutInflater.Attr(e, "id"));
            visibility = LayoutInflater.Attr(e, "visibility") switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };
            Enabled = LayoutInflater.Attr(e, "enabled") != "false";
        }

        #endregion
    }

    public abstract class ViewGroup : View
    {
        internal readonly List<View> Children = new List<View>();

        protected ViewGroup(Context context) : base(context)
        {
        }

        internal void AddView(View child, int index = -1)
        {
            if (child.ParentView != null)
                throw new InvalidOperationException("java.lang.IllegalStateException: The specified child already has a parent. You must call removeView() on the child's parent first.");
            CheckThread();
            child.ParentView = this;
            Children.Insert(index < 0 ? Children.Count : index, child);
        }

        internal void RemoveView(View child)
        {
            CheckThread();
            var focused = Window?.CurrentFocus;
            if (focused != null && child.Contains(focused))
                focused.ClearFocus();
            Children.Remove(child);
            child.ParentView = null;
        }

        internal void RemoveAllChildren()
        {
            foreach (var child in Children.ToList())
                RemoveView(child);
        }

        internal override View FindViewTraversal(int id)
        {
            if (Id == id)
                return this;
            foreach (var child in Children)
                if (child.FindViewTraversal(id) is View found)
                    return found;
            return null;
        }
    }

    /// <summary>The root of an activity's window.</summary>
    internal sealed class DecorView : FrameLayout
    {
        internal readonly Activity Owner;
        internal DecorView(Activity owner) : base(owner) => Owner = owner;
    }

    /// <summary>Makes views from the layout XML: element names map to the stand-in's view classes by their last part.</summary>
    public sealed class LayoutInflater : Java.Lang.Object
    {
        private static Dictionary<string, Type> viewTypes;

        private LayoutInflater(Context context) => Context = context;

        internal Context Context { get; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context ?? throw new NullReferenceException("LayoutInflater.From(null)"));

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var table = Context.Resources.Table;
            var xml = table.GetXml(resource, "Layout");
            if (xml.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                    throw new InvalidOperationException("android.view.InflateException: <merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                CreateChildren(xml, root, table);
                return root;
            }
            var view = Create(xml, root, table);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        internal static string Attr(XElement e, string name) => (string)e.Attribute(ResourceTable.AndroidNs + name) ?? (string)e.Attribute(ResourceTable.AppNs + name) ?? (string)e.Attribute(name);

        private void CreateChildren(XElement xml, ViewGroup parent, ResourceTable table)
        {
            foreach (var child in xml.Elements())
                if (Create(child, parent, table) is View view)
                    parent.AddView(view);
        }

        private View Create(XElement e, ViewGroup parent, ResourceTable table)
        {
            var name = e.Name.LocalName;
            switch (name)
            {
                // Both elements are dropped in this stub, whereas Android gives the parent focus
                // for requestFocus and sets a keyed tag on the parent for tag.
                case "requestFocus":
                case "tag":
                    return null;
                case "include":
                    var layout = table.ResolveId((string)e.Attribute("layout"));
                    var included = table.GetXml(layout, "Layout");
                    if (included.Name.LocalName == "merge")
                    {
                        CreateChildren(included, parent, table);
                        return null;
                    }
                    var view = Create(included, parent, table);
                    if (Attr(e, "id") != null)
                        view.Id = table.ResolveId(Attr(e, "id"));
                    if (Attr(e, "visibility") != null)
                        view.Visibility = Attr(e, "visibility") == "gone" ? ViewStates.Gone : Attr(e, "visibility") == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
                    return view;
                case "fragment":
                    var activity = Context as Support.V4.App.FragmentActivity ?? throw new InvalidOperationException("android.view.InflateException: <fragment> needs a FragmentActivity");
                    var className = Attr(e, "name") ?? (string)e.Attribute("class");
                    return activity.SupportFragmentManager.InflateFragment(FragmentType(className), table.ResolveId(Attr(e, "id")), parent);
            }
            var created = (View)Activator.CreateInstance(ViewType(name), Context);
            created.Inflate(e, table);
            if (created is ViewGroup group)
                CreateChildren(e, group, table);
            return created;
        }

        /// <summary>The view class for an element: same simple name, else the longest known name it ends with, else a FrameLayout.</summary>
        private static Type ViewType(string element)
        {
            lock (typeof(LayoutInflater))
                viewTypes ??= Types(typeof(View)).GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
            var simple = element.Substring(element.LastIndexOf('.') + 1);
            if (viewTypes.TryGetValue(simple, out var type))
                return type;
            // An element that names no known class becomes a FrameLayout here, whereas Android
            // throws an InflateException.
            return viewTypes.Where(p => simple.EndsWith(p.Key) && p.Key != "View").OrderByDescending(p => p.Key.Length).Select(p => p.Value).FirstOrDefault() ?? typeof(FrameLayout);
        }

        private static Type FragmentType(string className)
        {
            var simple = className.Substring(className.LastIndexOf('.') + 1);
            return Types(typeof(Support.V4.App.Fragment)).FirstOrDefault(t => string.Equals(t.Name, simple, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("android.view.InflateException: no fragment class " + className);
        }

        /// <summary>Public concrete subclasses of the base in the stand-in and in the app.</summary>
        private static IEnumerable<Type> Types(Type baseType) => new[] { typeof(View).Assembly, ResourceTable.Load().App }
            .SelectMany(a => a.GetTypes())
            .Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(baseType == typeof(View) ? new[] { typeof(Context) } : Type.EmptyTypes) != null);
    }

    public interface IMenu
    {
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        string Title { get; }
    }

    /// <summary>A menu's items in order.</summary>
    internal sealed class MenuBuilder : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();

        internal IEnumerable<MenuItem> VisibleItems => Items.Where(i => i.Visible);

        internal sealed class MenuItem : Java.Lang.Object, IMenuItem
        {
            internal bool Visible = true;
            internal MenuItem(int itemId, string title)
            {
                ItemId = itemId;
                Title = title;
            }

            public int ItemId { get; }
            public string Title { get; }
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        private readonly Context context;

        internal MenuInflater(Context context) => this.context = context;

        public void Inflate(int menuRes, IMenu menu)
        {
            var table = context.Resources.Table;
            var builder = (MenuBuilder)menu;
            // Items in nested submenus are flattened into this one list, and only id, title and
            // visible are read, whereas Android builds submenus and applies groups.
            foreach (var item in table.GetXml(menuRes, "Menu").Descendants("item"))
                builder.Items.Add(new MenuBuilder.MenuItem(table.ResolveId(LayoutInflater.Attr(item, "id")), table.Resolve(LayoutInflater.Attr(item, "title")))
                {
                    Visible = LayoutInflater.Attr(item, "visible") != "false"
                });
        }
    }

    public enum Keycode
    {
        Back = 4
    }

    public enum KeyEventActions
    {
        Down = 0,
        Up = 1
    }

    public class KeyEvent : Java.Lang.Object
    {
        /// <summary>
        /// The action is ignored in this stub, whereas Android keeps it for getAction.
        /// </summary>
        public KeyEvent(KeyEventActions action, Keycode code) => KeyCode = code;

        public Keycode KeyCode { get; }
    }

    [Flags]
    public enum GravityFlags
    {
        Start = 8388611
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0
    }

    public sealed class InputMethodManager : Java.Lang.Object
    {
        private InputMethodManager()
        {
        }

        public static InputMethodManager FromContext(Context context) => new InputMethodManager();

        /// <summary>The stand-in has no soft keyboard to hide; true when the token names a window.</summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => windowToken != null;
    }
}
