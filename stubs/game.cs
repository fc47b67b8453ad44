// Stand-in for the game client (game.exe), which these machines lack: it writes the arguments it
// was started with into game.log in its own folder and exits.
using System;
using System.IO;

class Game
{
    static void Main(string[] args)
    {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game.log"),
            string.Join(" ", args));
    }
}
