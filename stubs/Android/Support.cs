// Stand-in for the Android Support libraries: v4 App/View/Content/Widget, v7 App/Widget and Design
// (fragments, pager, notifications compat, action bar, recycler, popup menu, bottom navigation).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Emulator;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Support.V4.App
{
    using View = Android.Views.View;

    /// <summary>
    /// A transaction queues its operations, and Commit posts them to the device looper, where
    /// ExecutePending runs them in commit order. FragmentActivity forwards its created, resumed,
    /// paused and destroyed steps to the manager, so each added fragment's view is made, resumed,
    /// paused or removed with the activity. ViewPager shows only its current page through its
    /// adapter. RecyclerView keeps one holder per adapter row, rebuilt or patched when the adapter
    /// notifies it.
    /// </summary>
    public class Fragment : Java.Lang.Object
    {
        internal int FragmentId, ContainerId;
        internal View RootView;
        internal bool Detached, Resumed;

        public FragmentActivity Activity { get; internal set; }
        public FragmentManager FragmentManager { get; internal set; }
        public Bundle Arguments { get; set; }
        public bool HasOptionsMenu { get; set; }

        public virtual void OnAttach(Context context)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnDetach()
        {
        }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        private FragmentActivity Host => Activity ?? throw new InvalidOperationException($"java.lang.IllegalStateException: Fragment {GetType().Name} not attached to a context.");

        public void StartActivity(Intent intent) => Host.StartActivity(intent);
        public string GetString(int resId) => Host.GetString(resId);
        public string GetString(int resId, params object[] formatArgs) => Host.GetString(resId, formatArgs);
    }

    public class FragmentActivity : Android.App.Activity
    {
        private FragmentManager fragments;

        public FragmentManager SupportFragmentManager => fragments ??= new FragmentManager(this);

        internal override void OnCreated() => SupportFragmentManager.ExecutePending();
        internal override void OnResumed() => fragments?.DispatchResume();
        internal override void OnPaused() => fragments?.DispatchPause();
        internal override void OnDestroyed() => fragments?.DispatchDestroy();

        private IEnumerable<Fragment> MenuFragments => SupportFragmentManager.Added.Where(f => f.HasOptionsMenu && f.RootView != null).ToList();

        internal override MenuBuilder CreateOptionsMenu()
        {
            var menu = base.CreateOptionsMenu();
            foreach (var fragment in MenuFragments)
                fragment.OnCreateOptionsMenu(menu, MenuInflater);
            return menu;
        }

        internal override bool DispatchOptionsItemSelected(IMenuItem item) => base.DispatchOptionsItemSelected(item) || MenuFragments.Any(f => f.OnOptionsItemSelected(item));
    }

    /// <summary>Runs committed transactions (posted, as Android does) and the fragments' lifecycle with its activity's.</summary>
    public class FragmentManager : Java.Lang.Object
    {
        internal readonly FragmentActivity Host;
        internal readonly List<Fragment> Added = new List<Fragment>();
        private readonly List<Fragment> active = new List<Fragment>();
        private readonly List<List<Action>> pending = new List<List<Action>>();

        internal FragmentManager(FragmentActivity host) => Host = host;

        public IList<Fragment> Fragments => Added.ToList();

        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        /// <summary>By the id of a &lt;fragment&gt; tag or by the container it was added to.</summary>
        public Fragment FindFragmentById(int id) => Added.LastOrDefault(f => f.FragmentId == id) ?? active.LastOrDefault(f => f.FragmentId == id);

        internal void Commit(List<Action> ops)
        {
            if (Host.IsDestroyed)
                throw new InvalidOperationException("java.lang.IllegalStateException: Activity has been destroyed");
            pending.Add(ops);
            Host.Device.Looper.Post(ExecutePending);
        }

        internal void ExecutePending()
        {
            while (pending.Count > 0 && !Host.IsDestroyed)
            {
                var ops = pending[0];
                pending.RemoveAt(0);
                foreach (var op in ops)
                    op();
            }
        }

        internal void Add(Fragment fragment, int containerId, ViewGroup container = null)
        {
            fragment.FragmentId = fragment.ContainerId = containerId;
            fragment.Activity = Host;
            fragment.FragmentManager = this;
            fragment.Detached = false;
            Added.Add(fragment);
            active.Add(fragment);
            fragment.OnAttach(Host);
            CreateView(fragment, container);
        }

        internal void Remove(Fragment fragment)
        {
            if (fragment.FragmentManager != this)
                return;
            DestroyView(fragment);
            Added.Remove(fragment);
            active.Remove(fragment);
            fragment.OnDetach();
            fragment.Activity = null;
            fragment.FragmentManager = null;
        }

        internal void Replace(int containerId, Fragment fragment)
        {
            foreach (var old in Added.Where(f => f.ContainerId == containerId && f != fragment).ToList())
                Remove(old);
            if (!Added.Contains(fragment))
                Add(fragment, containerId);
        }

        /// <summary>As Android: the view is destroyed, the fragment stays attached to its activity.</summary>
        internal void Detach(Fragment fragment)
        {
            if (fragment.Detached || fragment.FragmentManager != this)
                return;
            DestroyView(fragment);
            Added.Remove(fragment);
            fragment.Detached = true;
        }

        internal void Attach(Fragment fragment)
        {
            if (!fragment.Detached || fragment.FragmentManager != this)
                return;
            fragment.Detached = false;
            Added.Add(fragment);
            CreateView(fragment, null);
        }

        private void CreateView(Fragment fragment, ViewGroup container)
        {
            if (fragment.ContainerId != 0 && container == null)
                container = Host.FindViewById(fragment.ContainerId) as ViewGroup
                    ?? throw new InvalidOperationException($"java.lang.IllegalArgumentException: No view found for id 0x{fragment.ContainerId:x} ({Host.Resources.Table.GetName(fragment.ContainerId)}) for fragment {fragment.GetType().Name}");
            var view = fragment.OnCreateView(Host.LayoutInflater, container, null);
            fragment.RootView = view;
            if (view != null && container != null)
                container.AddView(view);
            if (Host.IsResumed)
                Resume(fragment);
        }

        private static void DestroyView(Fragment fragment)
        {
            Pause(fragment);
            if (fragment.RootView?.ParentView is ViewGroup parent)
                parent.RemoveView(fragment.RootView);
            fragment.RootView = null;
        }

        private static void Resume(Fragment fragment)
        {
            if (fragment.Resumed)
                return;
            fragment.Resumed = true;
            fragment.OnResume();
        }

        private static void Pause(Fragment fragment)
        {
            if (!fragment.Resumed)
                return;
            fragment.Resumed = false;
            fragment.OnPause();
        }

        /// <summary>A &lt;fragment class=...&gt; element of a layout: made, attached and its view made at once.</summary>
        internal View InflateFragment(Type type, int id, ViewGroup parent)
        {
            var fragment = (Fragment)Activator.CreateInstance(type);
            fragment.FragmentId = id;
            fragment.Activity = Host;
            fragment.FragmentManager = this;
            Added.Add(fragment);
            active.Add(fragment);
            fragment.OnAttach(Host);
            var view = fragment.OnCreateView(Host.LayoutInflater, parent, null);
            if (view.Id == 0)
                view.Id = id;
            fragment.RootView = view;
            return view;
        }

        internal void DispatchResume()
        {
            foreach (var fragment in Added.ToList())
                Resume(fragment);
        }

        internal void DispatchPause()
        {
            foreach (var fragment in Added.ToList())
                Pause(fragment);
        }

        internal void DispatchDestroy()
        {
            foreach (var fragment in active.ToList())
                Remove(fragment);
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        private readonly FragmentManager manager;
        private readonly List<Action> ops = new List<Action>();

        internal FragmentTransaction(FragmentManager manager) => this.manager = manager;

        private FragmentTransaction Op(Action op)
        {
            ops.Add(op);
            return this;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Op(() => manager.Replace(containerViewId, fragment));
        public FragmentTransaction Detach(Fragment fragment) => Op(() => manager.Detach(fragment));
        public FragmentTransaction Attach(Fragment fragment) => Op(() => manager.Attach(fragment));

        /// <summary>
        /// This always returns 0, unlike Android, which returns a negative number when
        /// addToBackStack was not called. A second Commit on the same transaction is not refused
        /// here, while Android throws IllegalStateException.
        /// </summary>
        public int Commit()
        {
            manager.Commit(ops);
            return 0;
        }

        public int CommitAllowingStateLoss() => Commit();
    }

    /// <summary>Shows the pager's current page as a fragment; a page left is removed, as the state adapter does.</summary>
    public abstract class FragmentStatePagerAdapter : V4.View.PagerAdapter
    {
        private readonly FragmentManager manager;
        private Fragment shown;

        public FragmentStatePagerAdapter(FragmentManager fm) => manager = fm;

        public abstract Fragment GetItem(int position);

        internal override void ShowPage(V4.View.ViewPager pager, int position)
        {
            var fragment = GetItem(position);
            if (fragment == shown)
                return;
            if (shown != null)
                manager.Remove(shown);
            shown = fragment;
            manager.Add(fragment, pager.Id, pager);
        }
    }

    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Notification n = new Notification();

            public Builder(Context context, string channelId) => n.ChannelId = channelId;

            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetStyle(Style style) { n.BigText = (style as BigTextStyle)?.Text; return this; }
            public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder AddAction(int icon, string title, PendingIntent intent) { n.Actions.Add((icon, title, intent)); return this; }
            public Builder SetOnlyAlertOnce(bool onlyAlertOnce) { n.OnlyAlertOnce = onlyAlertOnce; return this; }
            public Builder SetOngoing(bool ongoing) { n.Ongoing = ongoing; return this; }
            public Builder SetAutoCancel(bool autoCancel) { n.AutoCancel = autoCancel; return this; }
            public Builder SetChannelId(string channelId) { n.ChannelId = channelId; return this; }

            public Notification Build()
            {
                var built = new Notification
                {
                    Title = n.Title, Text = n.Text, BigText = n.BigText, ChannelId = n.ChannelId, SmallIcon = n.SmallIcon,
                    ContentIntent = n.ContentIntent, OnlyAlertOnce = n.OnlyAlertOnce, Ongoing = n.Ongoing, AutoCancel = n.AutoCancel
                };
                built.Actions.AddRange(n.Actions);
                return built;
            }
        }

        public abstract class Style : Java.Lang.Object
        {
        }

        public class BigTextStyle : Style
        {
            internal string Text;

            public BigTextStyle BigText(string cs)
            {
                Text = cs;
                return this;
            }
        }
    }

    public sealed class NotificationManagerCompat : Java.Lang.Object
    {
        private readonly Device device;
        private NotificationManagerCompat(Device device) => this.device = device;

        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat(context.Device);

        public void Notify(int id, Notification notification) => device.Notify(id, notification);
    }
}

