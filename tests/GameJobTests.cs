// The game's jobs, each played through Main as example/ starts it: input events at tiles, `pressed` on buttons,
// the back request from the root, frames stepped until the animations end.
using System.Globalization;
using System.Linq;
using ColorMatch.Data;
using ColorMatch.Game;
using ColorMatch.UI;
using ColorMatch.UI.GameArea;
using ColorMatch.UI.PuzzleSelect;
using ColorMatch.Util;
using Godot;
using Xunit;

namespace ColorMatch.Tests
{
	public class GameJobTests
	{
		/// <summary>
		/// Id of the puzzle card the puzzle select has in focus; the tests compare it with puzzle
		/// ids after start, after solving and after a swipe.
		/// </summary>
		private static int Focused(Program program) => program.Find<PuzzleSelect>().FocusedItem.PuzzleDefinition.Id;

		/// <summary>
		/// Reads the match area's private move counter; in the play test a tap pair and a drag that
		/// swap two tiles each add one, and attempts on a pinned tile add none.
		/// </summary>
		private static uint Moves(MatchArea area) => Program.Field<uint>(area, "moves");

		/// <summary>
		/// Drags like a finger: a left press at from, ten screen-drag events each a tenth of the
		/// way, then a release at to, with a frame stepped after every event so each one is handled
		/// on its own frame. The final half second lets the swap play out. For from (0,0) and to
		/// (100,0), the drag positions run (10,0) through (100,0), each with Relative (10,0).
		/// </summary>
		private static void Drag(Program program, Vector2 from, Vector2 to)
		{
			Input.ParseInputEvent(new InputEventMouseButton { Position = from, Pressed = true, ButtonIndex = (int)ButtonList.Left });
			program.Step();
			for (var i = 1; i <= 10; i++)
			{
				Input.ParseInputEvent(new InputEventScreenDrag { Position = from + (to - from) * i / 10, Relative = (to - from) / 10 });
				program.Step();
			}
			Input.ParseInputEvent(new InputEventMouseButton { Position = to, Pressed = false, ButtonIndex = (int)ButtonList.Left });
			program.Step(0.5f);
		}

		/// <summary>
		/// Three fresh runs check which puzzle the select focuses at start. With no save it is the
		/// first puzzle, and the chapter label ends in 1. With the first puzzle solved and the
		/// third started, it is the started third rather than the unsolved second. With only the
		/// first puzzle started and then solved, it is the second.
		/// </summary>
		[Fact]
		public void StartFocusesTheChapterAndPuzzleToPlayNext()
		{
			using (var program = new Program("Main"))
			{
				program.Step(1);
				Assert.Equal(1, Focused(program));
				Assert.EndsWith(" 1", Program.Field<DataLabel>(program.Find<PuzzleSelect>(), "chapterButtonLabel").Text);
			}

			var inProgress = Program.Save((saved, puzzles) =>
			{
				var third = puzzles.Chapters[0].Puzzles[2];
				// Recorded as completed with 4 moves and a duration of 9, the argument order
				// PersistenceTests reads back as Moves and Duration.
				saved.PuzzleCompleted(puzzles.Chapters[0].Puzzles[0], 4, 9);
				saved.PuzzleStarted(third);
				// Progress with an all-empty position grid of the puzzle's size, 2 moves and a
				// duration of 5; the select is expected to prefer this started puzzle over the
				// unsolved second one.
				saved.UpdateGameProgressState(third, new MatchAreaProgressState(third, new Point?[third.Width, third.Height], 2, 5));
			});
			using (var program = new Program("Main", inProgress))
			{
				program.Step(1);
				Assert.Equal(3, Focused(program));
			}

			var lastSolved = Program.Save((saved, puzzles) =>
			{
				// Started before it is completed, so the last played puzzle is already solved and
				// the focus is expected on the one after it.
				saved.PuzzleStarted(puzzles.Chapters[0].Puzzles[0]);
				saved.PuzzleCompleted(puzzles.Chapters[0].Puzzles[0], 4, 9);
			});
			using (var program = new Program("Main", lastSolved))
			{
				program.Step(1);
				Assert.Equal(2, Focused(program));
			}
		}

