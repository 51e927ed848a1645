// Stand-in for Mono.Android: Android.Widget (text fields, buttons, images, the auto-complete
// drop-down, array adapters, toasts).
using System;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Emulator;
using Android.Graphics;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }
    }

    public class TextView : View
    {
        private string text = "";

        public TextView(Context context) : base(context)
        {
        }

        /// <summary>Setting it raises TextChanged, as Android's TextWatchers are called for every change.</summary>
        public string Text
        {
            get => text;
            set
            {
                CheckThread();
                var before = text;
                text = value ?? "";
                OnTextChanged(before);
            }
        }

        public void SetText(int resid) => Text = Context.GetString(resid);

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public Typeface Typeface { get; set; } = Typeface.Default;
        public GravityFlags Gravity { get; set; } = GravityFlags.Start;
        internal Color TextColor;
        internal int Width;

        public void SetTextColor(Color color) => TextColor = color;
        public void SetWidth(int pixels) => Width = pixels;

        internal virtual void OnTextChanged(string before) => TextChanged?.Invoke(this, new TextChangedEventArgs(text));

        internal override void Inflate(XElement e, ResourceTable table)
        {
            base.Inflate(e, table);
            text = table.Resolve(LayoutInflater.Attr(e, "text")) ?? "";
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        internal override bool Focusable => true;
    }

    /// <summary>
    /// A text field with a suggestion drop-down. Choosing a suggestion sets the text while
    /// IsPerformingCompletion is true (TextChanged is raised), then raises ItemClick, as Android does.
    /// </summary>
    public class AutoCompleteTextView : EditText
    {
        private IListAdapter adapter;
        private bool popup;
        private const int Threshold = 2;

        public AutoCompleteTextView(Context context) : base(context)
        {
        }

        public IListAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter = value;
                if (value == null)
                    popup = false;
            }
        }

        public bool IsPopupShowing => popup && adapter != null && adapter.Count > 0;
        public bool IsPerformingCompletion { get; private set; }
        public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;

        /// <summary>
        /// Typing never opens the drop-down in this stub, only this call does, and it then lists
        /// every adapter item unfiltered; Android's AutoCompleteTextView opens it itself once the
        /// text reaches the threshold, showing only the items its adapter's filter keeps.
        /// </summary>
        public void ShowDropDown()
        {
            CheckThread();
            popup = adapter != null;
        }

        internal void DismissDropDown() => popup = false;

        internal string Suggestion(int position) => ((BaseAdapter)adapter).ItemText(position);

        internal void PerformCompletion(int position)
        {
            IsPerformingCompletion = true;
            try
            {
                Text = Suggestion(position);
            }
            finally
            {
                IsPerformingCompletion = false;
            }
            ItemClick?.Invoke(this, new AdapterView.ItemClickEventArgs(position));
            popup = false;
        }

        internal override void OnTextChanged(string before)
        {
            base.OnTextChanged(before);
            if (!IsPerformingCompletion && Text.Length < Threshold)
                popup = false;
        }

        internal override void OnFocusChanged(bool gainFocus)
        {
            base.OnFocusChanged(gainFocus);
            if (!gainFocus)
                popup = false;
        }
    }

    public class ImageView : View
    {
        internal int Image;

        public ImageView(Context context) : base(context)
        {
        }

        public void SetImageResource(int resId) => Image = resId;

        internal override void Inflate(XElement e, ResourceTable table)
        {
            base.Inflate(e, table);
            Image = table.ResolveId(LayoutInflater.Attr(e, "src"));
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context) : base(context)
        {
        }

        public class ItemClickEventArgs : EventArgs
        {
            internal ItemClickEventArgs(int position) => Position = position;

            public int Position { get; }
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        public abstract int Count { get; }
        internal abstract string ItemText(int position);
    }

    /// <summary>Shows each item's ToString() in the given row layout.</summary>
    public class ArrayAdapter<T> : BaseAdapter
    {
        private readonly T[] objects;

        /// <summary>
        /// The row layout id is ignored: items exist only as their ToString() text, whereas
        /// Android's ArrayAdapter inflates that layout for each row.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects)
        {
            if (context == null)
                throw new NullReferenceException("ArrayAdapter needs a context (LayoutInflater.from(null))");
            this.objects = objects.ToArray();
        }

        public override int Count => objects.Length;
        internal override string ItemText(int position) => objects[position]?.ToString() ?? "";
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast : Java.Lang.Object
    {
        private readonly Device device;
        private readonly string text;

        private Toast(Device device, string text)
        {
            this.device = device;
            this.text = text;
        }

        /// <summary>
        /// The duration is ignored, and a null context falls back to Device.Current, whereas
        /// Android's Toast.makeText throws on a null context.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(context?.Device ?? Device.Current, text);
        public static Toast MakeText(Context context, int resId, ToastLength duration) => MakeText(context, (context?.Resources ?? Device.Current.Resources).GetString(resId), duration);

        public void Show() => device.Toast(text);
    }
}
