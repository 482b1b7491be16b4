using System;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.Util.Localization;
using EnsureThat;
using Godot;
using GetText;
using SmartFormat;
using SmartFormat.Core.Extensions;
using SmartFormat.Core.Formatting;
using SmartFormat.Core.Parsing;
using SmartFormat.Core.Settings;
using SmartFormat.Extensions;
using ErrorAction = SmartFormat.Core.Settings.FormatErrorAction;

/// <summary>
/// A label that also includes support for the Godot translation intregration.
/// Supports gettext and plurality by specifying a PluralKey, which is a key that
/// corresponds to which format strings to look in on translated catalogs.
/// See https://www.gnu.org/software/gettext/manual/html_node/Ambiguous-plural-forms.html
/// However, we also need gettext to treat non-number values in plural forms
/// as only singular forms. So we define binary two-form plural expressions which allow
/// zero values to be considered a singular.
///
/// Then when producing output, this control will parse text with SmartFormat
/// (https://github.com/scottrippey/SmartFormat) and will insert values specific with TextData()
/// call, such as integers or strings. Note that unsigned integers larger than int64.MaxValue
/// will be clamped to int64.MaxValue for the purposes of determining plurality.
/// </summary>
[Tool]
public sealed class DataLabel : DataLabelBase {
	string pluralKey = string.Empty;
	[Export] public string PluralKey {
		get {
			return pluralKey;
		}
		set {
			if (pluralKey != value) {
				pluralKey = value;
				OnPropertyChanged();
			}
		}
	}

	string textSingle = string.Empty;
	[Export(PropertyHint.MultilineText)] public string TextSingle {
		get {
			return textSingle;
		}
		set {
			if (textSingle != value) {
				textSingle = value;
				OnPropertyChanged();
			}
		}
	}

	string textPlural = string.Empty;
	[Export(PropertyHint.MultilineText)] public string TextPlural {
		get {
			return textPlural;
		}
		set {
			if (textPlural != value) {
				textPlural = value;
				OnPropertyChanged();
			}
		}
	}

	IDictionary<string, object> placeholderValues;
	SmartFormatter formatter;
	SmartFormatter validator;
	IList<Catalog> gettextCatalogs;
	string gettextKey;

	public DataLabel() : base() {
		// Placeholder names ignore case, so TextData("Count", 3) fills {count}. The placeholder
		// check in ValidateDesignTimeConfiguration compares the same way.
		placeholderValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		// Keeps unknown tokens in the output, so missing data shows up as the raw token instead of
		// throwing while displaying.
		formatter = CreateFormatter(ErrorAction.MaintainTokens);
		// Throws on errors, so ValidateData and ParsePlaceholders can report what went wrong.
		validator = CreateFormatter(ErrorAction.ThrowError);
	}

	protected override SmartFormatter CreateFormatter(ErrorAction action) {
		var f = base.CreateFormatter(action);
		f.AddExtensions(new DictionarySource());
		return f;
	}

	public void TextData(string placeholderName, object value) {
		EnsureArg.IsNotNullOrWhiteSpace(placeholderName);
		EnsureArg.IsNotNull(value);
		placeholderValues[placeholderName] = value;
		OnPropertyChanged();
	}

	string GetBaseText() {
		// This is the singular lookup. With no catalogs, or no catalog holding the key, it falls
		// back to TextSingle.
		var text = GetStringFromCatalogs(gettextCatalogs, gettextKey, false, 0) ?? TextSingle;

		// If we need to check for plural, then change the format string
		if (!string.IsNullOrEmpty(PluralKey) && !string.IsNullOrEmpty(TextPlural) &&
			placeholderValues.TryGetValue(PluralKey, out var pluralData) && IsNumericTypeForPlural(pluralData)) {
			// Convert.ToInt64 throws OverflowException for a ulong above long.MaxValue, so clamp
			// first. For example, ulong.MaxValue becomes long.MaxValue, which counts as plural.
			if (pluralData is ulong && (ulong)pluralData > long.MaxValue) {
				pluralData = long.MaxValue;
			}
			var pluralValue = Convert.ToInt64(pluralData);

			if (gettextCatalogs == null) {
				// When not using gettext catalogs, be more forgiving, as developers might
				// want to use this without creating catalogs while getting rough translations
				// going. Anything that's not a 1 for plurality gets the plural.
				// With gettext catalogs, we have to ask the catalog what the plurality should be,
				// so we can't do this lenient check.
				if (pluralValue != 1) {
					// This means 0 and negative counts also take TextPlural.
					text = TextPlural;
				}
			} else {
				// We have catalogs. Ask a catalog to provide a translated version.
				// If not found, falls back to base locale strings provided above,
				// the plural for anything that's not a 1, as gettext does.
				text = GetStringFromCatalogs(gettextCatalogs, gettextKey, true, pluralValue) ?? (pluralValue != 1 ? TextPlural : text);
			}
		}

		return text;
	}

