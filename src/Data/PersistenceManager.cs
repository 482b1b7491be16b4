using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ColorMatch.Data
{
	/// <summary>
	/// Keeps the player's settings and progress, saved as JSON under user://.
	/// </summary>
	public class PersistenceManager : Godot.Object
	{
		private const string SaveFilePath = "user://persistence.json";

		[JsonObject(MemberSerialization.OptIn)]
		private class SavedState
		{
			[JsonProperty]
			public string UserId = Guid.NewGuid().ToString();

			[JsonProperty]
			public int Sessions;

			[JsonProperty]
			public int LastPlayedPuzzleId;

			[JsonProperty]
			public SettingsData Settings = new SettingsData();

			[JsonProperty]
			public Dictionary<int, PuzzleCompletedState> CompletedPuzzles = new Dictionary<int, PuzzleCompletedState>();

			[JsonProperty]
			public Dictionary<int, MatchAreaProgressState> PuzzleProgress = new Dictionary<int, MatchAreaProgressState>();
		}

		private SavedState state;

		public SettingsData Settings => state.Settings;

		public string UserId => state.UserId;

		public int Sessions => state.Sessions;

		/// <summary>
		/// Id of the puzzle played last, 0 if none.
		/// </summary>
		public int LastPlayedPuzzleId => state.LastPlayedPuzzleId;

		public PersistenceManager()
		{
			state = new SavedState();
			state.Settings.Connect(nameof(SettingsData.Changed), this, nameof(OnSettingsChanged));
		}

		/// <summary>
		/// Reads the saved state back, if there is one, and counts a new session.
		/// </summary>
		public void RestoreState()
		{
			if (new Directory().FileExists(SaveFilePath))
			{
				var file = new File();
				var error = file.Open(SaveFilePath, File.ModeFlags.Read);
				if (error == Error.Ok)
				{
					var json = file.GetAsText();
					file.Close();
					try
					{
						// Populating keeps the Settings instance, and with it the connection to its Changed signal.
						JsonConvert.PopulateObject(json, state);
					}
					catch (JsonException e)
					{
						GD.PushError($"Unable to read saved state at '{SaveFilePath}', starting fresh ({e.Message})");
					}
				}
				else
				{
					GD.PushError($"Unable to open saved state at '{SaveFilePath}'. Got error {error}");
				}
			}

			state.Sessions++;
			Save();
		}

		public bool GetPuzzleCompleted(int puzzleId)
		{
			return state.CompletedPuzzles.ContainsKey(puzzleId);
		}

		/// <summary>
		/// The completion of a puzzle, or null if it has not been completed.
		/// </summary>
		public PuzzleCompletedState GetPuzzleCompletedState(int puzzleId)
		{
			return state.CompletedPuzzles.TryGetValue(puzzleId, out var completed) ? completed : null;
		}

		public MatchAreaProgressState GetExistingProgressForPuzzle(int puzzleId)
		{
			return state.PuzzleProgress.TryGetValue(puzzleId, out var progress) ? progress : null;
		}

		public bool GetChapterCompleted(ChapterDefinition chapter)
		{
			return chapter.Puzzles.All(p => GetPuzzleCompleted(p.Id));
		}

		/// <summary>
		/// A chapter with UnlockAfter = N is locked while fewer than N of the given chapters are completed.
		/// </summary>
		public bool GetChapterLocked(ChapterDefinition chapter, IEnumerable<ChapterDefinition> chapters)
		{
			return chapter.UnlockAfter.HasValue && chapters.Count(GetChapterCompleted) < chapter.UnlockAfter.Value;
		}

		public void PuzzleStarted(PuzzleDefinition def)
		{
			state.LastPlayedPuzzleId = def.Id;
			Save();
		}

		public void UpdateGameProgressState(PuzzleDefinition def, MatchAreaProgressState progress)
		{
			state.PuzzleProgress[def.Id] = progress;
			Save();
		}

		public void PuzzleCompleted(PuzzleDefinition def, uint moves, uint duration)
		{
			state.CompletedPuzzles[def.Id] = new PuzzleCompletedState(moves, duration);
			state.PuzzleProgress.Remove(def.Id);
			Save();
		}

		private void OnSettingsChanged()
		{
			Save();
		}

		private void Save()
		{
			var json = JsonConvert.SerializeObject(state);

			var file = new File();
			var error = file.Open(SaveFilePath, File.ModeFlags.Write);
			if (error != Error.Ok)
			{
				GD.PushError($"Unable to save state to '{SaveFilePath}'. Got error {error}");
				return;
			}

			file.StoreString(json);
			file.Close();
		}
	}
}
