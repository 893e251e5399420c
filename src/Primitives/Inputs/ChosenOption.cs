/*
 * Remembers which dropdown option matches a value and redoes the linear lookup only when the
 * options list instance or the value changes. Otherwise For hands back the same struct. The first
 * option whose value is equal, compared ordinally, wins.
 */
using System;
using System.Collections.Generic;
namespace Jalronor.Sdk.Ui.Primitives.Inputs;

internal readonly record struct ChosenOption
{
	private readonly IReadOnlyList<DropdownOption> _options;
	private readonly string _value;

    public DropdownOption Option { get; private init; } // Null when the value isn't among the options.

	private ChosenOption(IReadOnlyList<DropdownOption> options, string value)
	{
		_options = options;
		_value = value;
	}

	public ChosenOption For(IReadOnlyList<DropdownOption> options, string value)
	{
		if (ReferenceEquals(options, _options) &&
			string.Equals(value, _value, StringComparison.Ordinal)) return this;

		// A null value matches nothing, so Option stays null even when some option's value is
		// null.
		DropdownOption option = null;
		if (value is not null)
			foreach (var candidate in options)
				if (candidate.Value == value)
				{
					option = candidate;
					break;
				}

		return new ChosenOption(options, value) { Option = option };
	}
}
