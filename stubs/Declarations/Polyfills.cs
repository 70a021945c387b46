// Polyfills: framework types and members newer than net48 that the code calls. Each does what the newer
// framework's member does; C# 14 extension members add the static ones without touching the callers.
// Compiled (internal) into PropertyTools.dll; the modules and the tests, its friend assemblies, use that copy.
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    internal sealed class CallerArgumentExpressionAttribute : Attribute
    {
        public CallerArgumentExpressionAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
    }
}

namespace System.Collections.Generic
{
    /// <summary>Compares objects by reference identity only.</summary>
    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        private ReferenceEqualityComparer()
        {
        }

        public static ReferenceEqualityComparer Instance { get; } = new();

        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

        public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
    }
}

namespace System
{
    /// <summary>An index from the start of a sequence (the code uses no ^i).</summary>
    internal readonly struct Index
    {
        private readonly int m_value;

        public Index(int value)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            m_value = value;
        }

        public int GetOffset(int length) => m_value;

        public static implicit operator Index(int value) => new(value);
    }

    /// <summary>A range of a sequence (C# a..b).</summary>
    internal readonly struct Range
    {
        public Range(Index start, Index end)
        {
            Start = start;
            End = end;
        }

        public Index Start { get; }

        public Index End { get; }
    }

    /// <summary>A calendar date without a time (only what the code calls).</summary>
    internal readonly struct DateOnly
    {
        private readonly DateTime m_date;

        private DateOnly(DateTime date)
        {
            m_date = date.Date;
        }

        /// <summary>
        /// Unlike .NET's DateOnly.TryParse, which fails for any string that has a time part, this
        /// one accepts a string whose time is exactly midnight. It fails only when the time of day
        /// is not zero.
        /// </summary>
        public static bool TryParse(string? s, IFormatProvider? provider, Globalization.DateTimeStyles style, out DateOnly result)
        {
            if (DateTime.TryParse(s, provider, style, out DateTime parsed) && parsed.TimeOfDay == TimeSpan.Zero)
            {
                result = new DateOnly(parsed);
                return true;
            }

            result = default;
            return false;
        }

        public DateTime ToDateTime(TimeOnly time) => m_date + time.ToTimeSpan();
    }

    /// <summary>A time of day (only what the code calls).</summary>
    internal readonly struct TimeOnly
    {
        private readonly TimeSpan m_time;

        public static TimeOnly MinValue => default;

        public TimeSpan ToTimeSpan() => m_time;
    }

    internal static class NewerFrameworkMembers
    {
        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
            {
                if (argument is null)
                {
                    throw new ArgumentNullException(paramName);
                }
            }
        }

        extension(ArgumentException)
        {
            public static void ThrowIfNullOrWhiteSpace(string? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
            {
                if (argument is null)
                {
                    throw new ArgumentNullException(paramName);
                }

                if (string.IsNullOrWhiteSpace(argument))
                {
                    throw new ArgumentException("The value cannot be an empty string or composed entirely of whitespace.", paramName);
                }
            }
        }

        extension(Convert)
        {
            // A null array throws NullReferenceException at bytes.Length here, where .NET's
            // Convert.ToHexString throws ArgumentNullException.
            public static string ToHexString(byte[] bytes)
            {
                var hex = new Text.StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes)
                {
                    hex.Append(b.ToString("X2", Globalization.CultureInfo.InvariantCulture));
                }

                return hex.ToString();
            }
        }

        extension(StringSplitOptions)
        {
            /// <summary>Trims each part; the Split extension below honours it.</summary>
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(Math)
        {
            // .NET's Math.Clamp throws ArgumentException when min is greater than max; these
            // overloads do not check that. For example, Clamp(5, 10, 0) gives 10, because 5 < 10
            // picks min.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        }

        extension(Path)
        {
            /// <summary>The path of <paramref name="path"/> relative to the folder <paramref name="relativeTo"/>.</summary>
            public static string GetRelativePath(string relativeTo, string path)
            {
                string from = Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string to = Path.GetFullPath(path);
                var fromUri = new Uri(from);
                var toUri = new Uri(to);
                if (!string.Equals(fromUri.Scheme, toUri.Scheme, StringComparison.OrdinalIgnoreCase))
                {
                    return to;
                }

                string relative = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
                return relative.Length == 0 ? "." : relative.TrimEnd(Path.DirectorySeparatorChar);
            }
        }

        extension(string text)
        {
            public bool StartsWith(char value) => text.Length > 0 && text[0] == value;

            public string[] Split(char separator, StringSplitOptions options)
            {
                bool trim = ((int)options & 2) != 0;
                bool removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
                var parts = new List<string>();
                foreach (string part in text.Split(separator))
                {
                    string value = trim ? part.Trim() : part;
                    if (!removeEmpty || value.Length > 0)
                    {
                        parts.Add(value);
                    }
                }

                return parts.ToArray();
            }

            public bool Contains(char value, StringComparison comparisonType) => text.IndexOf(value.ToString(), comparisonType) >= 0;

            // A null oldValue throws ArgumentException here (through IsNullOrEmpty), where .NET's
            // string.Replace throws ArgumentNullException. An empty oldValue throws
            // ArgumentException in both.
            public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
            {
                if (string.IsNullOrEmpty(oldValue))
                {
                    throw new ArgumentException("The old value cannot be empty.", nameof(oldValue));
                }

                var result = new Text.StringBuilder();
                int position = 0;
                int found;
                while ((found = text.IndexOf(oldValue, position, comparisonType)) >= 0)
                {
                    result.Append(text, position, found - position).Append(newValue);
                    position = found + oldValue.Length;
                }

                return result.Append(text, position, text.Length - position).ToString();
            }
        }

        extension<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
        {
            public bool Remove(TKey key, out TValue value)
            {
                if (dictionary.TryGetValue(key, out value))
                {
                    dictionary.Remove(key);
                    return true;
                }

                value = default!;
                return false;
            }
        }

        extension(HttpContent content)
        {
            // The cancellation token is ignored here, so cancelling does not stop the read. .NET's
            // overload with a token honours it.
            public Task<Stream> ReadAsStreamAsync(CancellationToken cancellationToken) => content.ReadAsStreamAsync();
        }

        extension(Stream stream)
        {
            public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken)
            {
                byte[] array = new byte[buffer.Length];
                int read = await stream.ReadAsync(array, 0, array.Length, cancellationToken).ConfigureAwait(false);
                array.AsSpan(0, read).CopyTo(buffer.Span);
                return read;
            }
        }
    }
}