		/// <summary>
		/// Opens the first puzzle, swaps two free tiles by tapping each, then swaps them back by
		/// dragging one onto the other. A drag onto a pinned tile and a tap sequence through it
		/// move nothing, so only the two swaps count, and solving records the result on disk.
		/// </summary>
		[Fact]
		public void PlaySwapsByTapAndDragKeepsPinnedTilesAndSolves()
		{
			using var program = new Program("Main");
			program.Step(1);
			var game = program.Find<GameArea>();
			var area = program.OpenFocusedPuzzle();
			var tiles = Program.Tiles(area).Values;
			Assert.True(game.Visible);
			// Right after opening, at least one tile is still away from its target position.
			Assert.Contains(tiles, t => t.Position != t.TargetPosition);

			var free = tiles.Where(t => !t.MatchShape.Pinned).ToList();
			var (a, b, pinned) = (free[0], free[1], tiles.First(t => t.MatchShape.Pinned));
			var (targetA, targetB) = (a.TargetPosition, b.TargetPosition);
			program.Tap(Program.Center(a));
			program.Tap(Program.Center(b));
			// Lets the tap swap take effect before the targets are compared.
			program.Step(0.5f);
			Assert.Equal((targetB, targetA), (a.TargetPosition, b.TargetPosition));
			Drag(program, Program.Center(a), Program.Center(b));
			Assert.Equal((targetA, targetB), (a.TargetPosition, b.TargetPosition));

			// Neither the drag onto the pinned tile nor tapping a, the pinned tile and a again
			// changes a target: the pinned tile's target stays at its own position and a keeps its
			// original target.
			Drag(program, Program.Center(a), Program.Center(pinned));
			foreach (var tile in new[] { a, pinned, a })
			{
				program.Tap(Program.Center(tile));
				program.Step(0.5f);
			}
			Assert.Equal((targetA, pinned.Position), (a.TargetPosition, pinned.TargetPosition));
			// Two moves: the tap swap and the drag swap back.
			Assert.Equal(2u, Moves(area));

			// Once solved, the game shows its tick and plays the completion sound, and the
			// completion is already on disk. A new manager restoring the state reads the same
			// moves and a duration of elapsed ticks divided by 1000 with integer division, so 1999
			// ticks would be stored as 1.
			program.Solve(area);
			Assert.True(Program.Field<Control>(game, "tickContainer").Visible);
			Assert.True(Program.Field<AudioStreamPlayer>(game, "completeSound").Playing);
			var saved = new PersistenceManager();
			saved.RestoreState();
			var completed = saved.GetPuzzleCompletedState(1);
			Assert.Equal(Moves(area), completed.Moves);
			Assert.Equal(Program.Field<ulong>(game, "elapsedTicks") / 1000, completed.Duration);
			Assert.True(completed.Duration >= 1);
			// After the completion the game hides itself and the select focuses the next puzzle.
			program.StepUntil(() => !game.Visible && Focused(program) == 2);
		}

