/*
 * Checks three things about the labels in instanced scenes: they take their text from the loaded
 * translation catalogs, they choose singular or plural by a placeholder value, and they render
 * again when the locale changes. It also checks that FormatLabel renders a TimeSpan in the units
 * its format names. The constructor points the res path at the project folder, replaces the scene
 * resolver singleton and creates a scene tree for the labels to join. Dispose puts back the
 * cultures, Godot's locale, the resolver and the res path, because all of them are static and
 * would otherwise carry over into other test classes.
 */
using System;
using System.Globalization;
using System.Linq;
using ColorMatch.Example;
using ColorMatch.UI.GameArea;
using ColorMatch.UI.PuzzleSelect;
using ColorMatch.Util;
using ColorMatch.Util.Localization;
using Godot;
using Xunit;

namespace ColorMatch.Tests
{
	public class LabelTests : IDisposable
	{
		private readonly CultureInfo culture = CultureInfo.CurrentCulture;
		private readonly CultureInfo uiCulture = CultureInfo.CurrentUICulture;
		private readonly SceneTree tree;

		public LabelTests()
		{
			ProjectSettings.ResPath = Start.FindResFolder();
			PackedSceneResolver.Singleton = new Lazy<PackedSceneResolver>();
			tree = new SceneTree();
		}

		public void Dispose()
		{
			// The translation service switches the cultures and Godot's locale.
			CultureInfo.CurrentCulture = culture;
			CultureInfo.CurrentUICulture = uiCulture;
			CultureInfo.DefaultThreadCurrentCulture = null;
			CultureInfo.DefaultThreadCurrentUICulture = null;
			TranslationServer.SetLocale(null);
			PackedSceneResolver.Singleton = new Lazy<PackedSceneResolver>();
			ProjectSettings.ResPath = null;
		}

		[Fact]
		public void TrackedLabelsTakeTheCatalogsTextAndPluralAndFollowTheLocale()
		{
			// As Main does.
			var translations = new TranslationService();
			translations.LoadAllCatalogs("res://Assets/Localization", "en");
			PackedSceneResolver.Singleton.Value.RegisterSceneInitializationService(translations);
			translations.Locale = "en";

			var separator = PackedSceneResolver.Singleton.Value.Instance<ChapterSelectSeparator>();
			tree.Root.AddChild(separator);
			var unlock = separator.GetNode<DataLabel>("UnlockLabel");
			// What the scene sets: texts (the catalog's replace them) and the plural's placeholder.
			unlock.TextSingle = "{ChapterNum} chapter";
			unlock.TextPlural = "{ChapterNum} chapters";
			unlock.PluralKey = "ChapterNum";
			var menu = PackedSceneResolver.Singleton.Value.Instance<GameAreaMenu>();
			var restart = menu.GetNode<Button>("RestartButton");

			Assert.Equal(new[] { "de", "en" }, translations.LoadedLocales.OrderBy(l => l));
			// The separator's second Init argument fills the plural placeholder: 1 picks the
			// catalog's singular text, 2 its plural.
			separator.Init(ChapterDefinition.ChapterGroupIcon.Rect, 1);
			Assert.Equal("Complete 1 chapter to unlock", unlock.Text);
			separator.Init(ChapterDefinition.ChapterGroupIcon.Rect, 2);
			Assert.Equal("Complete 2 chapters to unlock", unlock.Text);
			Assert.Equal("Restart", restart.Text);

			translations.Locale = "de";
			Assert.Equal("Schließe 2 Kapitel ab, um diese freizuschalten", unlock.Text);
			Assert.Equal("Neu starten", restart.Text);

			// A key that no catalog holds: the scene's texts, the plural for anything but 1.
			unlock.Catalog(new System.Collections.Generic.List<GetText.Catalog>(), "res://UI/PuzzleSelect/ChapterSelectSeparator.tscn::/UnlockLabel:tooltip");
			Assert.Equal("2 chapters", unlock.Text);
		}

		[Fact]
		public void FormatLabelFormatsDurationsInTheUnitsItsFormatNames()
		{
			var label = new FormatLabel { Format = "duration(3hm)" };
			tree.Root.AddChild(label);

			// 1 day, 2 hours, 3 minutes and 4 seconds: with hours and minutes the day folds into
			// 26 hours and the seconds are dropped, while with days alone only the whole day is
			// left.
			label.Data = new TimeSpan(1, 2, 3, 4);
			Assert.Equal("26 hours, 3 minutes", label.Text);
			label.Format = "duration(1d)";
			Assert.Equal("1 day", label.Text);
		}
	}
}
