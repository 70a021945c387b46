// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's plain collections and
// its error behaviour: 1-based collections, COM errors for failed look-ups, optional arguments that arrive as
// System.Reflection.Missing, and object-type values the declarations may not name yet.
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;

namespace StandInHost;

/// <summary>A read-only 1-based list, the shape of the host's enumerators (Count, Item(i), foreach).</summary>
public class HostList<T> : IEnumerable
{
    internal readonly List<T> Items = new();

    public HostList()
    {
    }

    public HostList(IEnumerable<T> items)
    {
        Items.AddRange(items);
    }

    public int Count => Items.Count;

    /// <summary>1-based, like every host collection.</summary>
    public T this[int Index]
    {
        get
        {
            if (Index < 1 || Index > Items.Count)
            {
                throw HostErrors.InvalidArgument($"Index {Index} is outside 1..{Items.Count}.");
            }

            return Items[Index - 1];
        }
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

/// <summary>The errors the host's COM calls raise, and helpers for arguments as COM passes them.</summary>
public static class HostErrors
{
    public const int E_FAIL = unchecked((int)0x80004005);
    public const int E_INVALIDARG = unchecked((int)0x80070057);

    public static COMException InvalidArgument(string message) => new(message, E_INVALIDARG);

    public static COMException Failed(string message) => new(message, E_FAIL);

    /// <summary>An optional COM argument that was left out arrives as Missing (or null).</summary>
    public static bool IsMissing(object? value) => value is null || value is Missing;

    /// <summary>Looks an item up by 1-based number or by name (names compared case-insensitively).</summary>
    public static T Find<T>(IList<T> items, object index, Func<T, string?> name, string what)
    {
        if (index is int or short or long or double)
        {
            int number = Convert.ToInt32(index);
            if (number >= 1 && number <= items.Count)
            {
                return items[number - 1];
            }

            throw InvalidArgument($"{what}: index {number} is outside 1..{items.Count}.");
        }

        string key = index?.ToString() ?? string.Empty;
        foreach (T item in items)
        {
            if (string.Equals(name(item), key, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
        }

        throw InvalidArgument($"{what}: no item named '{key}'.");
    }

    /// <summary>
    /// An enum member by name when the declarations have it; otherwise throws. Used where a declared enum lacks the
    /// member the host would return (the stand-in then picks it up as soon as the declaration names it).
    /// </summary>
    public static TEnum Named<TEnum>(string memberName) where TEnum : struct
    {
        if (Enum.TryParse(memberName, false, out TEnum value))
        {
            return value;
        }

        throw new NotSupportedException(
            $"The declarations' {typeof(TEnum).Name} has no member {memberName}; the stand-in cannot return it.");
    }

    /// <summary>An enum member by name when the declarations have it, else the given stand-in value.</summary>
    public static TEnum NamedOr<TEnum>(string memberName, TEnum fallback) where TEnum : struct =>
        Enum.TryParse(memberName, false, out TEnum value) ? value : fallback;
}
