// Stands in for XNA's Xbox Guide: trial check, sign-in and on-screen keyboard (which answers what a test typed, else the text it is given).
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        public static bool SimulateTrialMode { get; set; } = true;

        public static bool IsTrialMode { get { return SimulateTrialMode; } }

        public static string SimulatedKeyboardInput { get; set; }

        public static bool IsVisible { get { return false; } }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
        }

        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Complete(SimulatedKeyboardInput ?? defaultText, callback, state);
        }

        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return (string)CompletedAsyncResult.End(result);
        }
    }
}
