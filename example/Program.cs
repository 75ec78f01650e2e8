// The host's part, as BepInEx, the game and Unity would play it: loads the plug-in, a small map
// with the local character on the ground of the biome asked for, and runs frames at 60 per
// second, printing the log.
//
//   dotnet run --project example -- [biome] [seconds]
//
// biome: Shore, Tropics, Roots, Alpine, Mesa, Volcano, Kiln, Citadel, Tower, Gloom, Peak, Void
// (default Shore); seconds: default 5. The config lands in example/BepInEx/config/; switch the
// challenge on there ([State] DontTouchTheGroundEnabled = true), as the custom-run row does.
using System;
using System.IO;
using DontTouchTheGround;

var biome = args.Length > 0 ? Enum.Parse<Biome.BiomeType>(args[0], ignoreCase: true) : Biome.BiomeType.Shore;
var seconds = args.Length > 1 ? float.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 5f;
var root = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "BepInEx");

StandIn.Host.Reset(Path.GetFullPath(root));
StandIn.BepInExHost.Load<Plugin>();
var map = StandIn.MapBuilder.Build(biome);
Console.WriteLine($"[Example] {biome}: the local character stands at {map.LocalFeet}; running {seconds} s");
StandIn.Engine.Run(seconds);
Console.WriteLine($"[Example] done: {UnityEngine.Time.frameCount} frames, {StandIn.Engine.Exceptions.Count} exceptions");
return StandIn.Engine.Exceptions.Count == 0 ? 0 : 1;
