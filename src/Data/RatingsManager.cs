/*
 * Decides when to show an in-app review prompt on Android, shows it through the ReviewPlugin
 * engine singleton, and reports when the prompt flow ends. The constructor connects the plugin's
 * finish and failure signals, and both of them end in emitting Complete.
 * CanPromptForRatingAfterPuzzle reads settings and saved puzzle state through the persistence
 * manager and the chapter layout through the puzzle manager. Rate and RateExternal then stamp
 * LastRatingsPrompt, which drives the fourteen-day cooldown in the next check.
 */
using Godot;
using System;
using System.Linq;

namespace ColorMatch.Data
{
	public class RatingsManager : Godot.Object
	{
		private const string PlayStoreUrl = "https://play.google.com/store/apps/details?id=com.example.colormatch";

		/// <summary>
		/// Emitted when the review flow finishes or the review request fails, so listeners resume
		/// either way.
		/// </summary>
		[Signal]
		public delegate void Complete();
		
		// Persistence
		private PersistenceManager persistenceManager;
		private PuzzleManager puzzleManager;
		/// <summary>
		/// Stays null unless running on Android with the ReviewPlugin singleton registered, and
		/// IsPlatformSupported depends on that.
		/// </summary>
		private Godot.Object androidReviewPlugin;
		
		public RatingsManager(PersistenceManager persistenceManager, PuzzleManager puzzleManager)
		{
			this.persistenceManager = persistenceManager;
			this.puzzleManager = puzzleManager;
			
			// Handle in-app review singleton for Android
			if (OS.GetName() == "Android" && Engine.HasSingleton("ReviewPlugin"))
			{
				androidReviewPlugin = Engine.GetSingleton("ReviewPlugin");
				androidReviewPlugin.Connect("review_flow_finished", this, nameof(OnReviewPromptClosed));
				androidReviewPlugin.Connect("review_info_request_unsuccessful", this, nameof(OnReviewPromptUnsuccessful));
			}
		}

		/// <summary>
		/// Checks run in order and the first failing one returns false: platform, the never-prompt
		/// setting, cooldown, last puzzle in chapter, then play history.
		/// </summary>
		public bool CanPromptForRatingAfterPuzzle(PuzzleDefinition completedPuzzle)
		{
			// Check global conditions
			if (!IsPlatformSupported())
			{
				return false;
			}

			if (persistenceManager.Settings.NeverRatingsPrompt)
			{
				return false;
			}

			DateTime now = DateTime.UtcNow;
			var lastShown = persistenceManager.Settings.LastRatingsPrompt;
			// Duration() makes the gap absolute, so a stored time in the future also counts as
			// recent. Example: last shown 10 days ago gives 10 days, which is within 14, so no
			// prompt.
			TimeSpan? diff = lastShown.HasValue ? (now - lastShown.Value).Duration() : (TimeSpan?)null;
			if (diff != null && diff.Value <= TimeSpan.FromDays(14))
			{
				return false;
			}
			
			// Check puzzle conditions
			ChapterDefinition chapter = puzzleManager.GetChapterByPuzzle(completedPuzzle);

			// Disable for final puzzle of chapter
			if (chapter.GetPuzzleIndexWithinChapter(completedPuzzle) == chapter.Puzzles.Count - 1)
			{
				// Example: in a chapter of 8 puzzles, the puzzle at index 7 is the last one and
				// returns here.
				return false;
			}

			// For sessions which were resumed or it's the first time playing
			long totalDurationPlayed = puzzleManager.Chapters.SelectMany(c => c.Puzzles)
				.Select(p => persistenceManager.GetPuzzleCompletedState(p.Id))
				.Where(s => s != null) // non-completed or not attempted are the same thing
				.Sum(s => s.Duration);
			
			// All three conditions must hold, and puzzles with no completed state add nothing to
			// the total. Example: ordinal 20 with a total of 2000 but only 2 sessions gives false.
			bool qualifyingPuzzle = completedPuzzle.Ordinal >= 15 && totalDurationPlayed >= 1800 && persistenceManager.Sessions >= 3;
			return qualifyingPuzzle;
		}

		public bool CanUserInitiatedRate()
		{
			// Unlike IsPlatformSupported, this does not require the review plugin to be present.
			return OS.GetName() == "Android";
		}

		public bool IsPlatformSupported()
		{
			string platform = OS.GetName();
			return (platform == "Android" && androidReviewPlugin != null) || (platform == "iOS" && false);
		}

		private object DataForAnalyticsEvents()
		{
			// Highest ordinal among completed puzzles, or 0 when none are completed.
			int lastCompletedOrdinal = puzzleManager.Chapters.SelectMany(c => c.Puzzles)
				.Where(p => persistenceManager.GetPuzzleCompleted(p.Id))
				.Select(p => p.Ordinal)
				.DefaultIfEmpty(0)
				.Max();

			long totalCompletedDuration = puzzleManager.Chapters.SelectMany(c => c.Puzzles)
				.Select(p => persistenceManager.GetPuzzleCompletedState(p.Id))
				.Where(s => s != null)
				.Sum(s => s.Duration);

			return new
			{
				lastCompletedOrdinal = lastCompletedOrdinal,
				totalCompletedDuration = totalCompletedDuration
			};
		}
		public void Rate()
		{
			androidReviewPlugin.Call("startInAppReview");
			
			// Analytics are sent only for the very first prompt, while LastRatingsPrompt is still
			// null, which is why the timestamp is set after this check.
			if (!persistenceManager.Settings.LastRatingsPrompt.HasValue)
				Util.Analytics.Analytics.Track("Ratings.Prompt", DataForAnalyticsEvents());
			
			// Setting this fires SettingsData.Changed and starts the 14-day cooldown.
			persistenceManager.Settings.LastRatingsPrompt = DateTime.UtcNow;
		}

		public void RateExternal()
		{
			// Opens the store page in the system handler instead of the in-app flow, and no
			// Complete signal is emitted on this path.
			OS.ShellOpen(PlayStoreUrl);
			persistenceManager.Settings.LastRatingsPrompt = DateTime.UtcNow;
		}

		private void OnReviewPromptUnsuccessful()
		{
			// A failed request is logged and then handled like a closed prompt, so Complete is
			// still emitted.
			GD.PushError("Failed to request in-app review prompt.");
			OnReviewPromptClosed();
		}

		private void OnReviewPromptClosed()
		{
			EmitSignal(nameof(Complete));
		}
	}
}
