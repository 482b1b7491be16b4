/*
 * Declares one callback, OnAndroidBackButton, that implementing classes must provide.
 */
namespace ColorMatch.Util.Android
{
    public interface IAndroidKeyListener
    {
        void OnAndroidBackButton();
    }
}
