namespace ColorMatch.Util.Analytics
{
    /// <summary>
    /// A service that analytics events are sent to. See <see cref="Analytics"/>.
    /// </summary>
    public interface IAnalyticsService
    {
        void Identify(string userId);
        void Track(string eventName, object properties);
        void Flush();
        void NewSession();
    }
}
