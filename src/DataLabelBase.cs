using ColorMatch.Util.Localization.Formatting;
using Godot;
using SmartFormat;
using SmartFormat.Core.Settings;
using ErrorAction = SmartFormat.Core.Settings.FormatErrorAction;

/// <summary>
/// Base of the labels whose text is produced by SmartFormat from data. Subclasses produce the text
/// in RefreshText and check themselves: in the editor the design-time configuration check is the
/// configuration warning; when running it is logged once the label is ready, and the data check is
/// logged whenever the label is drawn.
/// </summary>
[Tool]
public abstract class DataLabelBase : Label {
	/// <summary>
	/// A formatter with the default extensions and the duration formatter, reacting to errors with the given action.
	/// </summary>
	protected virtual SmartFormatter CreateFormatter(ErrorAction action) {
		// The cast maps by numeric value, so it relies on ParseErrorAction listing the same
		// actions in the same order as FormatErrorAction.
		var formatter = Smart.CreateDefaultSmartFormat(new SmartSettings {
			Formatter = { ErrorAction = action },
			Parser = { ErrorAction = (ParseErrorAction)action }
		});
		formatter.AddExtensions(new DurationFormatter());
		return formatter;
	}

	public override void _Ready() {
		// Only checked at runtime here. In the editor the same check shows up through
		// _GetConfigurationWarning.
		if (!Engine.EditorHint) {
			var (valid, message) = ValidateDesignTimeConfiguration();
			if (!valid) {
				GD.PushWarning($"{GetType().Name} '{Name}': {message}");
			}
		}

		RefreshText();
	}

	public override void _Notification(int what) {
		// The data is checked when the label is drawn: then it is shown, and all of it has been given.
		if (what == NotificationDraw && !Engine.EditorHint) {
			var (valid, message) = ValidateData();
			if (!valid) {
				GD.PushWarning($"{GetType().Name} '{Name}': {message}");
			}
		}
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
		// UpdateConfigurationWarning is only meaningful in the editor, where the warning is
		// displayed.
		if (Engine.EditorHint) {
			UpdateConfigurationWarning();
		}
	}

	protected abstract void RefreshText();

	protected abstract (bool, string) ValidateDesignTimeConfiguration();

	protected abstract (bool, string) ValidateData();
}
