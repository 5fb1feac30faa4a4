using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimMod.Setup;

namespace ValheimMod.Tests
{
    /// <summary>Small moves of the player's and the game's, shared by the tests.</summary>
    public static class Game
    {
        /// <summary>Runs a console line and returns what the console showed for it.</summary>
        public static List<string> Run(string line)
        {
            List<string> buffer = global::Console.instance.m_chatBuffer;
            int before = buffer.Count;
            global::Console.instance.TryRunCommand(line);
            return buffer.Skip(before).ToList();
        }

        public static GameObject Spawn(string prefab, Vector3 position)
        {
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        }

        public static Vector3 Ground(float x, float z)
        {
            Heightmap.GetHeight(new Vector3(x, 0, z), out float y);
            return new Vector3(x, y, z);
        }

        public static void Seconds(float seconds) => Frame.Run(seconds);

        /// <summary>Puts the local player on the ground at (x, z), looking at the point.</summary>
        public static void StandAndLook(float x, float z, Vector3 lookAt)
        {
            Player player = Player.m_localPlayer;
            player.transform.position = Ground(x, z);
            player.SetLookDir(lookAt - player.GetEyePoint());
            GameCamera.instance.Follow();
            Frame.Step();
        }

        /// <summary>A Rune Focus in the local player's inventory, with that much energy.</summary>
        public static ItemDrop.ItemData GiveFocus(float energy, int quality = 1)
        {
            ItemDrop.ItemData focus = Player.m_localPlayer.GetInventory().AddItem("RuneFocus", 1, quality, 0, 0, "");
            focus.m_durability = energy;
            return focus;
        }

        /// <summary>Discovers the runes, and puts a Rune Focus with that much energy in hand.</summary>
        public static ItemDrop.ItemData HoldFocus(float energy, params string[] runes)
        {
            foreach (string rune in runes) Run("discoverRune " + rune);
            ItemDrop.ItemData focus = GiveFocus(energy);
            Player.m_localPlayer.EquipItem(focus);
            return focus;
        }

        /// <summary>Empties the player's hands, forgets the runes and goes back to the origin.</summary>
        public static void Reset(params string[] runes)
        {
            ClearInventory();
            foreach (string rune in runes) Run("forgetRune " + rune);
            Player.m_localPlayer.transform.position = Ground(0, 0);
            Frame.Step();
        }

        /// <summary>Writes both config files afresh from their templates and reads them.</summary>
        public static void ResetConfig()
        {
            File.Delete(ConfigLoader.ConfigPath + ConfigLoader.ClientConfigName);
            File.Delete(ConfigLoader.ConfigPath + ConfigLoader.ServerConfigName);
            ConfigLoader.UpgradeConfigFiles();
            ConfigLoader.cacheConfig();
        }

        /// <summary>Writes the server file as its template with one more line; reading it is left to the caller.</summary>
        public static void WriteServerFile(string line)
        {
            File.WriteAllText(ConfigLoader.ConfigPath + ConfigLoader.ServerConfigName, AssetLoader.ReadEmbeddedResource(ConfigLoader.ServerConfigName) + "\n" + line + "\n");
        }

        /// <summary>The runestone of the world's location of that name.</summary>
        public static RuneStone WorldStone(string location) => Object.FindObjectsOfType<RuneStone>().First(s => s.GetComponentInParent<Location>().m_locationName == location);

        /// <summary>Empties the local player's hands and inventory.</summary>
        public static void ClearInventory()
        {
            Player player = Player.m_localPlayer;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems().ToList())
            {
                player.UnequipItem(item);
                player.GetInventory().RemoveItem(item);
            }
        }

        /// <summary>Picks the piece of that prefab name in the build menu of the held tool.</summary>
        public static void Select(string prefab)
        {
            Player player = Player.m_localPlayer;
            int index = player.GetBuildPieces().GetAvailablePieces().FindIndex(p => p.name == prefab);
            player.SetSelectedPiece(index);
            Frame.Step();
        }
    }
}
