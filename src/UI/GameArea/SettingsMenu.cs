/*
 * Shows the settings pull-down: music and sound toggles, a rating button and a language list, each
 * writing straight into the shared settings object. Init with settings, a ratings manager and the
 * available locales sets the controls from current values; the bare Init inherited from the base
 * throws, so only this overload can be used. On iOS the top spacer grows so content clears the
 * unsafe area.
 */
using ColorMatch.Data;
using ColorMatch.Util;
using ColorMatch.Util.Localization.Util;
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ColorMatch.UI.GameArea
{
  [PackedScene("res://UI/SettingsMenu.tscn")]
  public class SettingsMenu : PullDownMenu
  {
    private SettingsData settings;
    private RatingsManager ratingsManager;
    [Node("MusicButton")]
    private Button musicButton;
    [Node("SoundsButton")]
    private Button soundsButton;
    [Node("LanguageOptions")]
    private OptionButton languageOptions;
    [Node("LanguageContainer")]
    private Control languageContainer;
    [Node("RateButton")]
    private Button rateButton;
    [Node("SafeAreaSpacer")]
    private Control safeAreaSpacer;
    [Node("OptionsMarginContainer")]
    private MarginContainer optionsMarginContainer;

    #region Init
    public void Init(SettingsData settings, RatingsManager ratingsManager, IEnumerable<string> locales)
    {
      this.settings = settings;
      this.ratingsManager = ratingsManager;

      musicButton.Pressed = settings.MusicEnabled;
      soundsButton.Pressed = settings.SoundEnabled;
      musicButton.Connect("pressed", this, nameof(OnMusicButtonPressed));
      soundsButton.Connect("pressed", this, nameof(OnSoundsButtonPressed));

      // Shown only when the ratings manager allows a rating the user starts.
      rateButton.Visible = ratingsManager.CanUserInitiatedRate();
      rateButton.Connect("pressed", this, nameof(OnRateButtonPressed));

      // The language row appears only when there are at least two locales to pick from.
      if (locales != null && locales.Count() > 1)
      {
        string currentLocale = LocaleString.ToCultureName(TranslationServer.GetLocale());
        // Entries are ordered by locale code, not by displayed name.
        List<string> localeNames = locales.OrderBy(s => s).ToList();
        for (int i = 0; i < localeNames.Count; i++)
        {
          // Each locale string must be a culture name CultureInfo recognises.
          CultureInfo cultureInfo = CultureInfo.GetCultureInfo(localeNames[i]);
          string translatedName = cultureInfo.TextInfo.ToTitleCase(cultureInfo.NativeName);
          languageOptions.AddItem(translatedName);
          // The metadata at the same index holds the culture name, which selection writes back to
          // settings.
          languageOptions.SetItemMetadata(i, cultureInfo.Name);
          if (cultureInfo.Name == currentLocale)
          {
            // Matching compares against the Godot locale converted to a culture name; with no
            // match, no entry is preselected here.
            languageOptions.Selected = i;
          }
        }

        languageOptions.Connect("item_selected", this, nameof(OnLanguageSelected));
      }
      else
      {
        languageContainer.Visible = false;
      }

      base.Init();
      // Set after base.Init, which resets the layer to null.
      AndroidKeyStackLayer = "SettingsMenu";
    }

    public new void Init()
    {
      // Blocks the base overload, which would skip the settings and ratings this menu needs.
      throw new InvalidOperationException();
    }

    #endregion

    #region Godot Overrides
    public override void _Ready()
    {
      string os = OS.GetName();
      switch (os)
      {
        case "iOS":
          var safeArea = OS.GetWindowSafeArea();
          var topMargin = (int)optionsMarginContainer.Get("custom_constants/margin_top");
          // The spacer fills only the part of the safe area the top margin leaves: a safe area
          // starting at 44 with a margin of 20 gives 24, and a margin larger than the inset gives
          // 0.
          safeAreaSpacer.RectMinSize = new Vector2(0, Mathf.Max(0, safeArea.Position.y - topMargin));
          break;
      }

      base._Ready();
    }

    #endregion

    #region Event Handlers
    private void OnMusicButtonPressed()
    {
      buttonSound.Play();
      settings.MusicEnabled = musicButton.Pressed;
    }

    private void OnSoundsButtonPressed()
    {
      buttonSound.Play();
      settings.SoundEnabled = soundsButton.Pressed;
    }

    private void OnRateButtonPressed()
    {
      ratingsManager.RateExternal();
    }

    private void OnLanguageSelected(int idx)
    {
      buttonSound.Play();
      // The stored value is the culture name, not the displayed native name.
      settings.Locale = (string)languageOptions.GetItemMetadata(idx);
    }
    #endregion
  }
}
