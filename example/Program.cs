// The example: does the engine's part for the game's scripts. Loads a scene, then reads one command a line
// from standard input until its end or Application.Quit. See README.md for the commands.
using System;

public static class Program
{
    public static int Main(string[] args)
    {
        Host.Boot(Host.ParseArgs(args));
        string line;
        while (!Host.Quit && (line = Console.ReadLine()) != null)
        {
            foreach (string output in Host.Execute(line)) Console.WriteLine(output);
        }
        return 0;
    }
}
