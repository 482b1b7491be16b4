/*
 * Exercises PersistenceManager against a fresh user folder for each test; xUnit constructs the
 * class anew for every test, so the constructor runs each time. In the first test, one manager
 * writes progress, completions and settings, and a second manager that restores the state must
 * read them back. In the second, chapter locking is checked against the real puzzle list as
 * chapters are completed. Dispose clears both paths so the folder does not outlive the test.
 */
using System;
using System.Linq;
using ColorMatch.Data;
using ColorMatch.Example;
using ColorMatch.Util;
using Godot;
using Xunit;

namespace ColorMatch.Tests
{
	public class PersistenceTests : IDisposable
	{
		public PersistenceTests()
		{
			ProjectSettings.UserPath = Program.NewFolder();
		}

		public void Dispose()
		{
			ProjectSettings.ResPath = null;
			ProjectSettings.UserPath = null;
		}

		private static PuzzleDefinition Puzzle(int id)
		{
			var colors = new[] { new Color("ff0000"), new Color("00ff00"), new Color("0000ff"), new Color("ffff00") };
			return new PuzzleDefinition(id, PuzzleDefinition.LayoutAlgorithm.Rect, 2, 2, colors, Enumerable.Empty<Point>());
		}

		[Fact]
		public void ANewManagerRestoresWhatTheLastOneSaved()
		{
			var first = new PersistenceManager();
			first.RestoreState();
			var playing = Puzzle(1);
			var solved = Puzzle(2);
			// A 2×2 grid with one empty cell, the shape the restored progress is compared against.
			var positions = new Point?[,] { { new Point(1, 1), null }, { new Point(0, 1), new Point(0, 0) } };
			first.PuzzleStarted(playing);
			first.UpdateGameProgressState(playing, new MatchAreaProgressState(playing, positions, 5, 42));
			first.UpdateGameProgressState(solved, new MatchAreaProgressState(solved, positions, 3, 10));
			first.PuzzleCompleted(solved, 7, 90);
			// The last change: saved by the settings' Changed signal alone.
			first.Settings.MusicEnabled = false;

			var second = new PersistenceManager();
			second.RestoreState();

			Assert.Equal(first.UserId, second.UserId);
			// Two managers have restored the state so far, and Sessions reads 2.
			Assert.Equal(2, second.Sessions);
			Assert.Equal(1, second.LastPlayedPuzzleId);
			Assert.False(second.Settings.MusicEnabled);
			var progress = second.GetExistingProgressForPuzzle(1);
			Assert.Equal(playing.Hash, progress.PuzzleHash);
			Assert.Equal(positions, progress.Positions);
			Assert.Equal((5u, 42u), (progress.Moves, progress.Duration));
			// Completing a puzzle records it and drops its progress.
			Assert.Null(second.GetExistingProgressForPuzzle(2));
			var completed = second.GetPuzzleCompletedState(2);
			Assert.Equal((7u, 90u), (completed.Moves, completed.Duration));
			// Progress alone does not count puzzle 1 as completed.
			Assert.False(second.GetPuzzleCompleted(1));

			// The restored settings are still saved when they change.
			second.Settings.SoundEnabled = false;
			var third = new PersistenceManager();
			third.RestoreState();
			Assert.False(third.Settings.SoundEnabled);
		}

		[Fact]
		public void AChapterIsLockedWhileFewerThanUnlockAfterChaptersAreCompleted()
		{
			ProjectSettings.ResPath = Start.FindResFolder();
			// res://Puzzles.json: chapters unlocking after none, 1, 1 and 2 completed chapters.
			var chapters = new PuzzleManager().Chapters;
			var persistence = new PersistenceManager();
			persistence.RestoreState();
			// Recomputed on every call, so each assertion sees the completions made so far.
			bool[] Locked() => chapters.Select(c => persistence.GetChapterLocked(c, chapters)).ToArray();
			void Complete(ChapterDefinition chapter, int count)
			{
				foreach (var puzzle in chapter.Puzzles.Take(count))
				{
					persistence.PuzzleCompleted(puzzle, 10, 60);
				}
			}

			Assert.Equal(new[] { false, true, true, true }, Locked());
			// All but the last puzzle of the first chapter leaves no chapter completed, so nothing
			// unlocks.
			Complete(chapters[0], chapters[0].Puzzles.Count - 1);
			Assert.Equal(new[] { false, true, true, true }, Locked());
			Complete(chapters[0], chapters[0].Puzzles.Count);
			Assert.Equal(new[] { false, false, false, true }, Locked());
			// Completing the third chapter makes two completed chapters, enough for the last one.
			Complete(chapters[2], chapters[2].Puzzles.Count);
			Assert.Equal(new[] { false, false, false, false }, Locked());
		}
	}
}