	protected override void RefreshText() {
		var text = GetBaseText();
		var output = formatter.Format(text, placeholderValues);
		// setter should do nothing when equal
		if (output != Text) {
			// Goes through base.Text because the Text setter below always throws.
			base.Text = output;
		}
	}

	/// <summary>
	/// Sets a gettext catalog from which to lookup the key using po-style syntax
	/// with PluralKey and TextPlural.
	/// </summary>
	/// <param name="catalogs"></param>
	/// <param name="key"></param>
	public void Catalog(IList<Catalog> catalogs, string key) {
		EnsureArg.IsNotNull(catalogs);
		EnsureArg.IsNotNullOrEmpty(key);
		gettextCatalogs = catalogs;
		gettextKey = key;
		// Calls RefreshText directly rather than OnPropertyChanged, so the editor configuration
		// warning is not updated here.
		RefreshText();
	}

	protected override (bool, string) ValidateDesignTimeConfiguration() {
		// Should have a non-empty text property for singular in all cases
		if (string.IsNullOrEmpty(TextSingle)) {
			return (false, $"TextSingle must be specified for the singular form. This is required even if the output is always expected to be plural.");
		}

		if (!string.IsNullOrEmpty(PluralKey) && string.IsNullOrEmpty(TextPlural)) {
			return (false, $"TextPlural property must be specified if a PluralKey is used.");
		}

		if (!string.IsNullOrEmpty(TextPlural) && string.IsNullOrEmpty(PluralKey)) {
			return (false, $"PluralKey property must be specified if using TextPlural for the plural form.");
		}

		// Verify both are parseable
		ParsePlaceholders(TextSingle, out var singularError);

		if (singularError != null) {
			return (false, $"TextSingle was not a valid format ({singularError}).");
		}

		if (!string.IsNullOrEmpty(TextPlural)) {
			var placeholders = ParsePlaceholders(TextPlural, out var pluralError);

			if (pluralError != null) {
				return (false, $"TextPlural was not a valid format ({pluralError}).");
			}

			// PluralKey must appear as a placeholder, or the count would pick a form without being
			// shown. The comparison ignores case to match placeholderValues.
			if (!placeholders.Contains(PluralKey, StringComparer.OrdinalIgnoreCase)) {
				return (false, $"PluralKey placeholder '{PluralKey}' was not found in TextPlural text.");
			}
		}

		return (true, null);
	}

	protected override (bool, string) ValidateData() {
		if (!string.IsNullOrEmpty(PluralKey)) {
			// Checked before formatting because GetBaseText silently skips the plural branch when
			// the data is missing or not an integer.
			if (!placeholderValues.TryGetValue(PluralKey, out var pluralData)) {
				return (false, $"Data for PluralKey placeholder '{PluralKey}' has not been set.");
			} else if (!IsNumericTypeForPlural(pluralData)) {
				return (false, $"Data for PluralKey placeholder '{PluralKey}' is not an integer type (found {pluralData.GetType()}).");
			}
		}

		var text = GetBaseText();

		try {
			validator.Format(text, placeholderValues);
		} catch (FormattingException e) {
			return (false, $"Formatting error inside DataLabel. {e.Message}");
		}

		return (true, null);
	}

	IEnumerable<string> ParsePlaceholders(string source, out string parseError) {
		parseError = null;

		Format format;
		try {
			// The validator's parser throws on bad syntax, and this turns that into a message
			// instead of an exception.
			format = validator.Parser.ParseFormat(source);
		} catch (ParsingErrors e) {
			parseError = e.Message;
			return null;
		}

		// the RawText of the first selector is the placeholder name
		return format.Items.OfType<Placeholder>().Select(p => p.GetSelectors()[0].RawText);
	}

	bool IsNumericTypeForPlural(object value) {
		// Only integer types count. float, double, decimal and char never select a plural form.
		return value is short || value is ushort || value is int || value is uint || value is long || value is ulong ||
			value is sbyte || value is byte;
	}

	/// <summary>
	/// Iterates all specified catalogs, looking for a translated value, in order.
	/// If none is found, returns null and will leave any existing defaults.
	/// </summary>
	/// <param name="key">po key.</param>
	/// <param name="plural">Whether to use a plural style lookup.</param>
	/// <param name="plurality">When using plurality, the plurality to check for.</param>
	/// <returns></returns>
	string GetStringFromCatalogs(IList<Catalog> catalogs, string key, bool plural, long plurality) {
		if (catalogs != null) {
			foreach (var c in catalogs) {
				// The defaults are null, so a catalog without the key gives null and the next
				// catalog is tried. The first catalog that has the key wins.
				var str = plural ?
				c.GetPluralStringDefault(key, default, default, plurality) :
				c.GetStringDefault(key, default);
				if (str != null) {
					return str;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Because this uses new, the property is only hidden. Assigning Text through a Label or
	/// DataLabelBase reference still reaches the base setter.
	/// </summary>
	public new string Text {
		get {
			return base.Text;
		}
		set {
			throw new NotSupportedException("DataLabel does not support directly setting Text. Use TextSingle and TextPlural properties.");
		}
	}
}