namespace Android.Support.V4.View
{
    using Android.Content;
    using Android.Views;

    public abstract class PagerAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }
        internal abstract void ShowPage(ViewPager pager, int position);
    }

    /// <summary>Shows the current page of its adapter.</summary>
    public class ViewPager : ViewGroup
    {
        private PagerAdapter adapter;
        private int current;

        public ViewPager(Context context) : base(context)
        {
        }

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                CheckThread();
                adapter = value;
                current = 0;
                if (adapter?.Count > 0)
                    adapter.ShowPage(this, current);
            }
        }

        public int CurrentItem
        {
            get => current;
            set
            {
                CheckThread();
                if (adapter == null || adapter.Count == 0)
                    return;
                current = Math.Max(0, Math.Min(value, adapter.Count - 1));
                adapter.ShowPage(this, current);
            }
        }
    }
}

namespace Android.Support.V4.Content
{
    public sealed class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => context.Device.CheckPermission(permission);
    }
}

namespace Android.Support.V4.Widget
{
    public class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context context) : base(context)
        {
        }

        public bool Refreshing { get; set; }
        public event EventHandler Refresh;

        /// <summary>A pull: the spinner shows and Refresh is raised.</summary>
        internal void Pull()
        {
            Refreshing = true;
            Refresh?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Android.Support.V7.App
{
    using Toolbar = Android.Support.V7.Widget.Toolbar;

    public class AppCompatActivity : V4.App.FragmentActivity
    {
        private ActionBar actionBar;

        /// <summary>The toolbar set as action bar, else the window's own bar unless the theme has none.</summary>
        public ActionBar SupportActionBar => actionBar ??= Theme != 0 && !Resources.Table.HasNoActionBar(Resources.Table.GetName(Theme)) ? new ActionBar(null) : null;

        public void SetSupportActionBar(Toolbar toolbar) => actionBar = toolbar == null ? null : new ActionBar(toolbar);

        internal override bool ShowsUp => actionBar?.HomeAsUp == true;
        internal override string Subtitle => actionBar?.Subtitle;
        internal override string ScreenTitle => actionBar?.Toolbar?.XmlTitle ?? Title;
    }

    public class ActionBar : Java.Lang.Object
    {
        internal readonly Toolbar Toolbar;
        internal bool HomeAsUp;

        internal ActionBar(Toolbar toolbar) => Toolbar = toolbar;

        public string Subtitle { get; set; }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => HomeAsUp = showHomeAsUp;

        /// <summary>
        /// The body is empty, so the enabled state is ignored here, unlike Android, where this
        /// makes the bar's home button clickable.
        /// </summary>
        public void SetHomeButtonEnabled(bool enabled)
        {
        }
    }

    /// <summary>The Support library's alert dialog: the platform one.</summary>
    public class AlertDialog : Android.App.AlertDialog
    {
        internal AlertDialog(Context context) : base(context)
        {
        }

        public new class Builder : Android.App.AlertDialog.Builder
        {
            public Builder(Context context) : base(context)
            {
            }
        }
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        internal string XmlTitle;

        public Toolbar(Context context) : base(context)
        {
        }

        internal override void Inflate(XElement e, ResourceTable table)
        {
            base.Inflate(e, table);
            XmlTitle = table.Resolve(LayoutInflater.Attr(e, "title"));
        }
    }

    public class CardView : FrameLayout
    {
        public CardView(Context context) : base(context)
        {
        }
    }

    /// <summary>A list whose children are one bound holder's view per row of its adapter.</summary>
    public class RecyclerView : ViewGroup
    {
        private Adapter adapter;
        private readonly List<ViewHolder> holders = new List<ViewHolder>();

        public RecyclerView(Context context) : base(context)
        {
        }

        internal IReadOnlyList<ViewHolder> Rows => holders;

        public void SetAdapter(Adapter adapter)
        {
            CheckThread();
            this.adapter?.Recyclers.Remove(this);
            this.adapter = adapter;
            adapter?.Recyclers.Add(this);
            Rebuild();
        }

        public Adapter GetAdapter() => adapter;

        private void Rebuild()
        {
            foreach (var holder in holders.ToList())
                Remove(0);
            for (int i = 0; adapter != null && i < adapter.ItemCount; i++)
                Insert(i);
        }

        private void Insert(int position)
        {
            var holder = adapter.OnCreateViewHolder(this, adapter.GetItemViewType(position));
            holder.ViewType = adapter.GetItemViewType(position);
            holder.Owner = this;
            holders.Insert(position, holder);
            AddView(holder.ItemView, position);
            adapter.OnBindViewHolder(holder, position);
        }

        private void Remove(int position)
        {
            var holder = holders[position];
            holders.RemoveAt(position);
            RemoveView(holder.ItemView);
            holder.Owner = null;
        }

        private void Change(int position)
        {
            if (holders[position].ViewType != adapter.GetItemViewType(position))
            {
                Remove(position);
                Insert(position);
            }
            else
                adapter.OnBindViewHolder(holders[position], position);
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Recyclers = new List<RecyclerView>();

            public abstract int ItemCount { get; }
            public virtual int GetItemViewType(int position) => 0;
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            private void Each(Action<RecyclerView> action)
            {
                foreach (var recycler in Recyclers.ToList())
                {
                    recycler.CheckThread();
                    action(recycler);
                }
            }

            public void NotifyDataSetChanged() => Each(r => r.Rebuild());
            public void NotifyItemInserted(int position) => Each(r => r.Insert(position));
            public void NotifyItemRemoved(int position) => Each(r => r.Remove(position));
            public void NotifyItemChanged(int position, Java.Lang.Object payload) => Each(r => r.Change(position));
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            internal RecyclerView Owner;
            internal int ViewType;

            public ViewHolder(View itemView) => ItemView = itemView ?? throw new ArgumentNullException(nameof(itemView), "itemView may not be null");

            public View ItemView { get; }

            /// <summary>The row's current position in its list, -1 when it is in none.</summary>
            public int AdapterPosition => Owner?.holders.IndexOf(this) ?? -1;
        }
    }

    public class PopupMenu : Java.Lang.Object
    {
        private readonly Context context;
        private readonly View anchor;
        internal readonly MenuBuilder MenuItems = new MenuBuilder();
        internal Activity Owner;

        public PopupMenu(Context context, View anchor)
        {
            this.context = context;
            this.anchor = anchor;
        }

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public void Inflate(int menuRes) => new MenuInflater(context).Inflate(menuRes, MenuItems);

        public void Show()
        {
            Owner = anchor.Window ?? context as Activity;
            context.Device.Popup = this;
        }

        internal void Dismiss()
        {
            if (context.Device.Popup == this)
                context.Device.Popup = null;
        }

        internal void Click(IMenuItem item)
        {
            MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(true, item));
            Dismiss();
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(bool handled, IMenuItem item)
            {
                Handled = handled;
                Item = item;
            }

            public bool Handled { get; set; }
            public IMenuItem Item { get; }
        }
    }
}

