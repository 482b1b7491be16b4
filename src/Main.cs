using System;
using System.Collections.Generic;
using System.Linq;
using ColorMatch.UI.GameArea;
using ColorMatch.UI.PuzzleSelect;
using Godot;
using ColorMatch.Data;
using ColorMatch.Util;
using ColorMatch.Util.Localization;
using ColorMatch.Util.Android;
using Analytics = ColorMatch.Util.Analytics.Analytics;
using ColorMatch.Util.Analytics.Amplitude;

namespace ColorMatch {
	/// <summary>
	/// The main node. Kicks off everything and creates all the top level nodes.
	/// </summary>
	public class Main : Node, IAndroidKeyListener {
		private PuzzleManager puzzleManager;
		private PersistenceManager persistenceManager;
		private RatingsManager ratingsManager;

		// UI
		private PuzzleSelect puzzleSelect;
		private GameArea gameArea;
		private SettingsMenu settingsMenu;

		private Ending ending;
		private bool puzzleReplay;
		private List<ChapterDefinition> lockedChaptersWhenStarting;
		private DateTime focusLostAt;
		private TranslationService translationService;

		/// <summary>
		/// Order matters: settings are restored before anything reads them, localization runs
		/// before the settings menu reads its locales, and the puzzle select exists before music
		/// starts.
		/// </summary>
		public override void _Ready() {
			AndroidKeyStackManager.Init(this);
			AndroidKeyStackManager.Instance.PushListener(this);

			puzzleManager = new PuzzleManager();

			persistenceManager = new PersistenceManager();
			// Settings and UserId are read by every later Init step and by the ratings manager, so
			// state must be restored first.
			persistenceManager.RestoreState();

			ratingsManager = new RatingsManager(persistenceManager, puzzleManager);

			InitSystem();
			InitSettings();
			InitLocalization();
			InitAnalytics();
			InitPuzzleSelectUI();
			InitGameArea();
			InitSettingsUI();

			// Start music only after the puzzle select is instantiated since it's handling music.
			puzzleSelect.StartMusic(0);
		}

		private void InitPuzzleSelectUI() {
			// Setup puzzle select
			puzzleSelect = PackedSceneResolver.Singleton.Value.Instance<PuzzleSelect>();
			puzzleSelect.Init(puzzleManager, persistenceManager);
			puzzleSelect.Connect(nameof(PuzzleSelect.PuzzleSelected), this, nameof(OnPuzzleSelected));
			puzzleSelect.Connect(nameof(PuzzleSelect.Settings), this, nameof(OnShowSettings));
			puzzleSelect.Connect(nameof(PuzzleSelect.ReplayEnding), this, nameof(OnRequestReplayEnding));
			AddChild(puzzleSelect);
		}

		private void InitGameArea() {
			// Setup game area.
			gameArea = PackedSceneResolver.Singleton.Value.Instance<GameArea>();
			gameArea.Init(persistenceManager, ratingsManager);
			gameArea.Connect(nameof(GameArea.FullscreenTransitionCompleted), this, nameof(OnGameAreaShown));
			gameArea.Connect(nameof(GameArea.DimensionsTransitionCompleted), this, nameof(OnGameAreaHideTransitionComplete));
			gameArea.Connect(nameof(GameArea.SolvedAnimationCompleted), this, nameof(OnGameAreaSolved));
			gameArea.Connect(nameof(GameArea.ExitGameArea), this, nameof(OnExitGameArea));
			gameArea.Connect(nameof(GameArea.ShowGlobalSettings), this, nameof(OnShowSettings));
			gameArea.Visible = false;
			AddChild(gameArea);
		}

		private void InitSettingsUI() {
			// Global settings
			settingsMenu = PackedSceneResolver.Singleton.Value.Instance<SettingsMenu>();
			// translationService is only assigned in InitLocalization, which _Ready runs before
			// this method.
			settingsMenu.Init(persistenceManager.Settings, ratingsManager, translationService.LoadedLocales);
			AddChild(settingsMenu);
		}

		private void InitSettings() {
			persistenceManager.Settings.Connect("Changed", this, nameof(OnSettingsChanged));
			UpdateAudioState();
		}

		private void InitSystem() {
			// Setting this to false lets the device screen turn off while the game is idle.
			OS.KeepScreenOn = false;
		}

