// Stands in for XNA's Xbox Guide: trial check, sign-in and on-screen keyboard (which answers what a test typed, else a line typed
// on the terminal the program was started from, else the text it is given).
using System;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        static volatile bool keyboardShown;

        public static bool SimulateTrialMode { get; set; } = true;

        public static bool IsTrialMode { get { return SimulateTrialMode; } }

        public static string SimulatedKeyboardInput { get; set; }

        public static bool IsVisible { get { return keyboardShown; } }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
        }

        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            if (SimulatedKeyboardInput != null)
            {
                return CompletedAsyncResult.Complete(SimulatedKeyboardInput, callback, state);
            }
            CompletedAsyncResult result = CompletedAsyncResult.Pending(state);
            keyboardShown = true;
            Thread reader = new Thread(() =>
            {
                Console.WriteLine(title + ": " + description + " (Enter keeps \"" + defaultText + "\")");
                string line = Console.ReadLine();
                keyboardShown = false;
                result.Finish(String.IsNullOrEmpty(line) ? defaultText : line, callback);
            });
            reader.IsBackground = true;
            reader.Start();
            return result;
        }

        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return (string)CompletedAsyncResult.End(result);
        }
    }
}
