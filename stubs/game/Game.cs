// Stand-in game, not the real client: the stand-in release ships it as system/Asda2.exe. It writes
// the arguments it got and its frame-timer value to launch.txt beside it, then exits.
using System;
using System.IO;

static class Game
{
    // The release's frame-timer patch rewrites the digits of this literal in the built file.
    const string FrameTimer = "FRAME-TIMER:060";

    static void Main(string[] args)
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launch.txt"), "arguments: " + string.Join(" ", args) + "\nframe-timer: " + FrameTimer.Substring(12) + "\n");
    }
}