namespace Android.Support.Design.Widget
{
    /// <summary>Its items come from app:menu; selecting one (by touch or SelectedItemId) raises NavigationItemSelected.</summary>
    public class BottomNavigationView : FrameLayout
    {
        internal readonly MenuBuilder Menu = new MenuBuilder();
        private int selected;

        public BottomNavigationView(Context context) : base(context)
        {
        }

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public int SelectedItemId
        {
            get => selected;
            set
            {
                var item = Menu.Items.FirstOrDefault(i => i.ItemId == value);
                if (item == null)
                    return;
                var e = new NavigationItemSelectedEventArgs(true, item);
                NavigationItemSelected?.Invoke(this, e);
                if (e.Handled)
                    selected = value;
            }
        }

        internal override void Inflate(XElement e, ResourceTable table)
        {
            base.Inflate(e, table);
            var menu = table.ResolveId(LayoutInflater.Attr(e, "menu"));
            if (menu != 0)
                new MenuInflater(Context).Inflate(menu, Menu);
            selected = Menu.Items.FirstOrDefault()?.ItemId ?? 0;
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem item)
            {
                Handled = handled;
                Item = item;
            }

            public bool Handled { get; set; }
            public IMenuItem Item { get; }
        }
    }

    public class FloatingActionButton : ImageButton
    {
        public FloatingActionButton(Context context) : base(context)
        {
        }
    }

    public class CollapsingToolbarLayout : FrameLayout
    {
        public CollapsingToolbarLayout(Context context) : base(context)
        {
        }
    }
}
