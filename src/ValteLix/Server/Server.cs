/*
 * Player records and shop locations are kept in two JSON files in the resource folder. Each event
 * handler reloads the whole file, edits the list and writes it back, with no in-memory cache.
 * SaveLoad turns a file into a list, returning null on a read or parse error, and writes any
 * object as compact JSON. Server matches players by the value after "license:" in their
 * identifiers and creates a record with starting money when none matches. It adjusts money,
 * attaches vehicles, and lets admins add shops or vehicle spawn points, which are announced to
 * clients through "Client:GetShops".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using static CitizenFX.Core.Native.API;
using Newtonsoft.Json;
using System.IO;

namespace server
{
    class SaveLoad : BaseScript
    {
        /// <summary>
        /// Reads the file as text, then deserializes it. A missing file leaves the text empty and
        /// it still goes to the parser. A null result or an absent "shops" array falls back to the
        /// empty list made above.
        /// </summary>
        public List<Shop> LoadShopData(string path, string file)
        {
            ShopJson data = new ShopJson();
            List<Shop> shops = new List<Shop>();
            try
            {
               
                string fullpath = Path.Combine(path, file);
                string jsonFile = "";
                if (File.Exists(fullpath))
                {
                    CitizenFX.Core.Debug.WriteLine("LoadData: file found from: " + fullpath);
                    try
                    {
                        using (FileStream fileStream = new FileStream(fullpath, FileMode.Open))
                        {
                            using (StreamReader reader = new StreamReader(fileStream))
                            {
                                jsonFile = reader.ReadToEnd();
                                CitizenFX.Core.Debug.WriteLine("data: " + jsonFile.ToString());
                            }
                        }
                    }
                    catch
                    {
                        CitizenFX.Core.Debug.WriteLine("GetSavedData: failed to read file" + file);
                        // Null here means the file exists but could not be read, which is
                        // different from the empty list returned for a missing file. Callers check
                        // for null and stop, so a read error never leads to the file being
                        // overwritten.
                        return null;
                    }
                }
                try
                {

                    data = JsonConvert.DeserializeObject<ShopJson>(jsonFile);
                    // The fallback keeps the result non-null when the JSON is valid but has no
                    // shop array.
                    shops = data?.shops ?? shops;
                }
                catch(Exception e)
                {
                    CitizenFX.Core.Debug.WriteLine("LoadData: Can't convert json file to ShopJson.");
                    CitizenFX.Core.Debug.WriteLine(e.ToString());
                    return null;
                }
               
                return shops;
                
            }
            catch
            {
                CitizenFX.Core.Debug.WriteLine("LoadData: Failed to read saved data.");
                return null;
            }
        }

        /// <summary>
        /// Follows the same steps as LoadShopData but for PlayerJson. It returns null on a read or
        /// parse error and an empty list when nothing usable was parsed.
        /// </summary>
        public List<PlayerData> LoadPlayerData(string path, string file)
        {
            PlayerJson data = new PlayerJson();
            List<PlayerData> players = new List<PlayerData>();
            try
            {

                string fullpath = Path.Combine(path, file);
                string jsonFile = "";
                if (File.Exists(fullpath))
                {
                    CitizenFX.Core.Debug.WriteLine("LoadData: file found from: " + fullpath);
                    try
                    {
                        using (FileStream fileStream = new FileStream(fullpath, FileMode.Open))
                        {
                            using (StreamReader reader = new StreamReader(fileStream))
                            {
                                jsonFile = reader.ReadToEnd();
                                CitizenFX.Core.Debug.WriteLine("data: " + jsonFile.ToString());
                            }
                        }
                    }
                    catch
                    {
                        CitizenFX.Core.Debug.WriteLine("GetSavedData: failed to read file" + file);
                        return null;
                    }
                }
                CitizenFX.Core.Debug.WriteLine("LoadData: Reading data: " + jsonFile);
                try
                {
    
                    data = JsonConvert.DeserializeObject<PlayerJson>(jsonFile);
                    // Gives an empty list when the root "player" key is missing or the parser
                    // returns null.
                    players = data?.playerData ?? players;
                }
                catch (Exception e)
                {
                    CitizenFX.Core.Debug.WriteLine("LoadData: Can't convert json file to playerJson.");
                    CitizenFX.Core.Debug.WriteLine(e.ToString());
                    return null;
                }

                return players;

            }
            catch
            {
                CitizenFX.Core.Debug.WriteLine("LoadData: Failed to read saved data.");
                return null;
            }
        }
        
        /// <summary>
        /// Serializes without indentation. FileMode.Create truncates any existing file, so the data
        /// passed in must be the complete list. In an async void method everything before the first
        /// await runs synchronously, so the file is fully written and closed before control returns
        /// to the caller.
        /// </summary>
        public async void SaveData(string path, string file, object data)
        {
            string fullpath = Path.Combine(path, file);

            //save file
            string dataToSave = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None);
            using (FileStream stream = new FileStream(fullpath, FileMode.Create, FileAccess.Write, FileShare.Write))
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(dataToSave);
                }
            }
            await Delay(0);
        }

    }

    public class Server : BaseScript
    {
        /// <summary>
        /// Used only for its file helpers; all state lives in the JSON files.
        /// </summary>
        SaveLoad saveload = new SaveLoad();

        private string playerFile = "save.json";
        private string shopFile = "saveShops.json";
        private string path = "";
        /// <summary>
        /// Given to every new record and sent to the client for players with no saved record.
        /// </summary>
        private float startingMoney = 5000;

        public Server()
        {
            // Resolved once at construction, so both files always live at the top of this
            // resource's folder.
            path = GetResourcePath(GetCurrentResourceName());
           
        }
        

        /// <summary>
        /// Sends "Client:LoadData" for each record with this player's identifier. If the load
        /// returned null, the foreach throws, the catch logs it, and the player is handled as new.
        /// </summary>
        [EventHandler("Server:GetData")]
        public void LoadPlayerData([FromSource]Player player)
        {
            List<PlayerData> players = saveload.LoadPlayerData(path, playerFile);

            bool foundPlayer = false;
            try
            {
                foreach (PlayerData data in players)
                {
                    if (data.identifier == GetPlayerIdentifier(player))
                    {
                        foundPlayer = true;
                        TriggerClientEvent(player, "Client:LoadData", data.money, data.admin);
                    }
                }
            }
            catch
            {
                Debug.WriteLine("LoadPlayerData: error while parsing data list");
            }
            
            // The client gets the starting values even when AddPlayer could not save, for example
            // when the player file could not be read.
            if(!foundPlayer)
            {
                AddPlayer(player);
                TriggerClientEvent(player, "Client:LoadData", startingMoney, false);
            }
            
        }

        /// <summary>
        /// Builds a record with the starting money and no admin rights, then appends it to the
        /// file.
        /// </summary>
        public void AddPlayer(Player player)
        {
            PlayerData newPlayer = new PlayerData();
            newPlayer.identifier = GetPlayerIdentifier(player);
            newPlayer.money = startingMoney;
            newPlayer.admin = false;
            Debug.WriteLine("Creating new data for player " + player.Name);
            SavePlayerData(newPlayer);
        }

        /// <summary>
        /// Appends without looking for an existing identifier. LoadPlayerData calls it only after
        /// finding no match.
        /// </summary>
        private void SavePlayerData(PlayerData data)
        {
            //load existing players

            List<PlayerData> players = saveload.LoadPlayerData(path,playerFile);

            // A null list means a read or parse error. Stopping here avoids rewriting the file
            // with only the new player in it.
            if (players == null)
            {
                return;
            }
            players.Add(data);
            PlayerJson saveData = new PlayerJson();
            saveData.playerData = players;
            saveload.SaveData(path, playerFile, saveData);
        }

        /// <summary>
        /// Scans every identifier, so the last one containing "license:" wins. For "license:abc123"
        /// the result is "abc123". With no license identifier the result is the empty string.
        /// </summary>
        private string GetPlayerIdentifier(Player player)
        {
            string identifier = "";

            player.Identifiers.ToList().ForEach(i =>
            {
                if (i.Contains("license:"))
                {
                    identifier = i.Split(':')[1]; //license should contain identifier in 'license:charactecters' format
                }
            });
            return identifier;
        }

        /// <summary>
        /// The amount arrives as text and is parsed with Convert.ToSingle using the current
        /// culture. Negative values subtract: a balance of 5000 with "-250" becomes 4750.
        /// </summary>
        [EventHandler("Server:EditMoney")]
        public void EditMoney([FromSource]Player player,string amount)
        {
            Debug.WriteLine("Player " + player.Name + " money change amount: " + amount);
            try
            {
                var value = Convert.ToSingle(amount);
                // Keeps NaN and infinity out of the stored balance, because once saved they would
                // stick to every later sum.
                if (float.IsNaN(value) || float.IsInfinity(value))
                {
                    Debug.WriteLine("EditMoney: amount is no finite number");
                    return;
                }
                List<PlayerData> players = saveload.LoadPlayerData(path, playerFile);
                // A null list throws here and lands in the catch below, so nothing is saved.
                foreach (PlayerData data in players)
                {
                    if(data.identifier == GetPlayerIdentifier(player))
                    {
                        data.money += value;
                        TriggerClientEvent(player, "Client:LoadData", data.money, data.admin);
                    }
                }
                // save data
                PlayerJson saveData = new PlayerJson();
                saveData.playerData = players;
                // Writes the list back even when no record matched, which leaves the file's
                // content unchanged.
                saveload.SaveData(path, playerFile, saveData);
            }
            catch
            {
                Debug.WriteLine("EditMoney: can't convert amount to single");
            }
        }

        #region Vehicles
        //when a player buys new vehicle, player identifier and vehicle is sent. 

        [EventHandler("Server:AddVehicle")]
        public void AddVehicle([FromSource] Player player, Vehicle vehicle)
        {
            // New vehicles start with health 1000 for engine and body, fuel 100, oil 5, no failure
            // flags and no broken-wheel list.
            OwnedVehicles newVeh = new OwnedVehicles();
            newVeh.vehicle = vehicle;
            
            newVeh.engineFailure = false;
            newVeh.ignitionFailure = false;
            newVeh.engineBroken = false;
            newVeh.EngineHealth = 1000;
            newVeh.BodyHealth = 1000;
            newVeh.fuelAmount = 100;
            newVeh.OilAmount = 5;
            newVeh.wheelsBroken = null;

            // Loaded only after the vehicle object is built; a null list ends the call before any
            // write.
            List<PlayerData> players = saveload.LoadPlayerData(path, playerFile);
            if (players == null)
            {
                return;
            }

            foreach (PlayerData data in players)
            {
                if (data.identifier == GetPlayerIdentifier(player))
                {
                    // Records whose JSON has no "vehicles" key deserialize with a null list, so
                    // the list is created when the first vehicle is added.
                    if (data.vehicles == null)
                    {
                        data.vehicles = new List<OwnedVehicles>();
                    }
                    data.vehicles.Add(newVeh);
                }
            }


            Debug.WriteLine("AddVehicle: Vehicle " + vehicle.Model.ToString() + " added to player " + player.Name);

            PlayerJson saveData = new PlayerJson();
            saveData.playerData = players;
            saveload.SaveData(path, playerFile, saveData);
        }

        #endregion

        [EventHandler("Server:AddShop")]
        public void AddShop([FromSource] Player player, string type, Vector3 position)
        {
            // The `!= true` check also rejects the case where the load returned null and `?.` gave
            // null. Only a record with this identifier and admin set to true passes.
            if (saveload.LoadPlayerData(path, playerFile)?.Exists(data => data.identifier == GetPlayerIdentifier(player) && data.admin) != true)
            {
                Debug.WriteLine("AddShop: player " + player.Name + " is not an admin");
                return;
            }
            //Repairshop, Cardealer
            List<string> shoptypes = new List<string>() {"repairshop", "cardealer" };
            List<Shop> shops = new List<Shop>();
            try
            {
                // LoadShopData catches its own errors and returns null, so the null check below is
                // what actually stops the call.
                shops = saveload.LoadShopData(path, shopFile);
            }
            catch
            {
                Debug.WriteLine("AddShop: " + shopFile + " not found or it was empty");
            }
            if (shops == null)
            {
                return;
            }

            // Contains is case-sensitive, so only the exact lowercase names create a shop.
            if (shoptypes.Contains(type))
            {
                Shop newShop = new Shop();
                newShop.type = type;
                newShop.position = position;

                shops.Add(newShop);

                #region Saving
                ShopJson shopJson = new ShopJson();
                shopJson.shops = shops;
                saveload.SaveData(path, shopFile, shopJson);
                #endregion

                // A new shop's SpawnPosition is always the zero vector here, so only repair shops
                // are broadcast now. Car dealers appear once a spawn point is set.
                if (newShop.SpawnPosition != default(Vector3) || newShop.type=="repairshop")
                {
                    // With no player argument the event goes to all clients.
                    TriggerClientEvent("Client:GetShops", type, position);
                }
            }
            else if(type == "spawn") //add spawn point for vehicles to nearby shop 
            {
                // Reads the file again instead of reusing the shops list loaded above.
                List<Shop> shopsToUpdate = saveload.LoadShopData(path, shopFile);

                List<Shop> shopsWithNewPosition = new List<Shop>();
                foreach (Shop shop in shopsToUpdate)
                {
                    // Each shop within 100 units gets the spawn point. A shop at (0,0,0) and a
                    // point at (30,40,0) are 50 apart, so that shop is updated.
                    if (Vector3.Distance(shop.position, position) < 100)
                    {
                        shop.SpawnPosition = position;
                        shopsWithNewPosition.Add(shop);
                    }
                }
                ShopJson shopJson = new ShopJson();
                shopJson.shops = shopsToUpdate;
                // Saves the full list even when no shop was close enough.
                saveload.SaveData(path, shopFile, shopJson);
                

                // Only the shops changed above are re-sent to all clients, now with their spawn
                // point.
                foreach (Shop shop in shopsWithNewPosition)
                {
                    TriggerClientEvent("Client:GetShops", shop.type, shop.position, shop.SpawnPosition);
                }
                
            }
        }

        /// <summary>
        /// With triggerforall every client gets each shop without its spawn point. Otherwise only
        /// the caller gets them, spawn point included.
        /// </summary>
        [EventHandler("Server:GetShops")]
        public void GetShops([FromSource]Player player, bool triggerforall = false)
        {
            List<Shop> shops = saveload.LoadShopData(path, shopFile);
            if (shops == null)
            {
                return;
            }
            foreach(Shop shop in shops)
            {
                if (triggerforall)
                {
                    TriggerClientEvent("Client:GetShops", shop.type, shop.position);

                }else
                {
                    TriggerClientEvent(player, "Client:GetShops", shop.type, shop.position, shop.SpawnPosition);
                }
                
                Debug.WriteLine("Shop position: " + shop.position.ToString() + " Shop type: " + shop.type);
            }
            
        }

    }


    /// <summary>
    /// The root JSON key is "player", not the property name.
    /// </summary>
    public class PlayerJson
    {
        [JsonProperty("player")]
        public List<PlayerData> playerData { get; set; }
    }

    /// <summary>
    /// identifier holds the license value taken from GetPlayerIdentifier and is the only key used
    /// to find a player's record.
    /// </summary>
    public class PlayerData
    {
        [JsonProperty("identifier")]
        public string identifier { get; set; }


        [JsonProperty("admin")]
        public bool admin { get; set; }

        [JsonProperty("money")]
        public float money { get; set; }


        [JsonProperty("vehicles")]
        public List<OwnedVehicles> vehicles { get; set; }

    }

    /// <summary>
    /// Without JsonProperty attributes, Newtonsoft uses these property names, and the public
    /// vehicle field, as written.
    /// </summary>
    public class OwnedVehicles
    {
        public Vehicle vehicle;

        public bool engineFailure { get; set; }
        public bool ignitionFailure { get; set; }
        public bool engineBroken { get; set; }
        
        public float EngineHealth { get; set; }
        public float BodyHealth { get; set; }
        public float fuelAmount { get; set; }
        public float OilAmount { get; set; }
        public int[] wheelsBroken {get;set;}
    }



    /// <summary>
    /// Root object of the shop file; "shops" is the only key read back.
    /// </summary>
    public class ShopJson
    {
        [JsonProperty("shops")]
        public List<Shop> shops { get; set; }
    }

    /// <summary>
    /// A SpawnPosition equal to the zero vector is read by AddShop as not set; it is stored under
    /// "spawn".
    /// </summary>
    public class Shop
    {
        [JsonProperty("type")]
        public string type { get; set; }

        [JsonProperty("position")]
        public Vector3 position { get; set; }
        [JsonProperty("spawn")]
        public Vector3 SpawnPosition { get; set; }
    }
}
