// Stand-in for the player's hands, mouse and keyboard: console commands that move and turn the
// local player, take items in hand, pick, place and remove pieces, use items on what the player
// looks at, and let time pass, so that the start can play. `spawn` and `goto` are cheats, as in the
// game.
using System.Globalization;
using System.Linq;
using UnityEngine;

internal static class PlayerInput
{
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    internal static void Register()
    {
        new Terminal.ConsoleCommand("spawn", "[item or prefab] [amount]: an item into the inventory, anything else in front of you", args =>
        {
            Player player = Player.m_localPlayer;
            int amount = args.Length > 2 ? int.Parse(args[2]) : 1;
            // Here a known item goes straight into the player's inventory. The game's spawn
            // command instead puts the spawned object into the world in front of the player.
            if (ObjectDB.instance.GetItemPrefab(args[1]) != null)
            {
                ItemDrop.ItemData item = player.GetInventory().AddItem(args[1], amount, 1, 0, 0, "");
                args.Context.AddString("Spawned " + args[1] + " x" + (item?.m_stack ?? 0));
            }
            else if (ZNetScene.instance.GetPrefab(args[1]) is GameObject prefab)
            {
                Vector3 at = player.transform.position + Utils.DirectionXZ(player.GetLookDir()) * 3;
                Heightmap.GetHeight(at, out at.y);
                Object.Instantiate(prefab, at, Quaternion.identity);
                args.Context.AddString("Spawned " + args[1] + " at " + at);
            }
            else args.Context.AddString("Missing object " + args[1]);
        }, isCheat: true);
        new Terminal.ConsoleCommand("goto", "[x] [z]: stand on the ground there", args =>
        {
            Heightmap.GetHeight(new Vector3(F(args[1]), 0, F(args[2])), out float y);
            Player.m_localPlayer.transform.position = new Vector3(F(args[1]), y, F(args[2]));
            args.Context.AddString("Standing at " + Player.m_localPlayer.transform.position);
        }, isCheat: true);
        new Terminal.ConsoleCommand("lookat", "[x] [y] [z]: turn to look at the point; without a y, at the ground there", args =>
        {
            Vector3 target = args.Length > 3 ? new Vector3(F(args[1]), F(args[2]), F(args[3])) : new Vector3(F(args[1]), 0, F(args[2]));
            if (args.Length <= 3) Heightmap.GetHeight(target, out target.y);
            Player.m_localPlayer.SetLookDir(target - Player.m_localPlayer.GetEyePoint());
            GameCamera.instance.Follow();
        });
        new Terminal.ConsoleCommand("equip", "[item]: take an inventory item in hand", args =>
        {
            ItemDrop.ItemData item = FindItem(args[1]);
            args.Context.AddString(item != null && Player.m_localPlayer.EquipItem(item) ? "Holding " + Localization.instance.Localize(item.m_shared.m_name) : "Can't hold " + args[1]);
        });
        new Terminal.ConsoleCommand("build", "[piece]: pick the piece in the held tool's build menu; without one, list the menu", args =>
        {
            Player player = Player.m_localPlayer;
            var pieces = player.GetBuildPieces()?.GetAvailablePieces().Select(p => p.name).ToList();
            if (pieces == null) args.Context.AddString("No build menu in hand");
            else if (args.Length < 2) args.Context.AddString("Build menu: " + string.Join(", ", pieces));
            else if (!pieces.Contains(args[1])) args.Context.AddString("Not in the build menu: " + args[1]);
            else player.SetSelectedPiece(pieces.IndexOf(args[1]));
        });
        new Terminal.ConsoleCommand("place", "place the picked piece where you look", args =>
        {
            args.Context.AddString(Player.m_localPlayer.ClickPlace() ? "Placed" : "Can't place here (" + Player.m_localPlayer.GetPlacementStatus() + ")");
        });
        new Terminal.ConsoleCommand("remove", "take down the piece you look at", args =>
        {
            args.Context.AddString(Player.m_localPlayer.ClickRemove() ? "Removed" : "Nothing to remove");
        });
        new Terminal.ConsoleCommand("use", "[item]: use an inventory item on what you look at", args =>
        {
            Transform cam = GameCamera.instance.transform;
            ItemDrop.ItemData item = FindItem(args[1]);
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            RuneStone stone = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 5, mask) ? hit.collider.GetComponentInParent<RuneStone>() : null;
            if (item == null || stone == null) args.Context.AddString("Nothing to use " + args[1] + " on");
            else if (!stone.UseItem(Player.m_localPlayer, item)) args.Context.AddString("Nothing happens");
        });
        new Terminal.ConsoleCommand("wait", "[seconds]: let time pass", args =>
        {
            Frame.Run(F(args[1]));
        });
        new Terminal.ConsoleCommand("status", "where you are, what you hold and look at", args =>
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData held = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped);
            args.Context.AddString("At " + player.transform.position + ", holding " + (held == null ? "nothing" : Localization.instance.Localize(held.m_shared.m_name) + " (" + held.m_durability.ToString("F0", CultureInfo.InvariantCulture) + "/" + held.GetMaxDurability() + ")")
                + (player.GetSelectedPiece() != null ? ", building " + player.GetSelectedPiece().name + " (" + player.GetPlacementStatus() + ")" : ""));
        });
    }

    private static ItemDrop.ItemData FindItem(string prefab) => Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
}
