// Example host: does the part of the host framework that creates a provider class from its connection string,
// calls one member and prints the result.
// Usage: example <Class> <connection string> [--parameters "k=v;k=v"] [--set Property=value] [--png out.png] <Member> [arguments...]
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Reflection;
using LANNOLOR.Services;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.GIS.Maps;
using LANNOLOR.Services.Provider.MIKE;
using LANNOLOR.Services.Rasters;
using LANNOLOR.Services.TimeSeries;

public static class Program
{
    /// <summary>
    /// Invariant culture is used for all parsing and formatting, so numbers read and print with '.'
    /// as the decimal separator whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Path from --png, set once in Main before anything is printed; SavePng falls back to out.png
    /// while it is null.
    /// </summary>
    private static string _png;

    public static int Main(string[] args)
    {
        // Options are removed from this copy before the count check, so rest[0], rest[1] and
        // rest[2] are always the class, the connection string and the member, whatever position
        // the options had.
        var rest = new List<string>(args);
        var parameters = Parameters.Parse(TakeOption(rest, "--parameters"));
        _png = TakeOption(rest, "--png");
        // The split is limited to two parts, so only the first '=' separates: "Name=a=b" sets Name
        // to "a=b".
        var set = TakeOption(rest, "--set")?.Split('=', 2);
        // Class, connection string and member are all required; anything after them is passed to
        // the member.
        if (rest.Count < 3)
        {
            Console.Error.WriteLine("usage: example <Class> <connection string> [--parameters \"k=v;..\"] [--set Property=value] [--png file] <Member> [arguments...]");
            return 2;
        }
        try
        {
            // The class is looked up by name in the assembly that holds Dfs0TimeSeriesRepository,
            // under that fixed namespace; with throwOnError set, an unknown name throws and is
            // reported by the catch below.
            var type = typeof(Dfs0TimeSeriesRepository).Assembly.GetType("LANNOLOR.Services.Provider.MIKE." + rest[0], true);
            // Map sources are built with the connection string and the parsed parameters; every
            // other class gets only the connection string.
            var instance = typeof(IMapSource).IsAssignableFrom(type)
                ? Activator.CreateInstance(type, rest[1], parameters)
                : Activator.CreateInstance(type, rest[1]);
            if (set != null)
            {
                // The value passes through the same Convert as member arguments, so any type
                // Convert knows can be set.
                var property = type.GetProperty(set[0]);
                property.SetValue(instance, Convert(set[1], property.PropertyType));
            }
            Print(Call(instance, rest[2], rest.Skip(3).ToArray()), "");
            return 0;
        }
        catch (Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            // Reflection wraps exceptions from the called member in TargetInvocationException, so
            // the loop above reports the innermost one. Errors go to standard output with exit
            // code 1; usage errors go to standard error with code 2.
            Console.WriteLine("error: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Removes the first occurrence of the option and the value after it. For
    /// ["A","--png","x.png","B"] it returns "x.png" and leaves ["A","B"]. An option given as the
    /// last argument, with no value, gives null and stays in the list.
    /// </summary>
    private static string TakeOption(List<string> args, string name)
    {
        var at = args.IndexOf(name);
        if (at < 0 || at + 1 >= args.Count) return null;
        var value = args[at + 1];
        args.RemoveRange(at, 2);
        return value;
    }

    /// <summary>Reads a property, or calls the public method whose parameters the arguments convert to.</summary>
    public static object Call(object instance, string member, string[] args)
    {
        var property = instance.GetType().GetProperty(member);
        // A property is read only when no arguments follow; with arguments, the methods of that
        // name are tried instead.
        if (property != null && args.Length == 0) return property.GetValue(instance);
        Exception failure = null;
        // Overloads with a series-list parameter are tried last, so a method with plain parameters
        // wins when both fit the same arguments.
        foreach (var method in instance.GetType().GetMethods().Where(m => m.Name == member)
                     .OrderBy(m => m.GetParameters().Any(p => IsSeriesList(p.ParameterType)) ? 1 : 0))
        {
            var ps = method.GetParameters();
            // A last parameter of type IEnumerable<TimeSeries<string, double>> takes every
            // remaining argument, each parsed by ToSeries.
            var last = ps.Length > 0 && IsSeriesList(ps[^1].ParameterType);
            // A method fits when the counts match, when its last parameter is a series list and
            // there are at least as many arguments as parameters, or when the parameters past the
            // given arguments all have defaults. For (string a, int b = 5) and the single argument
            // "x", b gets 5.
            if (!(args.Length == ps.Length || (last && args.Length >= ps.Length) ||
                  (args.Length < ps.Length && ps.Skip(args.Length).All(p => p.HasDefaultValue)))) continue;
            object[] values;
            try
            {
                values = ps.Select((p, i) => last && i == ps.Length - 1 ? ToSeriesList(args.Skip(i))
                    : i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is NotSupportedException)
            {
                // A conversion failure is remembered and the next overload is tried. Only these
                // three exception types are caught this way; any other propagates at once.
                failure = e;
                continue;
            }
            // Exceptions thrown by the member itself are not caught here; they reach Main wrapped
            // in TargetInvocationException.
            var result = method.Invoke(instance, values);
            // Void methods yield "done", so the output still shows something.
            return method.ReturnType == typeof(void) ? "done" : result;
        }
        // When no overload converts, the last conversion error is rethrown. When no method even
        // has a fitting parameter count, MissingMethodException is thrown.
        throw failure ?? new MissingMethodException(instance.GetType().Name, member);
    }

    /// <summary>
    /// Only this exact interface type matches; a List or array parameter of series does not.
    /// </summary>
    private static bool IsSeriesList(Type t) => t == typeof(IEnumerable<TimeSeries<string, double>>);

    private static object ToSeriesList(IEnumerable<string> args) => args.Select(ToSeries).ToList();

    private static object Convert(string text, Type type)
    {
        // Nullable parameters are converted as their underlying type.
        var plain = Nullable.GetUnderlyingType(type) ?? type;
        if (plain == typeof(string)) return text;
        if (plain == typeof(DateTime)) return ToDateTime(text);
        if (plain.IsEnum) return Enum.Parse(plain, text);
        // Primitives go through ChangeType with the invariant culture: "1.5" becomes 1.5 for a
        // double and "true" becomes true for a bool.
        if (plain.IsPrimitive) return System.Convert.ChangeType(text, plain, Inv);
        // Comma-separated times become a List<DateTime> for any parameter type such a list can be
        // assigned to, such as IEnumerable<DateTime> or IList<DateTime>. This and the checks below
        // test the declared type, not the unwrapped one.
        if (type.IsAssignableFrom(typeof(List<DateTime>))) return text.Split(',').Select(ToDateTime).ToList();
        if (type == typeof(ITimeSeriesData<double>)) return ToData(text);
        if (type == typeof(TimeSeries<string, double>)) return ToSeries(text);
        if (type == typeof(Parameters)) return Parameters.Parse(text);
        if (type == typeof(MapStyle)) return MapStyle.Parse(text);
        if (type == typeof(BoundingBox))
        {
            // Exactly four comma-separated numbers are passed to the constructor in the order
            // given; extra numbers are ignored.
            var v = text.Split(',').Select(s => double.Parse(s, Inv)).ToArray();
            return new BoundingBox(v[0], v[1], v[2], v[3]);
        }
        // Query conditions cannot be written as text, so any argument gives an empty list.
        if (type == typeof(IEnumerable<QueryCondition>)) return new List<QueryCondition>();
        throw new NotSupportedException("no conversion from text to " + type.Name);
    }

    /// <summary>
    /// Each time is trimmed before parsing, so lists written as "a, b" parse the same as "a,b".
    /// </summary>
    private static DateTime ToDateTime(string text) => DateTime.Parse(text.Trim(), Inv, DateTimeStyles.None);

    /// <summary>"time=value,time=value"</summary>
    private static ITimeSeriesData<double> ToData(string text)
    {
        var data = new TimeSeriesData<double>();
        // Empty entries are skipped, so a trailing comma is harmless.
        foreach (var pair in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // The value is the text after the last '=' and the time is everything before it:
            // "T=1.5" gives time text "T" and value 1.5.
            var at = pair.LastIndexOf('=');
            data.Append(ToDateTime(pair.Substring(0, at)), double.Parse(pair.Substring(at + 1), Inv));
        }
        return data;
    }

    /// <summary>"id|time=value,..." or "id|dfs0:file;item" (data, quantity, unit, type and metadata of that dfs0 item);
    /// the series is named after the id's last ';' part.</summary>
    private static TimeSeries<string, double> ToSeries(string text)
    {
        // The id is everything before the first '|'. Its last ';' part becomes the name:
        // "a;b;c|..." is named "c", and an id without ';' is its own name.
        var at = text.IndexOf('|');
        var id = text.Substring(0, at);
        var source = text.Substring(at + 1);
        var name = id.Substring(id.LastIndexOf(';') + 1);
        if (!source.StartsWith("dfs0:")) return new TimeSeries<string, double>(id, name, null, ToData(source));
        // After "dfs0:", the text up to the last ';' is the file and the rest is the item, so the
        // file path may itself contain ';'. Get must return exactly one series, or Single throws.
        var sep = source.LastIndexOf(';');
        var dfs0 = new Dfs0TimeSeriesRepository(source.Substring(5, sep - 5)).Get(source.Substring(sep + 1)).Single();
        // The id and name come from the argument; only the data and descriptive fields come from
        // the dfs0 item.
        var series = new TimeSeries<string, double>(id, name, null, dfs0.Data)
        {
            Quantity = dfs0.Quantity, Unit = dfs0.Unit, DataType = dfs0.DataType
        };
        foreach (var entry in dfs0.Metadata) series.Metadata.Add(entry.Key, entry.Value);
        return series;
    }

    private static void Print(object value, string indent)
    {
        // Plain values print on one line. Otherwise the cases below are tried in order:
        // dictionaries come before general enumerables because they are enumerable too, and
        // strings never reach them because strings are plain.
        if (IsPlain(value))
        {
            Console.WriteLine(indent + Text(value));
            return;
        }
        switch (value)
        {
            case Position position:
                Console.WriteLine(indent + Text(position.X) + " " + Text(position.Y) + " " + Text(position.Z));
                return;
            case Bitmap bitmap:
                // Bitmaps are written to the image file instead of being printed, so the indent
                // does not apply.
                SavePng(bitmap);
                return;
            case BaseRaster raster:
                Console.WriteLine(indent + "raster " + raster.Size.Width + "x" + raster.Size.Height + " min " + Text(raster.MinValue) + " max " + Text(raster.MaxValue));
                Print(raster.Metadata, indent + "  ");
                // The raster's rendering is saved to the same path as any other image, so a later
                // image overwrites an earlier one.
                SavePng(raster.ToBitmap());
                return;
            case ITimeSeriesData<double> data:
                // DateTimes and Values are read as parallel lists indexed by the same i.
                for (var i = 0; i < data.DateTimes.Count; i++)
                    Console.WriteLine(indent + Text(data.DateTimes[i]) + " = " + Text(data.Values[i]));
                return;
            case IDictionary dictionary:
                foreach (DictionaryEntry entry in dictionary) PrintNamed(Text(entry.Key), entry.Value, indent);
                return;
            case IEnumerable list:
                foreach (var entry in list) Print(entry, indent);
                return;
        }
        var type = value.GetType();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Maybe<>))
        {
            // Maybe<T> is handled through reflection: HasValue is read, and the value is taken out
            // by calling the static generic Maybe.Single closed over T.
            if ((bool)type.GetProperty("HasValue").GetValue(value))
                Print(typeof(Maybe).GetMethod("Single").MakeGenericMethod(type.GetGenericArguments()).Invoke(null, new[] { value }), indent);
            else Console.WriteLine(indent + "(empty)");
            return;
        }
        // The generic arity suffix is dropped from the type name, so "List`1" prints as "List".
        Console.WriteLine(indent + type.Name.Split('`')[0]);
        // Indexers are skipped because they need index arguments. DistinctBy keeps only the first
        // property of each name, so a property hidden with new is printed once.
        foreach (var p in type.GetProperties().Where(p => p.GetIndexParameters().Length == 0).DistinctBy(p => p.Name))
            PrintNamed(p.Name, p.GetValue(value), indent + "  ");
        foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            PrintNamed(f.Name, f.GetValue(value), indent + "  ");
    }

    private static void PrintNamed(string name, object value, string indent)
    {
        // A plain value prints as "name: value"; anything else prints "name:" followed by its
        // contents two spaces further in.
        if (IsPlain(value)) Console.WriteLine(indent + name + ": " + Text(value));
        else
        {
            Console.WriteLine(indent + name + ":");
            Print(value, indent + "  ");
        }
    }

    // Values printed on one line: text, numbers, structs and classes with their own ToString.
    private static bool IsPlain(object value) => value == null || value is string || value is ValueType ||
        (!(value is IEnumerable) && value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType != typeof(object));

    /// <summary>
    /// DateTime is matched before IFormattable, since DateTime is itself IFormattable. A struct
    /// that does not override ToString is shown as its properties, e.g. "X=1, Y=2".
    /// </summary>
    private static string Text(object value) => value switch
    {
        null => "(null)",
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        ValueType when value.GetType().GetMethod("ToString", Type.EmptyTypes).DeclaringType == typeof(ValueType) =>
            string.Join(", ", value.GetType().GetProperties().Select(p => p.Name + "=" + Text(p.GetValue(value)))),
        _ => value.ToString(),
    };

    private static void SavePng(Bitmap bitmap)
    {
        // Without --png, images go to out.png in the current directory.
        var path = _png ?? "out.png";
        bitmap.Save(path, ImageFormat.Png);
        Console.WriteLine("image " + bitmap.Width + "x" + bitmap.Height + " saved to " + path);
    }
}
