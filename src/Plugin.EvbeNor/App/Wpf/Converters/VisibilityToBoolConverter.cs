/*
 * Lets ReactiveUI bindings turn a Visibility into a bool. Visible gives true, Hidden and Collapsed
 * give false, and Not inverts both.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using ReactiveUI;
using Splat;

namespace Plugin.EvbeNor.App.Wpf.Converters;

/// <summary>
/// IBindingTypeConverter to allow conversion from Visibility -> bool. Supports inverting the value as well.
/// </summary>
[SuppressMessage("Microsoft.Design", "CA1063", Justification = "Not needed")]
public class VisibilityToBoolConverter : IBindingTypeConverter, IEnableLogger
{
	public bool Not { get; set; }

	public VisibilityToBoolConverter()
	{
		Not = false;
	}

	public VisibilityToBoolConverter(bool not)
	{
		Not = not;
	}

	public int GetAffinityForObjects(Type fromType, Type toType)
	{
		if (fromType == typeof(Visibility) && toType == typeof(bool))
		{
			return 100;
		}

		return 0;
	}

	public bool TryConvert(object? from, Type toType, object? conversionHint, out object? result)
	{
		if (from is Visibility v)
		{
			switch (v)
			{
				case Visibility.Visible:
					result = !Not;
					return true;
				// Hidden and Collapsed both land here and yield the value of Not.
				default:
					result = Not;
					return true;
			}
		}

		// A value that is not a Visibility returns false, so the binding treats the conversion as
		// not done.
		result = (Not) ? Visibility.Visible : Visibility.Collapsed;
		return false;
	}
}
