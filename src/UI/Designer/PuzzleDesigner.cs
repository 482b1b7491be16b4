/*
 * Drives the puzzle editor screen: it turns size, layout and color inputs into a PuzzleDefinition,
 * shows it in a fresh MatchAreaDesigner, and keeps whole definitions on undo and redo stacks. Init
 * must run first to fill the layout list and wire the control signals, then New or EditExisting
 * sets up the stacks before any edit. Generate, color and slider edits build a new definition and
 * pass it to UpdateDefinition, which decides whether the old one is kept for undo, then syncs the
 * controls and rebuilds the match area; pin edits made in the area only record a new definition.
 */
using ColorMatch.Game;
using ColorMatch.UI.Designer.Generators;
using ColorMatch.UI.Designer.Generators.Color;
using ColorMatch.UI.GameArea;
using ColorMatch.Util;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ColorMatch.UI.Designer
{
    [PackedScene("res://UI/Designer/PuzzleDesigner.tscn")]
    public class PuzzleDesigner : Control
    {
        [Signal]
        public delegate void AcceptChanges(PuzzleDefinition updatedDefinition);

        [Signal]
        public delegate void Cancel();

        [Node("LayoutOptions")]
        private OptionButton layoutDropdown;

        [Node("GenerateButton")]
        private Button generateButton;

        [Node("WidthEdit")]
        private LineEdit widthEdit;

        [Node("HeightEdit")]
        private LineEdit heightEdit;

        [Node("ColorOptions")]
        private Control colorOptionContainer;

        [Node("RandomColorButton")]
        private Button randomColorButton;

        [Node("HSVDropButton")]
        private Button hsvMenuButton;

        [Node("HSVOptions")]
        private Control hsvDropDown;

        [Node("MatchAreaContainer")]
        private ColorMatch.UI.GameArea.MatchAreaControl matchAreaWrapper;

        [Node("UndoButton")]
        private Button undoButton;

        [Node("RedoButton")]
        private Button redoButton;

        [Node("SaveButton")]
        private Button saveButton;

        [Node("ExitButton")]
        private Button exitButton;

        [Node("HSlider")]
        private Slider hSlider;

        [Node("HLabel")]
        private Label hLabel;

        [Node("SSlider")]
        private Slider sSlider;

        [Node("SLabel")]
        private Label sLabel;

        [Node("VSlider")]
        private Slider vSlider;

        [Node("VLabel")]
        private Label vLabel;

        private List<ColorPickerButton> colorPickers;
        private List<PuzzleDefinition.LayoutAlgorithm> layoutAlgorithms;
        private MatchAreaDesigner matchArea;
        private PuzzleDefinition definition;
        
        /// <summary>
        /// The current definition is kept apart in the definition field; these stacks hold only the
        /// ones before and after it.
        /// </summary>
        private Stack<PuzzleDefinition> undoStack;
        private Stack<PuzzleDefinition> redoStack;
        private PopupQuick exitWithChangesConfirmDialog;
        /// <summary>
        /// Counts slider changes made by code whose value_changed signal has not yet been handled,
        /// so OnHsvSliderChanged can tell them from user moves.
        /// </summary>
        private int hsvCodeChanges = 0;
        /// <summary>
        /// False until the first color_changed after a picker opens, so one drag records a single
        /// undo entry.
        /// </summary>
        private bool pendingColorChange = false;

        /// <summary>
        /// Whether the last generate succeeded; a failed one leaves its definition in place but
        /// keeps it off the undo stack.
        /// </summary>
        private bool lastDefValid = false;
        private DefinitionGenerator puzzleGenerator;
        private ColorGenerator colorGenerator;
        private NodePool<MatchShapeBase> shapePool;

        public void Init()
        {
            shapePool = new NodePool<MatchShapeBase>(500, typeof(MatchShape));
            this.puzzleGenerator = new DefinitionGenerator();
            this.colorGenerator = new ColorGenerator();

            // Dropdown items are added in enum order, so a dropdown index maps back into
            // layoutAlgorithms by position.
            layoutAlgorithms = Enum.GetValues(typeof(PuzzleDefinition.LayoutAlgorithm)).Cast<PuzzleDefinition.LayoutAlgorithm>().ToList();

            foreach (PuzzleDefinition.LayoutAlgorithm la in layoutAlgorithms)
            {
                layoutDropdown.AddItem(la.ToString());
            }

            // Picker child order is the order colors are written in UpdateUIForDefinition and read
            // back in OnColorPickerChanged.
            colorPickers = colorOptionContainer.GetChildren().OfType<ColorPickerButton>().ToList();
            foreach (ColorPickerButton cp in colorPickers)
            {
                cp.GetPicker().EditAlpha = false;
                cp.GetPicker().HsvMode = true;
                cp.Connect("pressed", this, "OnColorPickerOpened");
                cp.Connect("color_changed", this, "OnColorPickerChanged");
            }

            hSlider.Connect("value_changed", this, "OnHsvSliderChanged");
            sSlider.Connect("value_changed", this, "OnHsvSliderChanged");
            vSlider.Connect("value_changed", this, "OnHsvSliderChanged");

            generateButton.Connect("pressed", this, "OnGenerateButtonPressed");
            randomColorButton.Connect("pressed", this, "OnRandomColorButtonPressed");
            undoButton.Connect("pressed", this, "OnUndoButtonPressed");
            redoButton.Connect("pressed", this, "OnRedoButtonPressed");
            exitButton.Connect("pressed", this, "OnExitButtonPressed");
            saveButton.Connect("pressed", this, "OnSaveButtonPressed");
            hsvMenuButton.Connect("pressed", this, "OnHsvMenuButtonPressed");
        }

        /// <summary>
        /// The loaded puzzle is shown without an undo entry, making it the baseline, and
        /// lastDefValid lets the next generate push it for undo.
        /// </summary>
        public void EditExisting(PuzzleDefinition def)
        {
            New();
            UpdateDefinition(def, false, false);
            lastDefValid = true;
        }

        /// <summary>
        /// Resets history and clears the definition, so RefreshMatchArea only removes any old match
        /// area.
        /// </summary>
        public void New()
        {
            undoStack = new Stack<PuzzleDefinition>();
            redoStack = new Stack<PuzzleDefinition>();
            undoButton.Disabled = redoButton.Disabled = saveButton.Disabled = true;
            definition = null;
            RefreshMatchArea();
        }

        #region Input Actions

        private void OnGenerateButtonPressed()
        {
            // Only digits match, so empty, signed or spaced text is rejected; a digit string
            // beyond int range still makes int.Parse throw OverflowException.
            Regex r = new Regex("^[0-9]+$");
            if (!(r.IsMatch(widthEdit.Text) && r.IsMatch(heightEdit.Text)))
            {
                GD.Print("Invalid input for width / height");
                return;
            }
            int width = int.Parse(widthEdit.Text);
            int height = int.Parse(heightEdit.Text);
            PuzzleDefinition.LayoutAlgorithm layout = layoutAlgorithms[layoutDropdown.GetSelectedId()];

            IList<Color> colors = null;
            // Switching layout passes null, so the generator makes a fresh color set for the new
            // layout.
            if (definition != null && definition.Layout == layout)
            {
                // Use current colors to avoid generated colors which may have been discarded
                colors = definition.ColorPoints;
            }

            // Regenerating keeps the current puzzle's id; with no definition yet the id is 0.
            int puzzleId = definition == null ? 0 : definition.Id;
            PuzzleDefinition def = puzzleGenerator.GenerateRandom(
                puzzleId, layout, width, height, colors);

            try
            {
                // UpdateDefinition assigns the new definition before refreshing the view, so if
                // refreshing throws, the failed definition stays current and lastDefValid = false
                // keeps it off the undo stack on the next generate.
                UpdateDefinition(def, lastDefValid, true);
            }
            catch (Exception ex)
            {
                GD.PushError(ex.ToString());
                lastDefValid = false;
                return;
            }

            lastDefValid = true;
            // For id 0 this always enables Save; for a non-zero id it leaves Save as it was, and
            // PushUndo enables it whenever an entry is added.
            saveButton.Disabled = saveButton.Disabled && puzzleId != 0;
        }

        private void OnRandomColorButtonPressed()
        {
            if (definition != null)
            {
                // Fresh colors for the current layout and size; pins are kept, and the change is
                // recorded for undo with redo cleared.
                var colors = colorGenerator.GenerateRandom(
                    definition.Layout, definition.Width, definition.Height);
                if (definition != null)
                {
                    var def = new PuzzleDefinition(
                        definition.Id, definition.Layout, definition.Width, definition.Height, colors, definition.PinnedIndexes);
                    UpdateDefinition(def, true, true);
                }
            }
        }

        private void UpdateUIForDefinition(PuzzleDefinition def)
        {
            // Size and layout are read from the definition field, which UpdateDefinition sets to
            // def just before calling here.
            widthEdit.Text = definition.Width.ToString();
            heightEdit.Text = definition.Height.ToString();

            layoutDropdown.Select(layoutAlgorithms.IndexOf(definition.Layout));

            // ColorPoints needs at least one color and no more than there are pickers, since both
            // are indexed directly; unused pickers are hidden.
            for (int i = 0; i < def.ColorPoints.Count(); i++)
            {
                colorPickers[i].Color = def.ColorPoints.ElementAt(i);
            }

            for (int i = 0; i < colorPickers.Count; i++)
            {
                colorPickers[i].Visible = (i < def.ColorPoints.Count());
            }

            // Going through UpdateSlider marks these as code changes, so the signals they raise do
            // not edit colors.
            UpdateSlider(hSlider, def.ColorPoints[0].h);
            UpdateSlider(sSlider, def.ColorPoints[0].s);
            UpdateSlider(vSlider, def.ColorPoints[0].v);
            // Hue shows in degrees and saturation and value in percent, e.g. h = 0.5 gives 180 and
            // s = 0.25 gives 25.
            hLabel.Text = Mathf.FloorToInt(def.ColorPoints[0].h * 360f).ToString();
            sLabel.Text = Mathf.FloorToInt(def.ColorPoints[0].s * 100f).ToString();
            vLabel.Text = Mathf.FloorToInt(def.ColorPoints[0].v * 100f).ToString();
        }

        private void OnColorPickerChanged(Color color)
        {
            if (definition != null)
            {
                // Only visible pickers count, so the list keeps the same length as the current
                // ColorPoints.
                var colors = colorPickers.Where((ColorPickerButton picker) => {
                    return picker.Visible;
                }).Select((ColorPickerButton picker) => {
                    return picker.Color;
                }).ToList();
                // The first change after a picker opens pushes the old definition and clears redo;
                // later changes in the same drag replace the definition with no further undo
                // entries.
                var def = new PuzzleDefinition(
                    definition.Id, definition.Layout, definition.Width, definition.Height, colors, definition.PinnedIndexes);
                // ColorPicker signals color changes every movement, not just at the end
                UpdateDefinition(def, !pendingColorChange, !pendingColorChange);
                pendingColorChange = true; // Indicate we already created a new definition for this color action
            }
        }
        private void OnColorPickerOpened()
        {
            pendingColorChange = false; // Next color change should add a new definition
        }

        private void UpdateSlider(Slider slider, double newValue)
        {
            double old = slider.Value;
            // The counter rises before the assignment because value_changed fires during it, and
            // the handler decrements it.
            hsvCodeChanges++;
            slider.Value = newValue;
            if (slider.Value == old)
            {
                // Sliders only raise the changed signal if the new value is different
                hsvCodeChanges--;
            }
        }

        private void OnHsvSliderChanged(float value)
        {
            // A non-zero counter means this signal came from UpdateSlider, so one pending code
            // change is consumed instead of editing colors.
            if (hsvCodeChanges == 0)
            {
                if (definition != null)
                {
                    // Cannot directly set HSV since the ColorPicker signal would then end up overwriting values
                    // e.g. Setting Hue to 0, then the color points return to Hue = 359 when calling GetHsv()
                    float dh = (float)hSlider.Value - definition.ColorPoints[0].h;
                    float ds = (float)sSlider.Value - definition.ColorPoints[0].s;
                    float dv = (float)vSlider.Value - definition.ColorPoints[0].v;

                    // Every color shifts by the same differences measured against the first color,
                    // so their spacing holds until saturation or value reach a clamp.
                    var colors = new List<Color>();
                    foreach (Color c in definition.ColorPoints)
                    {
                        // Mod instead of Clamp for Hue since Hue circles around
                        var nh = ((c.h + dh) % 1.0f + 1.0f) % 1.0f;
                        // Saturation and value stay within 0.01 to 1. The hue line adds 1 before
                        // its second mod because C# % keeps the sign: 0.05 with dh = -0.2 gives
                        // -0.15, then 0.85.
                        var ns = Mathf.Clamp(c.s + ds, 0.01f, 1.0f);
                        var nv = Mathf.Clamp(c.v + dv, 0.01f, 1.0f);
                        colors.Add(Color.FromHsv(nh, ns, nv, 1f));
                    }

                    var def = new PuzzleDefinition(
                        definition.Id, definition.Layout, definition.Width, definition.Height, colors, definition.PinnedIndexes);
                    // Slider moves add no undo entry and leave redo alone; UpdateUIForDefinition
                    // then writes the first color back through UpdateSlider, and the counter
                    // absorbs any change that makes.
                    UpdateDefinition(def, false, false);
                }
            }
            else
            {
                hsvCodeChanges--;
            }
        }

        /// <summary>
        /// The old area is disconnected before removal so its PinnedChanged stops reaching this
        /// editor; each definition gets a new area sharing shapePool.
        /// </summary>
        private void RefreshMatchArea()
        {
            if (matchArea != null)
            {
                matchArea.Disconnect("PinnedChanged", this, nameof(OnPinnedChanged));
                matchAreaWrapper.RemoveChild(matchArea);
                matchArea.QueueRecycleFree();
                matchArea = null;
            }
            if (definition != null)
            {
                matchArea = new MatchAreaDesigner(definition, shapePool);
                matchAreaWrapper.AddChild(matchArea);
                matchArea.Connect("PinnedChanged", this, nameof(OnPinnedChanged));
            }
        }

        private void UpdateDefinition(PuzzleDefinition newDef, bool addToUndoBuffer, bool clearRedo)
        {
            // The old definition is pushed before being replaced; redo is cleared only when
            // clearRedo is also set, which OnRedoButtonPressed leaves false.
            if (addToUndoBuffer && definition != null)
            {
                PushUndo(definition);
                if (clearRedo) { ClearRedo(); }
            }
            definition = newDef;
            UpdateUIForDefinition(definition);
            RefreshMatchArea();
        }

        private void PushUndo(PuzzleDefinition def)
        {
            undoStack.Push(def);
            // Right after a push the count is at least 1, so this enables both Undo and Save.
            saveButton.Disabled = undoButton.Disabled =  undoStack.Count == 0;
        }

        private void ClearRedo()
        {
            redoStack.Clear();
            redoButton.Disabled = true;
        }

        /// <summary>
        /// Undo must fire only with a non-empty undoStack, which the Disabled flags keep, since Pop
        /// on an empty Stack throws InvalidOperationException; the current definition moves to redo
        /// and the popped one is not pushed back.
        /// </summary>
        private void OnUndoButtonPressed()
        {
            redoStack.Push(definition);
            redoButton.Disabled = false;
            UpdateDefinition(undoStack.Pop(), false, false);
            undoButton.Disabled = undoStack.Count == 0;
        }

        /// <summary>
        /// addToUndoBuffer true moves the current definition back onto undo, while clearRedo false
        /// keeps the remaining redo entries.
        /// </summary>
        private void OnRedoButtonPressed()
        {
            UpdateDefinition(redoStack.Pop(), true, false);
            redoButton.Disabled = redoStack.Count == 0;
        }

        /// <summary>
        /// The match area already shows the pin change, and calling UpdateDefinition would rebuild
        /// the area that raised this signal, so the definition is swapped directly while still
        /// recording undo and clearing redo.
        /// </summary>
        private void OnPinnedChanged()
        {
            var pins = matchArea.GetPinnedIndexes();
            var def = new PuzzleDefinition(
                definition.Id, definition.Layout, definition.Width, definition.Height, definition.ColorPoints, pins);
            PushUndo(definition);
            ClearRedo();
            definition = def;
        }

        private void OnHsvMenuButtonPressed()
        {
            hsvDropDown.Visible = !hsvDropDown.Visible;
        }

        private void OnSaveButtonPressed()
        {
            // Fewer than 4 pins only logs a warning; saving still goes ahead if the determinism
            // check passes.
            int pinCount = definition.PinnedIndexes.Count();
            if (pinCount < 4)
            {
                GD.PushWarning($"Puzzle only had {pinCount} pinned shapes");
            }

            if (!matchArea.IsDeterministic(0.025f))
            {
                GD.PushError("Puzzle was not deterministic!");
            }
            else
            {
                EmitSignal("AcceptChanges", definition);
            }
        }

        private void OnExitButtonPressed()
        {
            // Any undo entry counts as unsaved changes; the confirmation dialog is built on first
            // need, then reused, and its Confirmed signal leads to OnExitConfirmed.
            if (undoStack.Count > 0)
            {
                if (exitWithChangesConfirmDialog == null)
                {
                    exitWithChangesConfirmDialog = PackedSceneResolver.Singleton.Value.Instance<PopupQuick>();
                    exitWithChangesConfirmDialog.Init("You have unsaved changes.\n\nDiscard changes?", "Discard", "Cancel");

                    AddChild(exitWithChangesConfirmDialog);
                    exitWithChangesConfirmDialog.Connect(nameof(Popup2.Confirmed),
                        this, nameof(OnExitConfirmed));
                }
                exitWithChangesConfirmDialog.PopupCenteredTransition();
            }
            else
            {
                OnExitConfirmed();
            }
        }

        private void OnExitConfirmed()
        {
            EmitSignal("Cancel");
        }

        #endregion
    }
}
