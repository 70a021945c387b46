using System;
using System.Globalization;
using PropertyTools.Configuration;

namespace PropertyTools.UI;

/// <summary>
/// Pure-logic helpers for property compliance checking (PRP-192).
/// No WinForms dependencies — all methods are static and testable in isolation.
/// </summary>
internal static class PropertyCompliance
{
	/// <summary>
	/// Returns true when the red asterisk mandatory badge should be shown for
	/// <paramref name="property"/>.  Yes/No properties are excluded because a
	/// boolean always has a definite value.
	/// </summary>
	internal static bool IsMandatoryBadgeVisible(PropertyPanelPropertyValue property) =>
		property != null && property.IsMandatory && property.Type != PropertyPanelPropertyType.YesNo;

	/// <summary>
	/// Returns true when the property's current value is not a legal member of
	/// its list, or when its text value cannot be parsed as the declared type.
	/// </summary>
	internal static bool HasIllegalValue(PropertyPanelPropertyValue property) =>
		IsValueNotInList(property) || HasTypeConflict(property);

	/// <summary>
	/// Returns true when <paramref name="property"/> has a list constraint and
	/// its current value text does not appear in the (possibly filtered) value
	/// list.  Yes/No properties are always excluded.  Empty value with
	/// <c>AllowBlank = false</c> is also treated as an error.
	/// </summary>
	internal static bool IsValueNotInList(PropertyPanelPropertyValue property)
	{
		if (property == null || !property.ListOnly)
		{
			return false;
		}

		// Material selector properties use split combo controls (leaf selector
		// + conditional grade selector), not a single ComboListControl.
		if (SpecialPropertyCatalog.TryGet(property.Name, out var matDef)
			&& string.Equals(matDef.Name, "¤ Material Selector", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		var value = property.TextValue ?? string.Empty;

		// §25: multi-value properties show "*varies*" when distinct values differ across
		// selected objects.  This is a sentinel, not a value that can appear in the list,
		// so we must not flag it as an error.
		if (string.Equals(value, "*varies*", StringComparison.Ordinal))
		{
			return false;
		}

		// Only a truly empty value reaches here; whitespace-only text falls through and is
		// compared against the list like any other value.
		if (string.IsNullOrEmpty(value))
		{
			// Blank is judged by AllowBlank alone, independent of IsMandatory, so a non-mandatory
			// property can still fail here.
			return !property.AllowBlank;
		}

		// When linked-list configuration is active, validate against the per-option value union.
		if (property.HasLinkedList && property.LinkedListValuesById != null)
		{
			// A value counts as legal if it appears under any option's list, not only the
			// currently selected one; ListValues is ignored on this path.
			foreach (var vals in property.LinkedListValuesById.Values)
			{
				foreach (var v in vals)
				{
					// Ordinal comparison: case and culture differences make a value illegal.
					if (string.Equals(v, value, StringComparison.Ordinal))
					{
						return false;
					}
				}
			}
			// Linked-list mode with no match is an error even when every per-option list is empty.
			return true;
		}

		if (property.ListValues == null)
		{
			// A list-only property with a non-empty value and no list at all is always reported as
			// not in list.
			return true;
		}

		foreach (var item in property.ListValues)
		{
			if (string.Equals(item, value, StringComparison.Ordinal))
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Returns true when <paramref name="property"/> is of type
	/// <see cref="PropertyPanelPropertyType.Number"/> and its
	/// <see cref="PropertyPanelPropertyValue.TextValue"/> cannot be parsed as a
	/// valid number in either the current culture or the invariant culture.
	/// Empty values are treated as valid (not a conflict) to avoid false
	/// positives when the field has not yet been filled in.
	/// </summary>
	internal static bool HasTypeConflict(PropertyPanelPropertyValue property)
	{
		if (property == null || property.Type != PropertyPanelPropertyType.Number)
		{
			return false;
		}

		var value = property.TextValue ?? string.Empty;
		if (string.IsNullOrWhiteSpace(value))
		{
			return false;
		}

		// AllowThousands lets "1,234.5" parse; Float adds sign, exponent and surrounding
		// whitespace, so "1e3" and " 2 " are not conflicts.
		var styles = NumberStyles.Float | NumberStyles.AllowThousands;
		var parsed = double.TryParse(value, styles, CultureInfo.CurrentCulture, out _);
		if (!parsed)
		{
			// Also accept invariant culture (dot as decimal separator) when the
			// value was typed that way, e.g. in a culture that uses comma decimal.
			parsed = double.TryParse(value, styles, CultureInfo.InvariantCulture, out _);
		}

		return !parsed;
	}

	/// <summary>
	/// Returns <c>true</c> when <paramref name="property"/> has a compliance error
	/// (mandatory but empty, or value not in its allowed list) and populates
	/// <paramref name="description"/> with a single-line human-readable message
	/// suitable for display in the compliance tab (PRP-193 §11.2).
	/// Returns <c>false</c> when the property is compliant or <paramref name="property"/>
	/// is <see langword="null"/>.
	/// </summary>
	/// <param name="property">The property to evaluate.</param>
	/// <param name="description">
	/// Receives the violation description on a <c>true</c> return;
	/// <see langword="null"/> on a <c>false</c> return.
	/// </param>
	internal static bool TryGetViolationDescription(
		PropertyPanelPropertyValue property,
		out string description)
	{
		description = null;
		if (property == null)
		{
			return false;
		}

		// Uses the badge rule, so Yes/No properties are never reported as mandatory-empty;
		// whitespace counts as empty here, unlike the list check.
		var isMandatoryEmpty = IsMandatoryBadgeVisible(property)
							&& string.IsNullOrWhiteSpace(property.TextValue);
		// Type conflicts are not reported in this message; only mandatory and list failures
		// produce a description.
		var isValueNotInList = IsValueNotInList(property);

		if (!isMandatoryEmpty && !isValueNotInList)
		{
			return false;
		}

		// Falls back to the internal name when no display name is set, so the message always names
		// something.
		var name = property.DisplayName ?? property.Name;

		// Mandatory and not-in-list can both apply simultaneously; in that case
		// mention both so the user knows the full picture.
		if (isMandatoryEmpty && isValueNotInList)
		{
			description = $"\"{name}\" — mandatory and value is not in list";
		}
		else if (isMandatoryEmpty)
		{
			description = $"\"{name}\" — mandatory field is empty";
		}
		else
		{
			description = $"\"{name}\" — value is not in the allowed list";
		}

		return true;
	}
}
