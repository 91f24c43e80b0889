// The start: does the host's part (BepInEx and the game) for the plug-in on a world, then reads one
// command a line and prints what changed on screen (the plug-in's log goes to the console as it is written).
using System;
using System.Globalization;
using UnityEngine;

var world = args.Length > 0 ? args[0] : "stubs/world.json";
var host = new Host(args.Length > 1 ? args[1] : "BepInEx", world, typeof(UnlockTree.Plugin).Assembly);
const string Help = "commands: key <KeyCode> | inventory | click <name or label> | link <node id or text> | type <text> | enter | drag <node id> <dx> <dy> | show | quit";
var shown = "";
void Report(bool all)
{
    var s = host.Screen();
    if (all || s != shown) System.Console.Write(s.Length > 0 ? s : "(nothing on screen)\n");
    shown = s;
}
Report(true);
System.Console.WriteLine(Help);
string line;
while ((line = System.Console.ReadLine()) != null)
{
    var cmd = line.Trim().Split(' ', 2);
    var arg = cmd.Length > 1 ? cmd[1].Trim() : "";
    var ok = true;
    switch (cmd[0])
    {
        case "key": ok = Enum.TryParse(arg, true, out KeyCode k); if (ok) host.Press(k); break;
        case "inventory": host.ShowInventory(); break;
        case "click": ok = host.Click(arg); break;
        case "link": ok = host.Link(arg); break;
        case "type": ok = host.Type(arg); break;
        case "enter": host.Press(KeyCode.Return); break;
        case "drag":
            var d = arg.Split(' ');
            ok = d.Length == 3 && float.TryParse(d[1], CultureInfo.InvariantCulture, out var dx)
                && float.TryParse(d[2], CultureInfo.InvariantCulture, out var dy) && host.Drag(d[0], dx, dy);
            break;
        case "show": Report(true); continue;
        case "quit": host.Unload(); Report(false); return;
        case "": continue;
        default: System.Console.WriteLine(Help); continue;
    }
    if (!ok) System.Console.WriteLine($"nothing to {cmd[0]}: {arg}");
    Report(false);
}
