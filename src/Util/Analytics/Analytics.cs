using System.Collections.Generic;

namespace ColorMatch.Util.Analytics
{
    /// <summary>
    /// Hands analytics events on to every registered service. Without a registered service nothing is sent.
    /// </summary>
    public static class Analytics
    {
        private static readonly List<IAnalyticsService> services = new List<IAnalyticsService>();

        public static void RegisterService(IAnalyticsService service)
        {
            services.Add(service);
        }

        public static void Identify(string userId)
        {
            foreach (var service in services)
            {
                service.Identify(userId);
            }
        }

        /// <summary>
        /// Records an event. The properties, if any, are an object whose members are the event's properties.
        /// </summary>
        public static void Track(string eventName, object properties = null)
        {
            foreach (var service in services)
            {
                service.Track(eventName, properties);
            }
        }

        /// <summary>
        /// Sends the recorded events, without waiting for them to be sent.
        /// </summary>
        public static void Flush()
        {
            foreach (var service in services)
            {
                service.Flush();
            }
        }

        public static void NewSession()
        {
            foreach (var service in services)
            {
                service.NewSession();
            }
        }
    }
}
