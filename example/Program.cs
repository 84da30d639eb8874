// The start: BepInEx's loader puts the plugins next to this program (LetsBuild, with Jötunn) into the
// stand-in game unless --no-mods is given; the world starts in the working directory (the game folder),
// stdin is read as typed commands until `quit` or its end, then the world closes and the plugins go.
using System;
using System.Linq;
using BepInEx.Bootstrap;

bool mods = !args.Contains("--no-mods");
if (mods)
{
    Chainloader.Start();
}

Game.Run(Console.In, Console.Out);

if (mods)
{
    Chainloader.Stop();
}
