/*
 * Collects the settings for generating a chapter (layout, width and height ranges, puzzle count
 * and balance) and emits them through the Generate signal once every numeric field holds only
 * digits. Init must run before use to fill the layout list, whose order ties dropdown entries to
 * enum values. Height fields are switched off for the hex layout and sent as 0.
 */
using ColorMatch.Util;
using Godot;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ColorMatch.UI.Designer
{
  [PackedScene("res://UI/Designer/GenerateNewChapterPopup.tscn")]
  public class GenerateNewChapterPopup : Popup2
  {
    [Node("LayoutOptions")]
    private OptionButton layoutDropdown;
    [Node("EditWidthMin")]
    private LineEdit widthMinEdit;
    [Node("EditWidthMax")]
    private LineEdit widthMaxEdit;
    [Node("EditHeightMin")]
    private LineEdit heightMinEdit;
    [Node("EditHeightMax")]
    private LineEdit heightMaxEdit;
    [Node("NumPuzzlesEdit")]
    private LineEdit numPuzzlesEdit;
    [Node("BalanceSlider")]
    private Slider balanceSlider;

    
    private List<PuzzleDefinition.LayoutAlgorithm> layoutAlgorithms;

    public GenerateNewChapterPopup()
    {

    }

    public void Init()
    {
      // The list keeps the enum order the dropdown is filled in, so a dropdown index maps straight
      // to a layout.
      layoutAlgorithms = System.Enum.GetValues(typeof(PuzzleDefinition.LayoutAlgorithm)).Cast<PuzzleDefinition.LayoutAlgorithm>().ToList();
      foreach (PuzzleDefinition.LayoutAlgorithm layout in layoutAlgorithms)
      {
        layoutDropdown.AddItem(layout.ToString());
      }
      layoutDropdown.Connect("item_selected", this, nameof(OnLayoutDropdownChanged));
    }

    #region Event Handlers
    protected override void OnConfirmButtonPressed()
    {

      if (IsFormValid())
      {
        // Items were added without explicit ids, so the selected id equals its index in
        // layoutAlgorithms.
        EmitSignal(nameof(Generate), 
          layoutAlgorithms[layoutDropdown.GetSelectedId()], 
          int.Parse(widthMinEdit.Text),
          int.Parse(widthMaxEdit.Text),
          heightMinEdit.Editable ? int.Parse(heightMinEdit.Text) : 0,
          heightMaxEdit.Editable ? int.Parse(heightMaxEdit.Text) : 0,
          int.Parse(numPuzzlesEdit.Text),
          (float)balanceSlider.Value);
        // The popup closes only on valid input; otherwise it stays open with the typed values.
        PopupHideTransition();
      }
    }

    protected void OnLayoutDropdownChanged(int index)
    {
      // Hex heights are derived from width by the chapter designer, so both height fields are
      // locked for that layout.
      heightMinEdit.Editable = heightMaxEdit.Editable = layoutAlgorithms[index] != PuzzleDefinition.LayoutAlgorithm.Hex;

    }
    #endregion

    #region Event Handlers
    protected override bool IsFormValid()
    {
      // Every field is checked and each failure printed, rather than stopping at the first.
      bool valid = true;
      // Digits only: an empty field, a sign, a space or a decimal point all fail.
      Regex regex = new Regex(@"^[0-9]+$");
      if (!regex.IsMatch(widthMinEdit.Text))
      {
        GD.Print("Invalid min width specificed");
        valid = false;
      }
      if (!regex.IsMatch(widthMaxEdit.Text))
      {
        GD.Print("Invalid max width specificed");
        valid = false;
      }
      if (heightMinEdit.Editable && !regex.IsMatch(heightMinEdit.Text))
      {
        GD.Print("Invalid min height specificed");
        valid = false;
      }
      if (heightMaxEdit.Editable && !regex.IsMatch(heightMaxEdit.Text))
      {
        GD.Print("Invalid max height specificed");
        valid = false;
      }
      if (!regex.IsMatch(numPuzzlesEdit.Text))
      {
        GD.Print("Invalid num puzzles specificed");
        valid = false;
      }
      return valid;
    }
    #endregion

    [Signal]
    public delegate void Generate(PuzzleDefinition.LayoutAlgorithm layout, int minWidth, int maxWidth, int minHeight,
      int maxHeight, int numPuzzles, float balance);
  }
}
