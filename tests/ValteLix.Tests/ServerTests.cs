/*
 * Tests the resource's event handlers by calling them directly on a Server that lives in a fresh
 * temporary folder, which the stub API treats as the resource folder. Each test gets its own
 * instance. The constructor creates that folder, makes it current and captures standard output
 * before it builds the Server. Dispose restores the output and deletes the folder tree. Client
 * events are read back from the captured output, and save.json and saveShops.json are parsed from
 * the folder to check what was stored.
 */
using System;
using System.IO;
using System.Linq;
using CitizenFX.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace server
{
    // one class: the current folder and standard output are the process's, so its tests run one at a time
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// The path is "&lt;temp&gt;/&lt;random&gt;/ValteLix", so the resource name the stub takes
        /// from the current folder is always ValteLix, and Dispose can delete the whole random
        /// parent.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "ValteLix");
        /// <summary>
        /// The real writer is kept so Dispose can restore it; otherwise later output would keep
        /// going into this test's StringWriter.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter output = new StringWriter();
        private readonly Player alice = new Player("alice", "license:alice");
        private readonly Player bob = new Player("bob", "license:bob");
        private readonly Server resource;

        public ServerTests()
        {
            Directory.CreateDirectory(folder);
            // The folder is made current and output is captured before the Server is constructed,
            // so whatever the constructor reads, writes or prints happens in this test's folder.
            Directory.SetCurrentDirectory(folder);
            Console.SetOut(output);
            resource = new Server();
        }

        public void Dispose()
        {
            Console.SetOut(console);
            // The test leaves the folder before deleting it, because on Windows a directory that
            // is some process's current directory cannot be removed.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Path.GetDirectoryName(folder), true);
        }

        // the client events sent so far
        private string[] Sent()
        {
            // Only lines containing " <- " count as sent events, such as "alice <- Client:LoadData
            // 5000 False"; plain log lines are dropped.
            return output.ToString().Split(Environment.NewLine).Where(line => line.Contains(" <- ")).ToArray();
        }

        private JToken Saved(string file)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(folder, file)));
        }

        // alice, saved as an admin with 42
        private void SaveAdmin()
        {
            // The identifier is the bare "alice", the same form the new-player test reads back
            // from save.json.
            File.WriteAllText(Path.Combine(folder, "save.json"), "{\"player\":[{\"identifier\":\"alice\",\"admin\":true,\"money\":42}]}");
        }

        [Fact]
        public void GetData_NewPlayerIsSavedWithStartingMoney()
        {
            resource.LoadPlayerData(alice);

            // Client:LoadData carries the money and then the admin flag; a new player gets 5000
            // and False.
            Assert.Equal(new[] { "alice <- Client:LoadData 5000 False" }, Sent());
            JToken player = Assert.Single(Saved("save.json")["player"]);
            Assert.Equal("alice", (string)player["identifier"]);
            Assert.Equal(5000, (float)player["money"]);
        }

        [Fact]
        public void GetData_ReturningPlayerIsSentSavedValuesAndNotSavedAgain()
        {
            SaveAdmin();

            resource.LoadPlayerData(alice);

            // The saved 42 and True are sent, and save.json still holds a single entry, so the
            // returning player is not added twice.
            Assert.Equal(new[] { "alice <- Client:LoadData 42 True" }, Sent());
            Assert.Single(Saved("save.json")["player"]);
        }

        [Fact]
        public void EditMoney_AddsAmountsAndIgnoresNoNumber()
        {
            resource.LoadPlayerData(alice);

            resource.EditMoney(alice, "250");
            resource.EditMoney(alice, "-100");
            resource.EditMoney(alice, "abc");
            resource.EditMoney(alice, "NaN");

            // Trace: 5000 + 250 = 5250, then 5250 - 100 = 5150. "abc" and "NaN" send nothing and
            // leave 5150, so only accepted changes resend LoadData with the new total.
            Assert.Equal(new[] { "alice <- Client:LoadData 5000 False", "alice <- Client:LoadData 5250 False", "alice <- Client:LoadData 5150 False" }, Sent());
            Assert.Equal(5150, (float)Saved("save.json")["player"][0]["money"]);
        }

        [Fact]
        public void AddVehicle_SavesFreshVehicleUnderPlayer()
        {
            resource.LoadPlayerData(alice);

            resource.AddVehicle(alice, new Vehicle("adder"));

            // Vehicle is stored as an object with its Model, next to the starting state the test
            // expects.
            JToken vehicle = Assert.Single(Saved("save.json")["player"][0]["vehicles"]);
            Assert.Equal("adder", (string)vehicle["vehicle"]["Model"]);
            Assert.Equal(1000, (float)vehicle["EngineHealth"]);
            Assert.Equal(1000, (float)vehicle["BodyHealth"]);
            Assert.Equal(100, (float)vehicle["fuelAmount"]);
            Assert.Equal(5, (float)vehicle["OilAmount"]);
            Assert.False((bool)vehicle["engineFailure"] || (bool)vehicle["ignitionFailure"] || (bool)vehicle["engineBroken"]);
        }

        [Fact]
        public void AddShop_RepairshopIsSavedAndSentToAll()
        {
            SaveAdmin();
            // Bob is not in save.json, so his request creates no shops file, while alice, saved as
            // admin, succeeds.
            resource.AddShop(bob, "repairshop", new Vector3(1, 2, 3));
            Assert.False(File.Exists(Path.Combine(folder, "saveShops.json")));

            resource.AddShop(alice, "repairshop", new Vector3(1, 2, 3));

            // A repairshop is broadcast at once with only its type and position.
            Assert.Equal(new[] { "all <- Client:GetShops repairshop X:1 Y:2 Z:3" }, Sent());
            Assert.Equal("repairshop", (string)Saved("saveShops.json")["shops"][0]["type"]);
        }

        [Fact]
        public void AddShop_CardealerIsSentOnceSpawnWithin100IsSet()
        {
            SaveAdmin();
            // A cardealer without a spawn is saved but not broadcast.
            resource.AddShop(alice, "cardealer", new Vector3(200, 0, 0));
            Assert.Empty(Sent());

            // A spawn at 350 is 150 from the dealer, more than 100, so it is rejected and the
            // saved spawn X stays 0.
            resource.AddShop(alice, "spawn", new Vector3(350, 0, 0));
            Assert.Empty(Sent());
            Assert.Equal(0, (float)Saved("saveShops.json")["shops"][0]["spawn"]["X"]);

            // A spawn at 250 is 50 away, so it is saved and the dealer is broadcast with both its
            // position and its spawn.
            resource.AddShop(alice, "spawn", new Vector3(250, 0, 0));
            Assert.Equal(new[] { "all <- Client:GetShops cardealer X:200 Y:0 Z:0 X:250 Y:0 Z:0" }, Sent());
            Assert.Equal(250, (float)Saved("saveShops.json")["shops"][0]["spawn"]["X"]);
        }

        [Fact]
        public void AddShop_OtherTypeSavesNothing()
        {
            SaveAdmin();
            // Only repairshop, cardealer and spawn are handled; any other type sends and writes
            // nothing.
            resource.AddShop(alice, "bank", new Vector3(1, 2, 3));

            Assert.Empty(Sent());
            Assert.False(File.Exists(Path.Combine(folder, "saveShops.json")));
        }

        [Fact]
        public void GetShops_SendsSavedShopsToPlayerOrToAll()
        {
            File.WriteAllText(Path.Combine(folder, "saveShops.json"), "{\"shops\":[{\"type\":\"cardealer\",\"position\":{\"X\":200,\"Y\":0,\"Z\":0},\"spawn\":{\"X\":250,\"Y\":0,\"Z\":0}}]}");

            resource.GetShops(alice);
            // Sent to the player, the dealer includes its spawn; broadcast with true, the message
            // carries only the position.
            resource.GetShops(alice, true);

            Assert.Equal(new[] { "alice <- Client:GetShops cardealer X:200 Y:0 Z:0 X:250 Y:0 Z:0", "all <- Client:GetShops cardealer X:200 Y:0 Z:0" }, Sent());
        }

        [Fact]
        public void SaveFiles_MalformedAreNotOverwritten()
        {
            SaveAdmin();
            // The JSON is cut off, so parsing fails; after the handlers run, both files must still
            // hold their exact original text, even for bob, who is new.
            string shops = "{\"shops\":[{\"type\":\"cardealer\"},";
            File.WriteAllText(Path.Combine(folder, "saveShops.json"), shops);
            resource.AddShop(alice, "repairshop", new Vector3(1, 2, 3));
            resource.GetShops(alice);
            Assert.Equal(shops, File.ReadAllText(Path.Combine(folder, "saveShops.json")));

            string players = "{\"player\":[{\"identifier\":\"alice\",\"money\":42},";
            File.WriteAllText(Path.Combine(folder, "save.json"), players);
            resource.LoadPlayerData(bob);
            resource.EditMoney(alice, "1");
            resource.AddVehicle(alice, new Vehicle("adder"));
            Assert.Equal(players, File.ReadAllText(Path.Combine(folder, "save.json")));
        }
    }
}