		/// <summary>
		/// Init integration with translation service, and hook up settings to use it.
		/// </summary>
		private void InitLocalization() {
			translationService = new TranslationService();
			translationService.LoadAllCatalogs("res://Assets/Localization", "en");

			// Keep the translation service in our IOC for localization of lables
			PackedSceneResolver.Singleton.Value.RegisterSceneInitializationService(translationService);

			// Load locale from settings if we have one saved
			var locale = persistenceManager.Settings.Locale;
			// A saved locale with no loaded catalog is ignored, so the service keeps whatever
			// locale LoadAllCatalogs chose.
			if (locale != null && translationService.LoadedLocales.Contains(locale)) {
				translationService.Locale = locale;
			}
		}

		private void InitAnalytics() {
			Analytics.RegisterService(new AmplitudeService("YOUR_AMPLITUDE_API_KEY"));

			Analytics.Identify(persistenceManager.UserId);
			Analytics.Track("Application.Start");
		}

		public override void _Notification(int what) {
			switch (what) {
				case MainLoop.NotificationWmFocusOut:
					focusLostAt = DateTime.UtcNow;
					Analytics.Track("Application.FocusOut");
					Analytics.Flush();
					break;
				case MainLoop.NotificationWmFocusIn:
					// Duration() keeps the gap positive if the clock moved backwards. If focus
					// arrives before any focus-out, focusLostAt is still DateTime.MinValue, so the
					// gap is huge and a new session starts.
					var elapsed = (DateTime.UtcNow - focusLostAt).Duration();
					// 15 min - new session 
					if (elapsed.TotalMinutes > 15) {
						Analytics.NewSession();
					}
					Analytics.Track("Application.FocusIn");
					break;
			}
		}

		#region Puzzle and GameArea coordination

		/// <summary>
		/// The locked-chapter list captured at the end of this method is compared after a solve to
		/// find chapters this puzzle unlocked.
		/// </summary>
		void OnPuzzleSelected(PuzzleDefinition def, Rect2 puzzlePreviewRect) {
			puzzleReplay = persistenceManager.GetPuzzleCompleted(def.Id);
			// The start hint is shown only on a first play of the first puzzle of the first
			// chapter.
			var showHintOnStart = !puzzleReplay && def == puzzleManager.Chapters[0].Puzzles[0];
			gameArea.SetupForPuzzle(def, showHintOnStart);
			gameArea.Visible = true;
			puzzleSelect.Enabled = false;
			gameArea.TransitionToFullscreen(puzzlePreviewRect);
			puzzleSelect.StopMusic(2.5f);

			// Book keeping for whether we just unlocked a chapter.
			lockedChaptersWhenStarting = puzzleManager.Chapters.Where(c => persistenceManager.GetChapterLocked(c, puzzleManager.Chapters)).ToList();
		}

		void OnGameAreaShown() {
			// We hide separately in case we want to support showing game area in preview mode,
			// that way we won't flash the region
			puzzleSelect.Visible = false;
		}

		/// <summary>
		/// The preview rect is read again on exit, because the puzzle select may have moved since
		/// the puzzle opened.
		/// </summary>
		void OnExitGameArea(PuzzleDefinition puzzleDefinition) {
			// Get updated position of the area to put the game area back in
			gameArea.TransitionToDimensions(puzzleSelect.FocusedItem.GetGlobalPreviewRect());

			// Make the puzzle select visible immediately
			puzzleSelect.Visible = true;
			// This undoes the Enabled = false set in OnPuzzleSelected.
			puzzleSelect.Enabled = true;
			puzzleSelect.OnPuzzleStateChanged(puzzleDefinition);
			puzzleSelect.StartMusic(4f);
		}

		/// <summary>
		/// The one-shot handler is connected before OnExitGameArea starts the transition, so it
		/// fires once, when that transition completes.
		/// </summary>
		void OnGameAreaSolved(PuzzleDefinition puzzleDefinition) {
			// The state change needs to occur still after the transition is complete.
			gameArea.Connect(nameof(GameArea.DimensionsTransitionCompleted), this, nameof(OnGameAreaSolvedAndTransitionComplete), null, (uint)ConnectFlags.Oneshot);

			OnExitGameArea(puzzleDefinition);
		}

		void OnGameAreaHideTransitionComplete() {
			gameArea.Visible = false;
		}

