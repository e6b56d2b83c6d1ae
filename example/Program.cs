// The start: does the mod loader's and the game's part, no more. The mod loader adds the plug-in to a
// GameObject before the game's world loads; then frames run at about 60 per second until standard input ends.
// Each line typed is one key pressed in the next frame, by its KeyCode name (F8, Escape, End, PageDown...).
// -nographics starts it with no graphics device, as a dedicated server runs.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using LeanHeim;
using UnityEngine;

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
GameWorld.Create();

var keys = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;) keys.Add(line.Trim());
    keys.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double last = 0;
while (!keys.IsCompleted)
{
    if (keys.TryTake(out string key, 16))
    {
        if (Enum.TryParse(key, true, out KeyCode code)) Input.keysDown.Add(code);
        else Console.Error.WriteLine($"Not a key: '{key}'");
    }
    double now = clock.Elapsed.TotalSeconds;
    Engine.Step((float)(now - last));
    last = now;
}
UnityEngine.Object.Destroy(loader);
Engine.Step(1f / 60f);