		/// <summary>
		/// One tap pair makes one move. Both routes back bring the exported positions and the move
		/// count: exiting through the menu and reopening the puzzle, and starting a whole new
		/// program on the same user folder.
		/// </summary>
		[Fact]
		public void ResumeBringsBackTilesAndMovesAfterExitAndRestart()
		{
			// Shared by both program runs, so the second run reads what the first one saved.
			var user = Program.NewFolder();
			// Taken in the first run and compared in both.
			Point?[,] positions;
			using (var program = new Program("Main", user))
			{
				program.Step(1);
				var game = program.Find<GameArea>();
				var area = program.OpenFocusedPuzzle();
				var free = Program.Tiles(area).Values.Where(t => !t.MatchShape.Pinned).ToList();
				program.Tap(Program.Center(free[0]));
				program.Tap(Program.Center(free[1]));
				// Exported right after the second tap, before any frame is stepped.
				positions = area.GeneratePositionsForStateExport();

				program.Press(Program.Field<Button>(game, "menuButton"));
				program.Step(0.5f);
				program.Press(Program.Field<Button>(Program.Field<GameAreaMenu>(game, "menuDropdown"), "exitButton"));
				program.StepUntil(() => !game.Visible);
				area = program.OpenFocusedPuzzle();
				Assert.Equal(positions, area.GeneratePositionsForStateExport());
				Assert.Equal(1u, Moves(area));
			}
			using (var program = new Program("Main", user))
			{
				program.Step(1);
				var area = program.OpenFocusedPuzzle();
				Assert.Equal(positions, area.GeneratePositionsForStateExport());
				Assert.Equal(1u, Moves(area));
			}
		}

		/// <summary>
		/// After a second and a half of play, restarting from the menu raises a confirmation popup,
		/// and the back request confirms it. The timer is zeroed at once, the tiles first all reach
		/// their targets, and once the area is enabled again they are scrambled once more.
		/// </summary>
		[Fact]
		public void RestartConfirmedByBackPutsTilesBackReshufflesAndRestartsTheTime()
		{
			using var program = new Program("Main");
			program.Step(1);
			var game = program.Find<GameArea>();
			var area = program.OpenFocusedPuzzle();
			var tiles = Program.Tiles(area).Values;
			var free = tiles.Where(t => !t.MatchShape.Pinned).ToList();
			program.Tap(Program.Center(free[0]));
			program.Step(1.5f);
			program.Tap(Program.Center(free[1]));
			// After the 1.5-second step between the taps the timer reads at least 1000.
			Assert.True(Program.Field<ulong>(game, "elapsedTicks") >= 1000);

			program.Press(Program.Field<Button>(game, "menuButton"));
			program.Step(0.5f);
			program.Press(Program.Field<Button>(Program.Field<GameAreaMenu>(game, "menuDropdown"), "restartButton"));
			program.Step(1);
			Assert.True(program.Find<RestartConfirmPopup>().Visible);
			program.Back();
			// The timer is already back to zero right after the back request, before another frame
			// runs.
			Assert.Equal(0ul, Program.Field<ulong>(game, "elapsedTicks"));
			program.Step(1);
			Assert.All(tiles, t => Assert.Equal(t.Position, t.TargetPosition));
			// Waiting until the area is enabled again covers the reshuffle, after which some tile
			// is off its target once more.
			program.StepUntil(() => area.Enabled);
			Assert.Contains(tiles, t => t.Position != t.TargetPosition);
		}

