// Stand-in for the Android resource system: reads the app's Resource class (found through its
// ResourceDesignerAttribute) and the resource files copied beside the app (Resources/values, layout,
// menu), and formats strings as Java's String.format does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Android.Emulator
{
    /// <summary>
    /// Builds one cached table from the app's Resource class, mapping each int constant of its
    /// nested classes to a (kind, name) pair and back. It then reads strings, plurals, string
    /// arrays and style parents from the values folder's XML files in ordinal file order, so a
    /// later file overrides an earlier one for the same name. Layout and menu files are loaded by
    /// id on first request and kept under a lock. JavaFormat renders the %-specifiers that string
    /// resources carry.
    /// </summary>
    internal sealed class ResourceTable
    {
        internal static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        internal static readonly XNamespace AppNs = "http://schemas.android.com/apk/res-auto";

        private static ResourceTable loaded;

        /// <summary>(kind, name) → id and back; kinds as the Resource class's nested classes (Id, Layout, String, ...).</summary>
        private readonly Dictionary<(string Kind, string Name), int> ids = new Dictionary<(string, string), int>();
        private readonly Dictionary<int, (string Kind, string Name)> names = new Dictionary<int, (string, string)>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, string>> plurals = new Dictionary<string, Dictionary<string, string>>();
        private readonly Dictionary<string, string[]> arrays = new Dictionary<string, string[]>();
        private readonly Dictionary<string, string> styleParents = new Dictionary<string, string>();
        private readonly Dictionary<string, XDocument> files = new Dictionary<string, XDocument>();
        private readonly string folder;

        internal Assembly App { get; }
        internal string PackageName { get; }

        /// <summary>The app's table: the assembly that carries an application ResourceDesignerAttribute.</summary>
        internal static ResourceTable Load()
        {
            if (loaded != null)
                return loaded;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var attribute = assembly.GetCustomAttributes<Runtime.ResourceDesignerAttribute>().FirstOrDefault(a => a.IsApplication);
                if (attribute != null)
                    return loaded = new ResourceTable(assembly, assembly.GetType(attribute.FullName, true));
            }
            throw new InvalidOperationException("No app assembly with a ResourceDesignerAttribute is loaded.");
        }

        private ResourceTable(Assembly app, Type resource)
        {
            App = app;
            PackageName = resource.Namespace.ToLowerInvariant();
            foreach (var kind in resource.GetNestedTypes())
                foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral && f.FieldType == typeof(int)))
                {
                    int id = (int)field.GetRawConstantValue();
                    ids[(kind.Name, field.Name)] = id;
                    names[id] = (kind.Name, field.Name);
                }

            folder = Path.Combine(Path.GetDirectoryName(app.Location), "Resources");
            if (!Directory.Exists(folder))
                folder = Path.Combine(AppContext.BaseDirectory, "Resources");
            var values = Path.Combine(folder, "values");
            if (!Directory.Exists(values))
                return;
            foreach (var file in Directory.GetFiles(values, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                foreach (var e in XDocument.Load(file).Root.Elements())
                {
                    var name = (string)e.Attribute("name");
                    switch (e.Name.LocalName)
                    {
                        case "string": strings[name] = Unescape(e); break;
                        case "plurals": plurals[name] = e.Elements("item").ToDictionary(i => (string)i.Attribute("quantity"), Unescape); break;
                        case "string-array": arrays[name] = e.Elements("item").Select(Unescape).ToArray(); break;
                        case "style":
                            var parent = (string)e.Attribute("parent");
                            styleParents[name] = parent ?? (name.Contains('.') ? name.Substring(0, name.LastIndexOf('.')) : null);
                            break;
                    }
                }
        }

        /// <summary>Android's string value rules: quoted text is kept, otherwise white space collapses; backslash escapes.</summary>
        private static string Unescape(XElement e)
        {
            var raw = e.Value;
            var text = new StringBuilder();
            bool quoted = false, space = false;
            raw = raw.Trim();
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    c = raw[++i];
                    text.Append(c switch { 'n' => '\n', 't' => '\t', _ => c });
                    if (c == 'u' && i + 4 < raw.Length)
                    {
                        text.Length--;
                        text.Append((char)Convert.ToInt32(raw.Substring(i + 1, 4), 16));
                        i += 4;
                    }
                    space = false;
                }
                else if (c == '"')
                    quoted = !quoted;
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (!space)
                        text.Append(' ');
                    space = true;
                }
                else
                {
                    text.Append(c);
                    space = false;
                }
            }
            return text.ToString();
        }

        internal int GetId(string kind, string name) => ids.TryGetValue((kind, name.Replace('.', '_')), out var id) ? id : 0;
        internal string GetName(int id) => names.TryGetValue(id, out var n) ? n.Name : null;
        internal string GetKind(int id) => names.TryGetValue(id, out var n) ? n.Kind : null;

        private string Name(int id, string kind)
        {
            if (names.TryGetValue(id, out var n) && n.Kind == kind)
                return n.Name;
            throw new KeyNotFoundException($"android.content.res.Resources$NotFoundException: {kind} resource ID #0x{id:x}");
        }

        private static string NotFound(string kind, string name) => throw new KeyNotFoundException($"android.content.res.Resources$NotFoundException: no {kind} named {name} in Resources/values");

        internal string GetString(int id)
        {
            var name = Name(id, "String");
            return strings.TryGetValue(name, out var s) ? Resolve(s) : NotFound("string", name);
        }

        internal string GetQuantityString(int id, int quantity)
        {
            var name = Name(id, "Plurals");
            if (!plurals.TryGetValue(name, out var items))
                return NotFound("plurals", name);
            // English quantity rules: "one" for 1, "other" otherwise.
            return Resolve(quantity == 1 && items.TryGetValue("one", out var one) ? one : items.TryGetValue("other", out var other) ? other : NotFound("plurals item other", name));
        }

        internal string[] GetStringArray(int id)
        {
            var name = Name(id, "Array");
            return arrays.TryGetValue(name, out var a) ? a.Select(Resolve).ToArray() : new[] { NotFound("string-array", name) };
        }

        /// <summary>A literal, or a reference such as @string/x.</summary>
        internal string Resolve(string value)
        {
            if (value != null && value.StartsWith("@string/"))
            {
                var name = value.Substring(8);
                return strings.TryGetValue(name, out var s) ? Resolve(s) : NotFound("string", name);
            }
            return value;
        }

        /// <summary>A reference such as @+id/x, @menu/y to its id (0 when it names nothing).</summary>
        internal int ResolveId(string reference)
        {
            if (string.IsNullOrEmpty(reference) || !reference.StartsWith("@"))
                return 0;
            var parts = reference.TrimStart('@', '+').Split('/');
            if (parts.Length != 2 || parts[0].Contains(':'))
                return 0;
            return GetId(char.ToUpperInvariant(parts[0][0]) + parts[0].Substring(1), parts[1]);
        }

        /// <summary>Whether the style or a parent is a NoActionBar theme.</summary>
        internal bool HasNoActionBar(string style)
        {
            for (int depth = 0; style != null && depth < 20; depth++)
            {
                if (style.Contains("NoActionBar"))
                    return true;
                if (style.StartsWith("@style/"))
                    style = style.Substring(7);
                styleParents.TryGetValue(style, out style);
            }
            return false;
        }

        /// <summary>A layout or menu file by its id.</summary>
        internal XElement GetXml(int id, string kind)
        {
            var name = Name(id, kind);
            var path = Path.Combine(folder, kind.ToLowerInvariant(), name + ".xml");
            lock (files)
            {
                if (!files.TryGetValue(path, out var doc))
                    files[path] = doc = XDocument.Load(path);
                return doc.Root;
            }
        }
    }

    /// <summary>Java's String.format for the forms resources use: %s, %d, %f, %x, %c, %b, %%, %n, with positions, flags, width and precision.</summary>
    internal static class JavaFormat
    {
        private static readonly Regex Specifier = new Regex(@"%(?:(\d+)\$)?([-#+ 0,(]*)(\d+)?(?:\.(\d+))?([a-zA-Z%])");

        internal static string Format(string format, object[] args)
        {
            args ??= new object[0];
            int ordinary = 0;
            return Specifier.Replace(format, m =>
            {
                char conversion = m.Groups[5].Value[0];
                if (conversion == '%')
                    return "%";
                if (conversion == 'n')
                    return "\n";
                int index = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : ordinary++;
                if (index >= args.Length)
                    throw new FormatException($"java.util.MissingFormatArgumentException: Format specifier '{m.Value}' in \"{format}\"");
                var arg = args[index];
                string flags = m.Groups[2].Value;
                string text;
                switch (char.ToLowerInvariant(conversion))
                {
                    case 's':
                        text = arg switch { null => "null", bool b => b ? "true" : "false", Java.Lang.Object o => o.ToString(), IFormattable f => f.ToString(null, CultureInfo.CurrentCulture), _ => arg.ToString() };
                        if (m.Groups[4].Success)
                            text = text.Substring(0, Math.Min(text.Length, int.Parse(m.Groups[4].Value)));
                        break;
                    case 'b':
                        text = arg is bool bb ? (bb ? "true" : "false") : arg != null ? "true" : "false";
                        break;
                    case 'c':
                        text = arg is char ch ? ch.ToString() : arg is int code ? char.ConvertFromUtf32(code) : throw Mismatch(conversion, arg);
                        break;
                    case 'd':
                        if (!(arg is int || arg is long || arg is short || arg is byte))
                            throw Mismatch(conversion, arg);
                        long number = Convert.ToInt64(arg);
                        // The '(' flag is ignored here, unlike Java, which writes a negative
                        // number in parentheses when it is given.
                        text = Math.Abs(number).ToString(flags.Contains(',') ? "#,0" : "0", CultureInfo.CurrentCulture);
                        text = Sign(number < 0, flags) + text;
                        break;
                    case 'x':
                        if (!(arg is int || arg is long))
                            throw Mismatch(conversion, arg);
                        // The '#' flag is ignored here, unlike Java, where %#x adds a 0x prefix.
                        text = arg is int xi ? xi.ToString("x") : ((long)arg).ToString("x");
                        break;
                    case 'f':
                    // %e is written here in the same fixed-point form as %f, unlike Java, which
                    // writes it in scientific notation such as 1.500000e+01.
                    case 'e':
                        if (!(arg is double || arg is float || arg is decimal))
                            throw Mismatch(conversion, arg);
                        double real = Convert.ToDouble(arg);
                        int precision = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 6;
                        text = Math.Abs(real).ToString((flags.Contains(',') ? "#,0." : "0.") + new string('0', precision), CultureInfo.CurrentCulture).TrimEnd('.');
                        text = Sign(real < 0, flags) + text;
                        break;
                    default:
                        throw new FormatException($"java.util.UnknownFormatConversionException: Conversion = '{conversion}' in \"{format}\"");
                }
                if (char.IsUpper(conversion))
                    text = text.ToUpperInvariant();
                if (m.Groups[3].Success)
                {
                    int width = int.Parse(m.Groups[3].Value);
                    text = flags.Contains('-') ? text.PadRight(width) : flags.Contains('0') ? PadZero(text, width) : text.PadLeft(width);
                }
                return text;
            });
        }

        private static string Sign(bool negative, string flags) => negative ? "-" : flags.Contains('+') ? "+" : flags.Contains(' ') ? " " : "";

        private static string PadZero(string text, int width)
        {
            bool signed = text.Length > 0 && (text[0] == '-' || text[0] == '+' || text[0] == ' ');
            return signed ? text[0] + text.Substring(1).PadLeft(width - 1, '0') : text.PadLeft(width, '0');
        }

        private static Exception Mismatch(char conversion, object arg) => new FormatException($"java.util.IllegalFormatConversionException: {conversion} != {arg?.GetType().FullName ?? "null"}");
    }
}
