// Stand-in for FXServer, the FiveM game server: it starts the resource in the folder it is given
// and delivers players' events typed one a line on standard input as "PLAYER EVENT ARGS...".
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using CitizenFX.Core;

namespace server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Directory.CreateDirectory(args[0]);
            Directory.SetCurrentDirectory(args[0]);
            Server resource = new Server();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2)
                {
                    continue;
                }
                MethodInfo handler = typeof(Server).GetMethods().FirstOrDefault(m => m.GetCustomAttribute<EventHandlerAttribute>()?.Name == words[1]);
                if (handler == null)
                {
                    Console.WriteLine("Main: no handler for event " + words[1]);
                    continue;
                }
                handler.Invoke(resource, Arguments(handler, words));
            }
        }

        // fills the handler's parameters: [FromSource] gets the player, the others take words in order
        private static object[] Arguments(MethodInfo handler, string[] words)
        {
            int next = 2;
            return handler.GetParameters().Select(p =>
            {
                if (p.GetCustomAttribute<FromSourceAttribute>() != null)
                {
                    // FXServer passes the player who sent the event, with their real identifiers;
                    // this stub makes a new Player from the typed name with one made-up license
                    // identifier.
                    return new Player(words[0], "license:" + words[0]);
                }
                if (next >= words.Length && p.IsOptional)
                {
                    return p.DefaultValue;
                }
                if (p.ParameterType == typeof(Vector3))
                {
                    return new Vector3(Number(words[next++]), Number(words[next++]), Number(words[next++]));
                }
                if (p.ParameterType == typeof(Vehicle))
                {
                    return new Vehicle(words[next++]);
                }
                return Convert.ChangeType(words[next++], p.ParameterType, CultureInfo.InvariantCulture);
            }).ToArray();
        }

        private static float Number(string word)
        {
            return float.Parse(word, CultureInfo.InvariantCulture);
        }
    }
}
