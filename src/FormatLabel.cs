using System;
using ColorMatch.Util.Localization;
using Godot;
using SmartFormat;
using SmartFormat.Core.Extensions;
using SmartFormat.Core.Formatting;
using SmartFormat.Core.Parsing;
using SmartFormat.Core.Settings;
using SmartFormat.Extensions;
using ErrorAction = SmartFormat.Core.Settings.FormatErrorAction;

/// <summary>
/// A Label that supports data formatting using SmartFormat. For example, Format can be set
/// to 'b' and Data set to 10 to show "1010". See SmartFormat documentation for details.
/// </summary>
[Tool]
public sealed class FormatLabel : DataLabelBase {
	string format = string.Empty;
	[Export] public string Format {
		get {
			return format;
		}
		set {
			if (format != value) {
				format = value;
				OnPropertyChanged();
			}
		}
	}

	/// <summary>
	/// Both receives data and provides some design-time checking. Since we don't know the types
	/// of data we're checking for at design time, we can only check a subset of things, but we try
	/// to guarantee that the data given will only produce a formatting error if the type of the data
	/// is wrong at runtime.
	/// </summary>
	public object Data {
		get {
			return data;
		}
		set {
			// This is reference comparison on object. Setting Data = 5 twice boxes two separate
			// objects, so it refreshes both times.
			if (data != value) {
				data = value;
				OnPropertyChanged();
			}
		}
	}

	SmartFormatter formatter;
	object data;

	public FormatLabel() : base() {
		// Uses ThrowError so that RefreshText can catch a failure and fall back to ToString.
		formatter = CreateFormatter(ErrorAction.ThrowError);
	}

	public override void _Notification(int what) {
		switch (what) {
			// Re-format when the locale changes, since formatted output can depend on the current
			// culture.
			case MainLoop.NotificationTranslationChanged:
				RefreshText();
				break;
		}

		// Still forwarded so the base class checks the data on draw.
		base._Notification(what);
	}

	protected override SmartFormatter CreateFormatter(ErrorAction action) {
		var f = base.CreateFormatter(action);
		f.AddExtensions(new DefaultSource());
		return f;
	}

	protected override void RefreshText() {
		var output = string.Empty;
		// note format of {0:xyz}
		if (Data != null) {
			if (!string.IsNullOrEmpty(format)) {
				// For example, Format "b" gives "{0:b}", which turns Data 10 into "1010".
				var fmt = "{0:" + format + "}";
				try {
					output = formatter.Format(fmt, Data);
				} catch (FormattingException) {
					// if no formatting is found on the data, print it generically
					output = Data.ToString();
				}
			} else {
				// Just toString if no formatting
				output = Data.ToString();
			}
		}

		// setter should do nothing when equal
		if (output != Text) {
			// Goes through base.Text because the Text setter below always throws.
			base.Text = output;
		}
	}

	protected override (bool, string) ValidateDesignTimeConfiguration() {
		if (string.IsNullOrEmpty(format)) {
			return (false, "Format must be specified for a FormatLabel.");
		}

		return (true, null);
	}

	protected override (bool, string) ValidateData() {
		if (Data == null) {
			return (false, "FormatLabel had no Data set.");
		}

		// Built the same way as in RefreshText, so the check matches what would be displayed.
		var fmt = "{0:" + format + "}";
		try {
			formatter.Format(fmt, Data);
		} catch (FormattingException e) {
			return (false, $"Formatting error inside FormatLabel. {e.Message}");
		}

		return (true, null);
	}

	/// <summary>
	/// Because this uses new, assigning Text through a Label or DataLabelBase reference still
	/// reaches the base setter.
	/// </summary>
	public new string Text {
		get {
			return base.Text;
		}
		set {
			throw new NotSupportedException("DataLabel does not support directly setting Text. Use Data to set an objet instead.");
		}
	}
}
