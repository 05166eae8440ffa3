// Stand-in for FXServer's CitizenFX.Core.Server API: only the members that Server.cs calls,
// written from those calls. Client events and log lines go to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    /// <summary>
    /// Unlike FXServer, which sends the event to the player's client, this stub only prints one
    /// line "NAME &lt;- EVENT ARGS", with the arguments joined by spaces. An event sent to every
    /// player prints "all" as the name. Tests find sent events by the " &lt;- " separator.
    /// </summary>
    public abstract class BaseScript
    {
        public static void TriggerClientEvent(Player player, string eventName, params object[] args)
        {
            Console.WriteLine(string.Join(" ", player.Name, "<-", eventName, string.Join(" ", args)).TrimEnd());
        }

        public static void TriggerClientEvent(string eventName, params object[] args)
        {
            Console.WriteLine(string.Join(" ", "all", "<-", eventName, string.Join(" ", args)).TrimEnd());
        }

        public static Task Delay(int msecs)
        {
            return Task.Delay(msecs);
        }
    }

    public class Player
    {
        public Player(string name, params string[] identifiers)
        {
            Name = name;
            Identifiers = identifiers;
        }

        public string Name { get; }
        public IEnumerable<string> Identifiers { get; }
    }

    public class Vehicle
    {
        public Vehicle(string model)
        {
            Model = model;
        }

        public string Model { get; }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
        }

        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return "X:" + X + " Y:" + Y + " Z:" + Z;
        }
    }

    public static class Debug
    {
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class EventHandlerAttribute : Attribute
    {
        public EventHandlerAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromSourceAttribute : Attribute
    {
    }
}

namespace CitizenFX.Core.Native
{
    public static class API
    {
        // the resource runs in its own folder, the current one
        public static string GetCurrentResourceName()
        {
            return Path.GetFileName(Directory.GetCurrentDirectory());
        }

        public static string GetResourcePath(string resourceName)
        {
            // This stub assumes every resource is a sibling folder of the current one.
            return Path.Combine(Path.GetDirectoryName(Directory.GetCurrentDirectory()), resourceName);
        }
    }
}
