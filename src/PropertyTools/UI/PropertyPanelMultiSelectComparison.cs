/*
 * Compares one property's values across several selected documents and merges them into a single
 * list for display. CompareMultiSelectValues reports which aspects differ as combinable flags.
 * MergeMultiSelectValues uses those flags either to keep the first document's value or to replace
 * it with the "*varies*" placeholder. IsPlainTextEditOverVaryingExpression checks an edited value
 * against a merged one. The "*varies*" text ties the three methods together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PropertyTools.Configuration;

namespace PropertyTools.UI
{
    /// <summary>
    /// Compares and merges Property Panel property values across multiple selected documents.
    /// </summary>
    internal static class PropertyPanelMultiSelectComparison
    {
        /// <summary>
        /// Null on either side, or a placeholder on either side, always counts as different.
        /// </summary>
        internal static bool AreMultiSelectValuesEquivalent(PropertyPanelPropertyValue first, PropertyPanelPropertyValue other)
        {
            return CompareMultiSelectValues(first, other) == PropertyPanelValueDifference.None;
        }

        internal static PropertyPanelValueDifference CompareMultiSelectValues(PropertyPanelPropertyValue first, PropertyPanelPropertyValue other)
        {
            // A placeholder short-circuits to Text alone, so two "*varies*" values never compare
            // equal and re-merging a merged value keeps it varying.
            if (first == null || other == null ||
                string.Equals(first?.TextValue, "*varies*", StringComparison.Ordinal) ||
                string.Equals(other?.TextValue, "*varies*", StringComparison.Ordinal))
            {
                return PropertyPanelValueDifference.Text;
            }

            // Differences are ORed together so a caller can test each aspect separately.
            PropertyPanelValueDifference difference = PropertyPanelValueDifference.None;
            // Null and empty text are treated as equal.
            if (!string.Equals(first.TextValue ?? string.Empty, other.TextValue ?? string.Empty, StringComparison.Ordinal))
            {
                difference |= PropertyPanelValueDifference.Text;
            }

            if (!string.Equals(first.ExpressionText ?? string.Empty, other.ExpressionText ?? string.Empty, StringComparison.Ordinal))
            {
                difference |= PropertyPanelValueDifference.Expression;
            }

            if (first.Exists != other.Exists)
            {
                difference |= PropertyPanelValueDifference.Exists;
            }

            // Booleans are compared only when the first value's type is YesNo; the other value's
            // type is not checked.
            if (first.Type == PropertyTools.Configuration.PropertyPanelPropertyType.YesNo && first.BoolValue != other.BoolValue)
            {
                difference |= PropertyPanelValueDifference.Bool;
            }

            // Order matters: ["A","B"] and ["B","A"] are reported as a List difference.
            if (!(first.ListValues ?? Array.Empty<string>()).SequenceEqual(other.ListValues ?? Array.Empty<string>(), StringComparer.Ordinal))
            {
                difference |= PropertyPanelValueDifference.List;
            }

            return difference;
        }

        internal static IReadOnlyList<PropertyPanelPropertyValue> MergeMultiSelectValues(IReadOnlyList<IReadOnlyList<PropertyPanelPropertyValue>> valuesByDocument)
        {
            // An empty input or a null first list gives an empty result.
            if (valuesByDocument == null || valuesByDocument.Count == 0 || valuesByDocument[0] == null)
            {
                return Array.Empty<PropertyPanelPropertyValue>();
            }

            IReadOnlyList<PropertyPanelPropertyValue> firstValues = valuesByDocument[0];
            // A single document is returned as-is, with no comparison.
            if (valuesByDocument.Count == 1)
            {
                return firstValues;
            }

            var valuesPerDocument = new List<Dictionary<int, PropertyPanelPropertyValue>>(valuesByDocument.Count);
            foreach (IReadOnlyList<PropertyPanelPropertyValue> values in valuesByDocument)
            {
                // A null list gives an empty index, so every property then fails the presence
                // check below; duplicate ids keep the last value.
                var byId = new Dictionary<int, PropertyPanelPropertyValue>(values?.Count ?? 0);
                if (values != null)
                {
                    foreach (PropertyPanelPropertyValue value in values)
                    {
                        byId[value.Id] = value;
                    }
                }

                valuesPerDocument.Add(byId);
            }

            var merged = new List<PropertyPanelPropertyValue>(firstValues.Count);
            // The output follows the first document's order and its set of properties.
            foreach (PropertyPanelPropertyValue firstValue in firstValues)
            {
                bool presentInAll = true;
                for (int documentIndex = 1; documentIndex < valuesPerDocument.Count; documentIndex++)
                {
                    if (!valuesPerDocument[documentIndex].ContainsKey(firstValue.Id))
                    {
                        presentInAll = false;
                        break;
                    }
                }

                // A property missing from any other document is dropped from the merge entirely.
                if (!presentInAll)
                {
                    continue;
                }

                PropertyPanelValueDifference difference = PropertyPanelValueDifference.None;
                // Flags accumulate across all documents: text differing in document 2 and
                // expression in document 3 yields Text|Expression.
                for (int documentIndex = 1; documentIndex < valuesPerDocument.Count; documentIndex++)
                {
                    difference |= CompareMultiSelectValues(
                        firstValue,
                        valuesPerDocument[documentIndex][firstValue.Id]);
                }

                // A varying value copies the first one, clears the expression and bool, and keeps
                // ExpressionVaries only when expressions differed.
                merged.Add(difference == PropertyPanelValueDifference.None
                    ? firstValue
                    : firstValue with
                    {
                        TextValue = "*varies*",
                        BoolValue = false,
                        ExpressionText = string.Empty,
                        ExpressionVaries = (difference & PropertyPanelValueDifference.Expression) != 0
                    });
            }

            return merged;
        }

        /// <summary>
        /// True when the loaded value had an expression, the current value is marked as having a
        /// varying expression, the current value now has no expression text, and its text is no
        /// longer the placeholder; that is, plain text was typed over an expression that varied
        /// across documents.
        /// </summary>
        internal static bool IsPlainTextEditOverVaryingExpression(
            PropertyPanelPropertyValue loaded,
            PropertyPanelPropertyValue current)
        {
            return loaded != null &&
                   current?.ExpressionVaries == true &&
                   !string.IsNullOrEmpty(loaded.ExpressionText) &&
                   string.IsNullOrEmpty(current.ExpressionText) &&
                   !string.Equals(current.TextValue, "*varies*", StringComparison.Ordinal);
        }
    }
}
