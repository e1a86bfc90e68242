/*
 * The host's part: boots the stand-in game, loads the plugin from its DLL through the stand-in chainloader, starts a
 * world with the local player, then types each line of standard input into the game's console, lets a little game
 * time pass, and prints what the game showed the player (messages and console output, translated).
 */
using System;
using System.IO;

string plugin = Path.Combine(AppContext.BaseDirectory, "BondedCompanion.dll");
GameHost.Boot(null, new[] { plugin });
GameHost.StartWorld();
int seen = GameHost.Shown.Count;
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    GameHost.Type(line);
    GameHost.Run(0.5f);
    for (; seen < GameHost.Shown.Count; seen++) System.Console.WriteLine(GameHost.Shown[seen]);
}
