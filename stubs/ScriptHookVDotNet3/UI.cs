// Stand-in for the game's script host API (GTA.UI): subtitles are printed on the console.
using System;

namespace GTA.UI
{
    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration, bool drawImmediately = true)
        {
            Console.WriteLine("[subtitle] " + message);
        }
    }
}
