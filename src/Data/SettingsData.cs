/*
 * Holds user settings that Newtonsoft writes to and reads from JSON. Opt-in serialization means
 * only the [JsonProperty] backing fields are stored. Each public property setter stores the value
 * and emits Changed, so listeners can react to any edit.
 */
using Godot;
using System;
using Newtonsoft.Json;

namespace ColorMatch.Data
{
	[JsonObject(MemberSerialization.OptIn)]
	public class SettingsData : Godot.Object
	{
		// Persisted data
		[JsonProperty]
		private bool musicEnabled;

		[JsonProperty]
		private bool soundEnabled;

		[JsonProperty]
		private DateTime? lastRatingsPrompt;

		[JsonProperty]
		private bool neverRatingsPrompt;

		[JsonProperty]
		private string locale;

		public bool MusicEnabled
		{
			get => musicEnabled;
			// Setters emit Changed even when the new value equals the old one.
			set
			{
				musicEnabled = value;
				OnSettingsChanged();
			}
		}

		public bool SoundEnabled
		{
			get => soundEnabled;
			set
			{
				soundEnabled = value;
				OnSettingsChanged();
			}
		}

		public DateTime? LastRatingsPrompt
		{
			get => lastRatingsPrompt;
			set
			{
				lastRatingsPrompt = value;
				OnSettingsChanged();
			}
		}

		public bool NeverRatingsPrompt
		{
			get => neverRatingsPrompt;
			set
			{
				neverRatingsPrompt = value;
				OnSettingsChanged();
			}
		}

		public string Locale
		{
			get => locale;
			set
			{
				locale = value;
				OnSettingsChanged();
			}
		}

		[Signal]
		public delegate void Changed();

		/// <summary>
		/// Defaults for a fresh install: audio on, no locale chosen, and no rating prompt shown
		/// yet.
		/// </summary>
		public SettingsData()
		{
			musicEnabled = true;
			soundEnabled = true;
			locale = null;
			lastRatingsPrompt = null;
			neverRatingsPrompt = false;
		}

		private void OnSettingsChanged()
		{
			EmitSignal(nameof(Changed));
		}
	}
}
