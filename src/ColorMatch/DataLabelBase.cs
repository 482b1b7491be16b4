using ColorMatch.Util.Localization.Formatting;
using Godot;
using SmartFormat;
using SmartFormat.Core.Settings;
using ErrorAction = SmartFormat.Core.Settings.FormatErrorAction;

/// <summary>
/// Base of the labels whose text is produced by SmartFormat from data. Subclasses produce the text
/// in RefreshText and check themselves: their design-time configuration shows as the editor's
/// configuration warning, and when running both checks are reported to the log once the label is ready.
/// </summary>
[Tool]
public abstract class DataLabelBase : Label {
	/// <summary>
	/// A formatter with the default extensions and the duration formatter, reacting to errors with the given action.
	/// </summary>
	protected virtual SmartFormatter CreateFormatter(ErrorAction action) {
		var formatter = Smart.CreateDefaultSmartFormat(new SmartSettings {
			Formatter = { ErrorAction = action },
			Parser = { ErrorAction = (ParseErrorAction)action }
		});
		formatter.AddExtensions(new DurationFormatter());
		return formatter;
	}

	public override void _Ready() {
		if (!Engine.EditorHint) {
			var (configurationValid, configurationMessage) = ValidateDesignTimeConfiguration();
			if (!configurationValid) {
				GD.PushWarning($"{GetType().Name} '{Name}': {configurationMessage}");
			}

			var (dataValid, dataMessage) = ValidateData();
			if (!dataValid) {
				GD.PushWarning($"{GetType().Name} '{Name}': {dataMessage}");
			}
		}

		RefreshText();
	}

	public override string _GetConfigurationWarning() {
		var (valid, message) = ValidateDesignTimeConfiguration();
		return valid ? string.Empty : message;
	}

	/// <summary>
	/// To be called by subclasses whenever a property the text depends on changes.
	/// </summary>
	protected void OnPropertyChanged() {
		RefreshText();
		if (Engine.EditorHint) {
			UpdateConfigurationWarning();
		}
	}

	protected abstract void RefreshText();

	protected abstract (bool, string) ValidateDesignTimeConfiguration();

	protected abstract (bool, string) ValidateData();
}
