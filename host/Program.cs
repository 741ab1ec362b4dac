// The start: a console program that does Unity's part for the game. It builds the two scenes in code,
// loads "MainMenu", and runs frames on the commands it reads from standard input (see README).
using System;

public static class Program
{
    public static void Main(string[] args)
    {
        Host.Boot(Array.IndexOf(args, "--legacy") >= 0);
        string line;
        while ((line = Console.ReadLine()) != null)
            Console.Write(Host.Execute(line));
    }
}
