using System;
using System.IO;
using UnityEngine;

// The start: does the engine's part for the game. It builds the scenes, loads the first one
// (Intro unless a scene name is given), then reads one command a line from standard input and
// prints the screen after each one that changed it.
//
//   dotnet run --project example [SCENE] [--data FOLDER]
//
// --data (or the VN_DATA variable) points Application.persistentDataPath, where saves and
// prefs are kept, at a folder of the run's own.
string scene = "Intro";
string data = Environment.GetEnvironmentVariable("VN_DATA");
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
    else scene = args[i];
}
if (!string.IsNullOrWhiteSpace(data)) Application.persistentDataPath = Path.GetFullPath(data);

Scenes.Register();
var player = new Player();
Console.WriteLine(Player.Help);
player.Start(scene);

string last = player.Screen();
Console.Write(last);
string line;
while (!EngineHost.QuitRequested && (line = Console.ReadLine()) != null)
{
    if (!player.Do(line)) break;
    string screen = player.Screen();
    if (screen != last) Console.Write(screen);
    last = screen;
}
