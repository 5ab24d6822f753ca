/*
 * Lets ReactiveUI bindings turn a string into a Visibility. A non-blank string shows the element,
 * and a blank, whitespace or non-string value hides it. Setting Not swaps both outcomes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using ReactiveUI;
using Splat;

namespace Plugin.EvbeNor.App.Wpf.Converters;

/// <summary>
/// IBindingTypeConverter to allow conversion from string -> Visibility. Supports inverting the value as well.
/// </summary>
[SuppressMessage("Microsoft.Design", "CA1063", Justification = "Not needed")]
public class NullStringToVisibilityConverter : IBindingTypeConverter, IEnableLogger
{
	public bool Not { get; set; }

	public NullStringToVisibilityConverter()
	{
		Not = false;
	}

	public NullStringToVisibilityConverter(bool not)
	{
		Not = not;
	}

	/// <summary>
	/// Only the string to Visibility pair gets a nonzero affinity, so this converter is offered for
	/// that pair alone.
	/// </summary>
	public int GetAffinityForObjects(Type fromType, Type toType)
	{
		if (fromType == typeof(string) && toType == typeof(Visibility))
		{
			return 100;
		}

		return 0;
	}

	public bool TryConvert(object? from, Type toType, object? conversionHint, out object? result)
	{
		if (from is string { } value)
		{
			var isNullOrWhiteSpace = string.IsNullOrWhiteSpace(value);
			// XOR flips the result when Not is set: "abc" gives Visible when Not is false and
			// Collapsed when Not is true.
			result = (!isNullOrWhiteSpace ^ Not) ? Visibility.Visible : Visibility.Collapsed;
			return true;
		}

		result = (Not) ? Visibility.Visible : Visibility.Collapsed;
		return true;
	}
}