		void OnGameAreaSolvedAndTransitionComplete() {
			// This uses the puzzle select's focused item rather than the solved definition, so
			// focus must not change between exit and the end of the transition.
			var puzzleDefinition = puzzleSelect.FocusedItem.PuzzleDefinition;
			var chapter = puzzleManager.GetChapterByPuzzle(puzzleDefinition);

			// Replays leave the focus where it is and never trigger the ending.
			if (!puzzleReplay) {

				// If a chapter is not complete, we always have another puzzle to travel to
				// Otherwise, there are several other things to check
				if (!persistenceManager.GetChapterCompleted(chapter)) {
					var idx = chapter.GetPuzzleIndexWithinChapter(puzzleDefinition);
					// On the last puzzle of a chapter there is no next puzzle, so the method falls
					// through and does nothing.
					if (idx < chapter.Puzzles.Count - 1) {
						var next = chapter.Puzzles[idx + 1];
						// If the next puzzle is already solved, don't show it
						if (!persistenceManager.GetPuzzleCompleted(next.Id)) {

							// transition to the next puzzle in the chapter
							puzzleSelect.TransitionToPuzzle(next);
							return;
						}
					}
				} else {

					// Check if all chapters are completed
					if (!puzzleManager.Chapters.All(c => persistenceManager.GetChapterCompleted(c))) {
						// diff holds the chapters that were locked at start and are no longer
						// locked. For example, locked at start {C2, C3} and locked now {C3} gives
						// diff {C2}.
						var locked = puzzleManager.Chapters.Where(c => persistenceManager.GetChapterLocked(c, puzzleManager.Chapters));

						// Don't count any chapter that was previously locked, but that we just unlocked
						var diff = lockedChaptersWhenStarting.Except(locked);

						if (diff.Any()) {
							// Emphasize by centering the next chapter if we could have just unlocked it
							// If this is the first chapter solved, then we'll move to the second chapter
							// (to tell the player) and unlock the third.
							// Force the first chapter of this first solve to be the next one unlocked.
							var i = puzzleManager.Chapters.IndexOf(chapter);
							// The last chapter has no following chapter to promote.
							if (i < puzzleManager.Chapters.Count - 1) {
								var next = puzzleManager.Chapters[i + 1];

								if (diff.Contains(next)) {
									// This moves the chapter after the solved one to the front.
									// For example, solving C1 with diff {C3, C2} gives {C2, C3}.
									diff = diff.Except(new ChapterDefinition[] { next }).Prepend(next);
								}
							}

							// Scroll to the first chapter of the possibles unlocked
							puzzleSelect.TransitionToChapterUnlock(diff.ToList());
							return;
						}

						// If we have locked chapters still, scroll to the first incomplete chapter
						var incompleteChapters = puzzleManager.Chapters.Where(c => !persistenceManager.GetChapterCompleted(c));
						// This list can't be empty here, because not every chapter is complete.
						puzzleSelect.TransitionToChapter(incompleteChapters.First());
						return;
					}

					// all chapters completed.
					ShowEndingScene(true);
				}
			}
		}
		#endregion

		void ShowEndingScene(bool firstTime) {
			// The ending is created once and reused. Its signal is connected only at creation, so
			// OnEndingComplete is never connected twice.
			if (ending == null) {
				ending = PackedSceneResolver.Singleton.Value.Instance<Ending>();
				ending.Init(puzzleManager, persistenceManager);
				ending.Connect(nameof(Ending.Completed), this, nameof(OnEndingComplete));
			}

			AddChild(ending);
			ending.Start(firstTime);
		}

		void OnEndingComplete(bool firstShowing) {
			// RemoveChild detaches the node without freeing it, so ShowEndingScene can add it
			// again.
			RemoveChild(ending);

			// No transition to play with, just show
			if (firstShowing && ratingsManager.IsPlatformSupported()) {
				ratingsManager.Rate();
			}
		}

		void OnRequestReplayEnding() {
			ShowEndingScene(false);
		}

		#region Settings Nav

		void OnShowSettings() {
			settingsMenu.TransitionOpen();
		}
		#endregion

		#region Settings
		void OnSettingsChanged() {
			// Reload the locale if it changed
			var locale = persistenceManager.Settings.Locale;
			// A null locale leaves the current locale unchanged.
			if (locale != null) {
				translationService.Locale = locale;
			}

			UpdateAudioState();
		}

		void UpdateAudioState() {
			var settings = persistenceManager.Settings;
			// Both buses are set on every call, so their mute state always follows the current
			// settings.
			AudioServer.SetBusMute(AudioServer.GetBusIndex("Music"), !settings.MusicEnabled);
			AudioServer.SetBusMute(AudioServer.GetBusIndex("Sounds"), !settings.SoundEnabled);
		}
		#endregion

		/// <summary>
		/// Android back button support - quit the application.
		/// </summary>
		public void OnAndroidBackButton() {
			// This quits with exit code -1.
			GetTree().Quit(-1);
		}
	}
}