		/// <summary>
		/// Starts with two of the first chapter's three puzzles solved: only the first chapter is
		/// open, and the locked second chapter's popup says one chapter is still to complete.
		/// Solving the third puzzle completes that chapter, brings the chapter list back with the
		/// second and third chapters unlocked, and fills the puzzle select with the next chapter's
		/// twenty cards.
		/// </summary>
		[Fact]
		public void ChaptersListProgressShowLockedHintAndUnlockWhenTheirChaptersAreDone()
		{
			var user = Program.Save((saved, puzzles) =>
			{
				// English, so the popup and label texts can be compared literally.
				saved.Settings.Locale = "en";
				saved.PuzzleCompleted(puzzles.Chapters[0].Puzzles[0], 4, 9);
				saved.PuzzleCompleted(puzzles.Chapters[0].Puzzles[1], 5, 9);
			});
			using var program = new Program("Main", user);
			program.Step(1);
			var select = program.Find<PuzzleSelect>();
			var chapters = program.Find<ChapterSelect>();
			program.Press(Program.Field<Button>(select, "chapterButton"));
			program.Step(1);
			var items = program.All<ChapterSelectItem>().ToList();
			Assert.True(chapters.Visible);
			// Each label is solved over total puzzles in that chapter.
			Assert.Equal(new[] { "2/3", "0/20", "0/3", "0/2" }, items.Select(i => Program.Field<DataLabel>(i, "progressLabel").Text));
			Assert.Equal(new[] { false, true, true, true }, items.Select(i => i.Locked));

			program.Press(items[1]);
			program.Step(1);
			var popup = program.Find<ChapterLockedPopup>();
			Assert.True(popup.Visible);
			Assert.Equal("Complete 1 chapter to unlock this one.", Program.Field<DataLabel>(popup, "earlyLockedLabel").Text);
			// The first back request closes the popup, the second closes the chapter list.
			program.Back();
			program.Back();
			program.Step(1);
			Assert.False(chapters.Visible);

			// Solving the focused third puzzle completes the first chapter; the chapter list then
			// opens without a press and the next two chapters unlock.
			program.Solve(program.OpenFocusedPuzzle());
			program.StepUntil(() => chapters.Visible && !items[1].Locked, 15);
			Assert.Equal(new[] { false, false, false, true }, items.Select(i => i.Locked));
			program.Step(3);
			// Pressed while its unlock highlight pulses (a tap at the item lands on its full-rect backgrounds, whose
			// mouse filters only a scene sets): the pressed background shows in full.
			var at = items[1].RectSize / 2;
			items[1]._GuiInput(new InputEventMouseButton { Position = at, Pressed = true, ButtonIndex = (int)ButtonList.Left });
			program.Step();
			Assert.Equal(1f, Program.Field<Control>(items[1], "pressedBG").Modulate.a);
			items[1]._GuiInput(new InputEventMouseButton { Position = at, Pressed = false, ButtonIndex = (int)ButtonList.Left });
			program.Step();
			// Opened again while it hides: it stays open, and the back request closes it.
			program.Press(Program.Field<Button>(select, "chapterButton"));
			program.Step(1);
			Assert.True(chapters.Visible);
			program.Back();
			program.Step(1);
			Assert.False(chapters.Visible);
			var scroller = Program.Field<PuzzleSelectScroller>(select, "scrollArea");
			var cards = scroller.GetChild(0).GetChildren().Cast<PuzzleSelectItem>();
			// The puzzle select now holds the unlocked chapter's cards, ids 4 to 23, twenty in
			// all, as its 0/20 label showed.
			Assert.Equal(Enumerable.Range(4, 20), cards.Select(c => c.PuzzleDefinition.Id));

			// A swipe throws the cards; at 144 frames a second (under 8 ms a frame) they still move and settle on one.
			var start = scroller.RectSize / 2;
			// Presses at the scroller's centre, drags 60 pixels left five times to 300 pixels
			// left, and releases there.
			scroller._GuiInput(new InputEventMouseButton { Position = start, Pressed = true, ButtonIndex = (int)ButtonList.Left });
			for (var i = 1; i <= 5; i++)
			{
				scroller._GuiInput(new InputEventScreenDrag { Position = start - new Vector2(60 * i, 0), Relative = new Vector2(-60, 0) });
			}
			scroller._GuiInput(new InputEventMouseButton { Position = start - new Vector2(300, 0), Pressed = false, ButtonIndex = (int)ButtonList.Left });
			// 432 steps of 1/144 s make three seconds of frames at 144 frames a second.
			for (var i = 0; i < 3 * 144; i++)
			{
				program.Tree.Step(1f / 144);
			}
			// The throw has died out and the focus has moved past the first card, id 4.
			Assert.Equal(0f, Program.Field<float>(scroller, "throwForce"));
			Assert.True(select.FocusedItem.PuzzleDefinition.Id > 4);
		}

