using System.Reflection;

namespace garteBex
{
    /// <summary>
    /// No analytics service can be had: events go to the program's log.
    /// </summary>
    public static class Analitycs
    {
        /// <summary>
        /// The assembly's version as four dotted numbers, e.g. "1.0.0.0"; both forms are the same.
        /// </summary>
        public static string GetAppVersion(bool display)
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
        }

        /// <summary>
        /// Never throws (Log.Write swallows its errors): it is called from the unhandled-exception
        /// handler.
        /// </summary>
        public static void PostAnalitycs(string eventName, string text, bool sendNow = true)
        {
            Log.Write("Analitycs " + eventName + ": " + text);
        }
    }
}
