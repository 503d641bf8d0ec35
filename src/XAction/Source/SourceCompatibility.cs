/*
 * Provides string extension overloads used by the source code here, an identity comparer for
 * JToken collections, and a normalizer for the 'sys:' runner key prefix. C# prefers instance
 * methods, so these extensions apply only where string lacks a matching overload.
 */
using System;
using System.Collections.Generic;
using global::Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;

namespace QuickerRpc.AgentModel.XAction.Source
{
    #nullable disable

    /// <summary>
    /// Extension methods supplying char and comparison overloads of string methods for the .NET
    /// Framework target. Contains honours its comparison argument, so 'e' with OrdinalIgnoreCase
    /// also finds 'E'.
    /// </summary>
    internal static class SourceCompatibility
    {
        public static bool StartsWith(this string value, char character)
        {
            return value.Length > 0 && value[0] == character;
        }

        public static bool EndsWith(this string value, char character)
        {
            return value.Length > 0 && value[value.Length - 1] == character;
        }

        public static bool Contains(this string value, char character)
        {
            return value.IndexOf(character) >= 0;
        }

        public static bool Contains(this string value, char character, StringComparison comparison)
        {
            return value.IndexOf(character.ToString(), comparison) >= 0;
        }

        /// <summary>
        /// string.Replace(string, string) compares ordinally, so only the Ordinal mode can be
        /// honoured; any other mode throws.
        /// </summary>
        public static string Replace(this string value, string oldValue, string newValue, StringComparison comparison)
        {
            if (comparison != StringComparison.Ordinal)
            {
                throw new ArgumentException("Only ordinal replacement is supported.", nameof(comparison));
            }

            return value.Replace(oldValue, newValue);
        }

        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer)
        {
            return new HashSet<T>(items, comparer);
        }
    }

    /// <summary>
    /// Compares tokens by identity, so two structurally equal tokens remain separate entries.
    /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which keeps hashes consistent
    /// with ReferenceEquals.
    /// </summary>
    internal sealed class SourceReferenceEqualityComparer : IEqualityComparer<JToken>
    {
        public static readonly SourceReferenceEqualityComparer Instance = new SourceReferenceEqualityComparer();

        public bool Equals(JToken x, JToken y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(JToken obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
    internal static class SysRunnerKey
    {
        private const string CanonicalPrefix = "sys:";

        /// <summary>
        /// Returns true only when the prefix matches 'sys:' ignoring case but not exactly, and
        /// rewrites it to lowercase, so 'SYS:run' becomes 'sys:run'. Otherwise it returns false and
        /// normalized is the input. runnerKey must not be null.
        /// </summary>
        public static bool TryNormalizePrefix(string runnerKey, out string normalized)
        {
            normalized = runnerKey;
            if (runnerKey.StartsWith(CanonicalPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            if (!runnerKey.StartsWith(CanonicalPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var colonIndex = runnerKey.IndexOf(':');
            if (colonIndex != 3 || !string.Equals(runnerKey.Substring(0, 3), "sys", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            normalized = CanonicalPrefix + runnerKey.Substring(colonIndex + 1);
            return true;
        }
    }
}
