// The stand-in host program: plays the game's part. It makes the player's ped, loads every script in scripts/ as the
// game's script host does, then reads commands from standard input, one a line (see Run).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GTA;
using GTA.Math;

namespace ScriptHost
{
    internal static class Program
    {
        private static readonly List<Script> scripts = new List<Script>();

        private static void Main()
        {
            Directory.CreateDirectory("scripts");
            HostWorld.Reset(Vector3.Zero);
            foreach (string file in Directory.GetFiles("scripts", "*.dll"))
            {
                foreach (Type type in ScriptTypes(Assembly.LoadFrom(Path.GetFullPath(file))))
                {
                    Console.WriteLine("[host] starting " + type.FullName);
                    scripts.Add((Script)Activator.CreateInstance(type));
                }
            }
            Console.WriteLine("[host] " + scripts.Count + " script(s) running; player ped " + HostWorld.PlayerPed);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Run(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception e)
                {
                    Console.WriteLine("[host] " + line.Trim() + ": " + e.Message);
                }
            }
            Each(s => s.RaiseAborted());
        }

        private static IEnumerable<Type> ScriptTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            return types.Where(t => t.IsPublic && !t.IsAbstract && t.IsSubclassOf(typeof(Script)));
        }

        private static void Run(string[] c)
        {
            if (c.Length == 0)
                return;
            switch (c[0])
            {
                case "key":
                    Keys[] keys = c[1].Split('+').Select(k => (Keys)Enum.Parse(typeof(Keys), k.Length == 1 && char.IsDigit(k[0]) ? "D" + k : k, true)).ToArray();
                    foreach (Keys key in keys)
                        Each(s => s.RaiseKeyDown(key));
                    foreach (Keys key in keys.Reverse())
                        Each(s => s.RaiseKeyUp(key));
                    break;
                case "control":
                    HostWorld.HoldControls(c[1].Split('+').Select(int.Parse));
                    Tick(c.Length > 2 ? int.Parse(c[2]) : 1);
                    HostWorld.ReleaseControls();
                    break;
                case "tick":
                    Tick(c.Length > 1 ? int.Parse(c[1]) : 1);
                    break;
                case "spawn":
                    Vector3 position = new Vector3(F(c[3]), F(c[4]), F(c[5]));
                    Entity spawned = c[1] == "ped"
                        ? (Entity)HostWorld.SpawnPed(c[2], position, c.Length > 6 && c[6] == "hostile")
                        : HostWorld.SpawnVehicle(c[2], position, c.Length > 6 ? int.Parse(c[6]) : 0, c.Length > 7 ? int.Parse(c[7]) : 3);
                    Console.WriteLine("[host] " + c[1] + " " + spawned.Handle);
                    break;
                case "enter":
                    if (!HostWorld.Seat(HostWorld.PlayerPed, int.Parse(c[1]), c.Length > 2 ? int.Parse(c[2]) : -1))
                        Console.WriteLine("[host] no such vehicle or seat");
                    break;
                case "give":
                    WeaponHash weapon;
                    if (!Enum.TryParse(c[2], true, out weapon))
                        weapon = (WeaponHash)StringHash.AtStringHashUtf8(c[2].StartsWith("weapon_", StringComparison.OrdinalIgnoreCase) ? c[2] : "weapon_" + c[2]);
                    HostWorld.GiveWeapon(int.Parse(c[1]), weapon, c.Length > 3 ? int.Parse(c[3]) : 100);
                    break;
                case "damage":
                    HostWorld.Damage(int.Parse(c[1]), int.Parse(c[2]), c.Length > 3 ? int.Parse(c[3]) : 0);
                    break;
                case "delete":
                    HostWorld.Delete(int.Parse(c[1]));
                    break;
                case "wanted":
                    HostWorld.SetWantedLevel(int.Parse(c[1]));
                    break;
                case "world":
                    foreach (WorldEntity e in HostWorld.Entities)
                        Console.WriteLine(Describe(e));
                    Console.WriteLine("[world] wanted " + HostWorld.WantedLevel + ", control " + (HostWorld.PlayerControl ? "on" : "off")
                        + (HostWorld.SwitchInProgress ? ", switch state " + HostWorld.SwitchState : string.Empty));
                    break;
                default:
                    Console.WriteLine("[host] unknown command: " + c[0]);
                    break;
            }
        }

        // One frame of about 16 ms, as in the game: the world moves on, then each script ticks.
        private static void Tick(int frames)
        {
            // Every script is ticked on every frame here and Script.Interval is never read,
            // whereas ScriptHookVDotNet waits a script's Interval between its ticks.
            for (int i = 0; i < frames; i++)
            {
                System.Threading.Thread.Sleep(16);
                HostWorld.Step();
                Each(s => s.RaiseTick());
            }
        }

        // An exception leaving a script is reported and the others still run.
        private static void Each(Action<Script> raise)
        {
            // After an exception, ScriptHookVDotNet aborts the script that threw, but this host
            // keeps raising later events on it.
            foreach (Script script in scripts)
            {
                try
                {
                    raise(script);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[host] " + script.GetType().Name + " threw " + e);
                }
            }
        }

        private static string Describe(WorldEntity e)
        {
            string line = "[world] " + e.Handle + (e.Handle == HostWorld.PlayerPed ? " (player)" : string.Empty)
                + (e.IsPed ? " ped " : " vehicle ") + (e.ModelName ?? "0x" + e.ModelHash.ToString("X8"))
                + " at " + e.Position + " health " + e.Health + (e.IsDead ? " dead" : string.Empty);
            if (e.IsPed && e.Vehicle != 0)
                line += " in " + e.Vehicle + " seat " + e.Seat;
            if (e.IsPed && e.IsArmed)
                line += " armed " + e.CurrentWeapon;
            if (e.CombatTarget != 0)
                line += " fighting " + e.CombatTarget;
            if (e.LastDamager != 0)
                line += " damaged by " + e.LastDamager;
            if (e.Task != null)
                line += " task " + e.Task;
            return line;
        }

        private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
