/*
 * Declares a hook taking a scene's root node and path; TranslationService implements it by
 * translating that scene.
 */
namespace ColorMatch.Util
{
    public interface IPackedSceneInitService
    {
        void InitializeScene(Godot.Node sceneRoot, string scenePath);
    }
}
