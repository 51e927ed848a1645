// Stand-in for Mono.Android: the Java.Lang and Java.IO types the app uses.
namespace Java.Lang
{
    /// <summary>The base of every bound Android type.</summary>
    public class Object
    {
        /// <summary>Wraps a payload value, as Xamarin converts primitives to Java objects.</summary>
        public static implicit operator Object(double value) => new Value(value);

        /// <summary>Wraps a bundle value: a bool as Java.Lang.Boolean, anything else as a plain value.</summary>
        internal static Object Wrap(object value) => value switch
        {
            null => null,
            Object o => o,
            bool b => new Boolean(b),
            _ => new Value(value)
        };

        internal sealed class Value : Object
        {
            internal readonly object Content;
            internal Value(object content) => Content = content;
            public override string ToString() => System.Convert.ToString(Content, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class Boolean : Object
    {
        private readonly bool value;
        public Boolean(bool value) => this.value = value;
        public bool BooleanValue() => value;
        public override string ToString() => value ? "true" : "false";
    }
}

namespace Java.IO
{
    /// <summary>Imported by the app's OnboardingFragment; nothing in it is used.</summary>
    public interface ISerializable
    {
    }
}