		/// <summary>
		/// In one run this mutes both audio buses and switches to German. After the buses are
		/// unmuted by hand, a second run on the same save comes up muted and in German. The rate
		/// button shows only once the simulated platform is Android.
		/// </summary>
		[Fact]
		public void SettingsMuteTheBusesChangeTheLanguageAndKeepThem()
		{
			var user = Program.Save((saved, puzzles) => saved.Settings.Locale = "en");
			var (music, sounds) = (AudioServer.GetBusIndex("Music"), AudioServer.GetBusIndex("Sounds"));
			// The language switch changes the process's cultures, so they are kept here and put
			// back at the end.
			var culture = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
			try
			{
				using (var program = new Program("Main", user))
				{
					program.Step(1);
					var settings = program.Find<SettingsMenu>();
					Assert.False(Program.Field<Button>(settings, "rateButton").Visible);
					program.Press(Program.Field<Button>(program.Find<PuzzleSelect>(), "settingsButton"));
					Assert.True(settings.IsOpen);
					program.Press(Program.Field<Button>(settings, "musicButton"));
					program.Press(Program.Field<Button>(settings, "soundsButton"));
					Assert.True(AudioServer.IsBusMute(music) && AudioServer.IsBusMute(sounds));
					var languages = Program.Field<OptionButton>(settings, "languageOptions");
					Assert.Equal("en", languages.GetItemMetadata(languages.Selected));
					// Picks, among the first two items, the one whose metadata is de, through the
					// same signal a user's choice emits.
					languages.EmitSignal("item_selected", Enumerable.Range(0, 2).Single(i => (string)languages.GetItemMetadata(i) == "de"));
					Assert.Equal("Musik", Program.Field<Button>(settings, "musicButton").Text);
				}
				// Unmuted by hand, so the mute seen in the second run can only come from the saved
				// settings.
				AudioServer.SetBusMute(music, false);
				AudioServer.SetBusMute(sounds, false);
				OS.SimulatedName = "Android";
				using (var program = new Program("Main", user))
				{
					program.Step(1);
					var settings = program.Find<SettingsMenu>();
					Assert.True(AudioServer.IsBusMute(music) && AudioServer.IsBusMute(sounds));
					Assert.Equal("Kapitel 1", Program.Field<DataLabel>(program.Find<PuzzleSelect>(), "chapterButtonLabel").Text);
					Assert.True(Program.Field<Button>(settings, "rateButton").Visible);
				}
			}
			finally
			{
				// The buses, the platform name and the cultures are process-wide, so they are
				// reset even when an assertion fails, keeping them out of later tests.
				OS.SimulatedName = "X11";
				AudioServer.SetBusMute(music, false);
				AudioServer.SetBusMute(sounds, false);
				(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = culture;
			}
		}

		/// <summary>
		/// Every puzzle but id 4 is saved as solved in 10 moves, with a duration of 10 except
		/// puzzle 26 at 500, and solving puzzle 4 then shows the ending with totals over all of
		/// them. The back request removes the ending from the tree, and the chapter list's ending
		/// button brings the same node back.
		/// </summary>
		[Fact]
		public void EndingShowsTotalsAndLongestThenBackClosesAndReplayShowsIt()
		{
			var user = Program.Save((saved, puzzles) =>
			{
				saved.Settings.Locale = "en";
				foreach (var puzzle in puzzles.Chapters.SelectMany(c => c.Puzzles).Where(p => p.Id != 4))
				{
					saved.PuzzleCompleted(puzzle, 10, puzzle.Id == 26 ? 500u : 10u);
				}
				saved.PuzzleStarted(puzzles.GetPuzzleDefinitionByPuzzleId(4));
			});
			using var program = new Program("Main", user);
			program.Step(1);
			var area = program.OpenFocusedPuzzle();
			program.Solve(area);
			program.StepUntil(() => program.Find<Ending>() != null);
			var ending = program.Find<Ending>();
			var last = Program.Field<PersistenceManager>(program.Main, "persistenceManager").GetPuzzleCompletedState(4);
			// 27 saved puzzles: 26 of them at 10 plus 500 for puzzle 26, plus puzzle 4's own
			// duration; with a duration of 30 that is 260 + 500 + 30 = 790 seconds.
			Assert.Equal(new System.TimeSpan(0, 0, (int)(26 * 10 + 500 + last.Duration)), Program.Field<FormatLabel>(ending, "totalDurationLabel").Data);
			// 27 saved puzzles at 10 moves each make 270, plus puzzle 4's moves.
			Assert.Equal(270L + last.Moves, Program.Field<FormatLabel>(ending, "totalMovesLabel").Data);
			// Puzzle 26, the one with duration 500, is the third puzzle of the third chapter.
			Assert.Equal("Chapter 3, puzzle 3", Program.Field<DataLabel>(ending, "longestPuzzleNameLabel").Text);
			Assert.Equal("Chapter 2", Program.Field<DataLabel>(ending, "longestChapterNameLabel").Text);

			program.Step(1.2f);
			program.Back();
			program.StepUntil(() => !ending.IsInsideTree());
			program.Press(Program.Field<Button>(program.Find<PuzzleSelect>(), "chapterButton"));
			program.Step(1);
			var replay = Program.Field<Button>(program.Find<ChapterSelect>(), "endingButton");
			Assert.True(replay.Visible);
			program.Press(replay);
			// Pressing the button puts the earlier ending instance back into the tree.
			Assert.True(ending.IsInsideTree());
		}

		/// <summary>
		/// Walks the back request down the stack. It closes the game menu, then leaves the game,
		/// then closes the locked-chapter popup and the chapter list, and only at the bare puzzle
		/// select does it request quitting.
		/// </summary>
		[Fact]
		public void BackClosesMenuAndPopupLeavesTheGameAndQuitsAtThePuzzleSelect()
		{
			using var program = new Program("Main");
			program.Step(1);
			var game = program.Find<GameArea>();
			var menu = Program.Field<GameAreaMenu>(game, "menuDropdown");
			program.OpenFocusedPuzzle();
			program.Press(Program.Field<Button>(game, "menuButton"));
			program.Step(0.5f);
			program.Back();
			// Opened again while it is still closing: it stays open and the back request still closes it.
			program.Press(Program.Field<Button>(game, "menuButton"));
			program.Step(0.5f);
			Assert.True(menu.IsOpen && menu.Visible);
			program.Back();
			program.Step(0.5f);
			Assert.False(menu.IsOpen);
			// Closing the menu does not leave the game; the next back request does.
			Assert.True(game.Visible);
			program.Back();
			program.StepUntil(() => !game.Visible);

			program.Solve(program.OpenFocusedPuzzle());
			program.StepUntil(() => !game.Visible && Focused(program) == 2);
			program.Press(Program.Field<Button>(program.Find<PuzzleSelect>(), "chapterButton"));
			program.Step(1);
			// The second chapter is still locked after one solved puzzle, so pressing its item
			// opens the locked popup.
			program.Press(program.All<ChapterSelectItem>().ElementAt(1));
			program.Step(1);
			program.Back();
			program.Step(1);
			Assert.False(program.Find<ChapterLockedPopup>().Visible);
			program.Back();
			program.Step(1);
			Assert.False(program.Find<ChapterSelect>().Visible);
			// Every back request so far was taken by a menu, popup, game or list, so no quit has
			// been requested.
			Assert.False(program.Tree.QuitRequested);
			program.Back();
			Assert.True(program.Tree.QuitRequested);

			// A quick popup shown without cancel text is confirmed by the back request.
			var quick = PackedSceneResolver.Singleton.Value.Instance<PopupQuick>();
			quick.Init("Message", "OK");
			program.Main.AddChild(quick);
			quick.PopupCenteredTransition();
			// The awaiter is taken before the back request, so its completion shows whether
			// Confirmed was emitted.
			var confirmed = quick.ToSignal(quick, nameof(Popup2.Confirmed));
			program.Step(1);
			program.Back();
			Assert.True(confirmed.IsCompleted);
			// Shown again while it is still hiding: it stays.
			quick.PopupCenteredTransition();
			program.Step(1);
			Assert.True(quick.Visible);
		}
	}
}
