/*
 * Demo scene root that builds a showcase game area and starts its scripted sequence. On ready it
 * sets up Android key handling and creates a PuzzleManager, used here only to supply the special
 * logo puzzle. It then builds one pinned main puzzle and three previews and hands them to an
 * instanced GameAreaDemo before calling Demo.
 */
using System.Collections.Generic;
using ColorMatch.Data;
using ColorMatch.UI.Designer.Generators.Pin;
using ColorMatch.UI.Designer.Generators.Pin.Hex;
using ColorMatch.Util;
using ColorMatch.Util.Android;
using Godot;

namespace ColorMatch.UI.Designer.Demo
{
  public class DemoMain : Node
  {
    private PuzzleManager puzzleManager;
    private GameAreaDemo gameArea;

    public override void _Ready()
    {
      AndroidKeyStackManager.Init(this);

      puzzleManager = new PuzzleManager();
      // InitDemoGameAreaUI reads puzzleManager for the logo preview, so the manager must exist
      // first.
      InitDemoGameAreaUI();

      gameArea.Demo();
    }

    private void InitDemoGameAreaUI()
    {
      PuzzleDefinition definition = GenerateMainPuzzle();
      List<PuzzleDefinition> additionalPreviews = GenerateAdditionalPreviews();

      gameArea = PackedSceneResolver.Singleton.Value.Instance<GameAreaDemo>();
      gameArea.Init(definition, additionalPreviews);
      AddChild(gameArea);
    }

    private PuzzleDefinition GenerateMainPuzzle()
    {
      const int displayW = 7;
      const int displayH = 17;
      var pinnedIndexes = new EdgeBoxLayout().Generate(displayW, displayH);
      
      // ColorHunt https://colorhunt.co/palette/215370
      var colors = new List<Godot.Color> {
        new Godot.Color("e59c80"),
        new Godot.Color("e55c70"),
        new Godot.Color("b85c76"),
        new Godot.Color("645171")
      };

      // Id 0 is the unassigned id, fitting puzzles that are built here and never registered with a
      // manager.
      return new PuzzleDefinition(
        0,
        PuzzleDefinition.LayoutAlgorithm.Hex,
        displayW,
        displayH,
        colors,
        pinnedIndexes);
    }

    private List<PuzzleDefinition> GenerateAdditionalPreviews()
    {
      // Two unpinned hex previews of different sizes, followed by the manager's logo puzzle. They
      // are shown in this order after the main puzzle.
      var previews = new List<PuzzleDefinition>
      {
        new PuzzleDefinition(
          0,
          PuzzleDefinition.LayoutAlgorithm.Hex,
          7,
          19, 
          new List<Godot.Color>
          {
            new Godot.Color("39649e"),
            new Godot.Color("9665cc"),
            new Godot.Color("53c6e0"),
            new Godot.Color("21e6c1")
          }, 
          new Point[] {}),
        new PuzzleDefinition(
          0,
          PuzzleDefinition.LayoutAlgorithm.Hex,
          9,
          25,
          new List<Godot.Color> {
            new Godot.Color("4999de"),
            new Godot.Color("37495f"),
            new Godot.Color("d05949"),
            new Godot.Color("43bc9a"),
          },
          new Point[] {}),
        puzzleManager.GetSpecialChromaLogoDefinition(),
      };

      return previews;
    }
  }
}
