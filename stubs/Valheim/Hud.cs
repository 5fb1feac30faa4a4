// Stand-in for the game's console, HUD, messages, tutorials (the raven), localization, crafting
// window, main-menu error dialog and camera. Nothing is drawn: each records what it shows, in
// order, so the start and the tests can print and read it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        private readonly ConsoleEvent action;
        private readonly ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLower();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        /// <summary>A cheat needs cheats on; a server command needs the server.</summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (IsCheat && !context.IsCheatsEnabled()) return false;
            if (OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer())) return false;
            return true;
        }

        public List<string> GetTabOptions() => m_tabOptionsFetcher?.Invoke() ?? new List<string>();

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool m_terminalInitialized;
    private bool m_cheat;
    /// <summary>Every line the terminal showed, in order.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    private void InitTerminal()
    {
        // Unlike the game's terminal, which registers a long list of commands, this one makes only
        // help and devcommands, plus whatever PlayerInput.Register adds. The static flag stops a
        // second terminal from registering them again.
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.Where(c => !c.IsSecret && c.IsValid(args.Context)).OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            args.Context.m_cheat = !args.Context.m_cheat;
            args.Context.AddString("Dev commands: " + args.Context.m_cheat);
        });
        PlayerInput.Register();
    }

    public bool IsCheatsEnabled() => m_cheat;

    /// <summary>
    /// Lines only go into m_chatBuffer in this stub, whereas the game's console shows them on
    /// screen.
    /// </summary>
    public void AddString(string text) => m_chatBuffer.Add(text);

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            AddString("'" + command.Command + "' is not allowed (devcommands turns cheats on)");
            return;
        }
        command.RunAction(args);
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;
    private static bool m_consoleEnabled = true;

    protected override void Awake()
    {
        m_instance = this;
        base.Awake();
    }

    public static void SetConsoleEnabled(bool enabled) => m_consoleEnabled = enabled;
    public static bool IsConsoleEnabled() => m_consoleEnabled;
}

/// <summary>The words of the selected language; "$token" in a text is replaced by its word.</summary>
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    private void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>
    /// AddWord is private and nothing in this stub calls it, so the table stays empty and every
    /// "$token" is returned as written. The game replaces each token with the selected language's
    /// word. SetLanguage only stores the language name.
    /// </summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([\w]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }

    public string Localize(string text, params string[] words) => string.Format(Localize(text), words);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    private static MessageHud m_instance;
    public static MessageHud instance => m_instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    /// <summary>Every message shown (localized), in order: "TopLeft: text", "Center: text", "Biome: text".</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake()
    {
        m_instance = this;
        m_messageText ??= new GameObject("message").AddComponent<TextMeshProUGUI>();
        m_messageCenterText ??= new GameObject("messageCenter").AddComponent<TextMeshProUGUI>();
    }

    /// <summary>A message stays up this long; the same message again while it is up is not shown twice.</summary>
    private const float MessageTime = 4;
    private readonly Dictionary<MessageType, float> m_shownAt = new Dictionary<MessageType, float>();

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        TMP_Text line = type == MessageType.TopLeft ? m_messageText : m_messageCenterText;
        if (line.text == text && m_shownAt.TryGetValue(type, out float at) && Time.time - at < MessageTime) return;
        line.text = text;
        m_shownAt[type] = Time.time;
        m_shown.Add(type + ": " + text);
    }

    /// <summary>
    /// playStinger is ignored, so no sound plays as it would in the game. The text also skips
    /// ShowMessage's check for repeated messages.
    /// </summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        text = Localization.instance.Localize(text);
        m_messageCenterText.text = text;
        m_shown.Add("Biome: " + text);
    }
}

/// <summary>The raven's tutorials: a text is shown the first time its name is asked for.</summary>
public class Tutorial : MonoBehaviour
{
    [Serializable]
    public class TutorialText
    {
        public string m_name = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    private static Tutorial m_instance;
    public static Tutorial instance => m_instance;
    public List<TutorialText> m_texts = new List<TutorialText>();
    /// <summary>Every text the raven showed (localized), in order.</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => m_instance = this;

    /// <summary>
    /// Each call records the text again, because nothing here remembers which tutorials were
    /// already shown. The game's raven shows each one only once per player.
    /// </summary>
    public bool ShowText(string name)
    {
        TutorialText text = m_texts.FirstOrDefault(t => t.m_name == name);
        if (text == null) return false;
        m_shown.Add(Localization.instance.Localize(text.m_topic) + ": " + Localization.instance.Localize(text.m_text));
        return true;
    }

    public void ShowLore(string topic, string text) => m_shown.Add(Localization.instance.Localize(topic) + ": " + Localization.instance.Localize(text));
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public string m_topic = "";
}

/// <summary>The build HUD: the selected piece's name and the rows of what it costs.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public TMP_Text m_buildSelection;
    public GameObject[] m_requirementItems = new GameObject[0];

    private void Awake()
    {
        instance = this;
        m_buildSelection ??= new GameObject("BuildSelection").AddComponent<TextMeshProUGUI>();
        if (m_requirementItems.Length == 0)
        {
            m_requirementItems = Enumerable.Range(0, 6).Select(i =>
            {
                var item = new GameObject("res" + i);
                item.transform.SetParent(transform, false);
                item.AddComponent<UITooltip>();
                new GameObject("res_icon").transform.SetParent(item.transform, false);
                item.transform.Find("res_icon").gameObject.AddComponent<Image>();
                new GameObject("res_name").transform.SetParent(item.transform, false);
                item.transform.Find("res_name").gameObject.AddComponent<TextMeshProUGUI>();
                new GameObject("res_amount").transform.SetParent(item.transform, false);
                item.transform.Find("res_amount").gameObject.AddComponent<TextMeshProUGUI>();
                item.SetActive(false);
                return item;
            }).ToArray();
        }
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null && player.InPlaceMode()) SetupPieceInfo(player.GetSelectedPiece());
    }

    private void SetupPieceInfo(Piece piece)
    {
        foreach (GameObject item in m_requirementItems) item.SetActive(false);
        if (piece == null)
        {
            m_buildSelection.text = "";
            return;
        }
        m_buildSelection.text = Localization.instance.Localize(piece.m_name);
        Player player = Player.m_localPlayer;
        for (int i = 0; i < piece.m_resources.Length && i < m_requirementItems.Length; i++)
        {
            Piece.Requirement req = piece.m_resources[i];
            GameObject row = m_requirementItems[i];
            row.SetActive(true);
            string name = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name);
            row.transform.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
            row.transform.Find("res_name").GetComponent<TMP_Text>().text = name;
            row.GetComponent<UITooltip>().m_text = name;
            int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            TMP_Text amount = row.transform.Find("res_amount").GetComponent<TMP_Text>();
            amount.text = have + "/" + req.m_amount;
            amount.color = have < req.m_amount ? Color.red : Color.white;
        }
    }

    /// <summary>The rows the HUD shows now: "name: amount".</summary>
    public List<string> GetRequirementRows()
    {
        return m_requirementItems.Where(i => i.activeInHierarchy).Select(i => i.transform.Find("res_name").GetComponent<TMP_Text>().text + ": " + i.transform.Find("res_amount").GetComponent<TMP_Text>().text).ToList();
    }
}

/// <summary>The crafting window: crafting (or upgrading) a recipe takes a moment, then the item is made.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public float m_craftDuration = 2;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private float m_craftTimer = -1;

    private void Awake() => instance = this;

    /// <summary>The player presses craft (with an item to upgrade, or null for a new one).</summary>
    public void StartCrafting(Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgradeItem;
        m_craftTimer = 0;
    }

    public bool IsCrafting() => m_craftTimer >= 0;

    private void Update()
    {
        if (Player.m_localPlayer != null && m_craftRecipe != null) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0) return;
        m_craftTimer += dt;
        if (m_craftTimer >= m_craftDuration)
        {
            DoCrafting(player);
            m_craftTimer = -1;
            m_craftRecipe = null;
            m_craftUpgradeItem = null;
        }
    }

    private void DoCrafting(Player player)
    {
        // Unlike the game, nothing checks the crafting station or the requirements before
        // resources are taken. A missing upgrade item ends the craft without making anything.
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (m_craftUpgradeItem != null)
        {
            if (!player.GetInventory().ContainsItem(m_craftUpgradeItem)) return;
            player.UnequipItem(m_craftUpgradeItem);
            player.GetInventory().RemoveItem(m_craftUpgradeItem);
        }
        foreach (Piece.Requirement req in m_craftRecipe.m_resources.Where(r => r.m_resItem != null))
        {
            player.GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
        }
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, quality, 0, player.GetPlayerID(), player.m_name);
    }
}

/// <summary>The main menu; after a failed connection it shows why.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }
    public TMP_Text m_connectionFailedError;

    private void Awake()
    {
        instance = this;
        m_connectionFailedError ??= new GameObject("ConnectionFailedError").AddComponent<TextMeshProUGUI>();
    }

    public void ShowConnectError(ZNet.ConnectionStatus status)
    {
        switch (status)
        {
            case ZNet.ConnectionStatus.ErrorVersion: m_connectionFailedError.text = Localization.instance.Localize("$error_incompatibleversion"); break;
            case ZNet.ConnectionStatus.ErrorDisconnected: m_connectionFailedError.text = Localization.instance.Localize("$error_disconnected"); break;
            default: m_connectionFailedError.text = Localization.instance.Localize("$error_failedconnect"); break;
        }
    }
}

/// <summary>The game camera: it looks from the local player's eyes along where the player looks.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    private static bool m_freeFly;

    private void Awake() => instance = this;

    public static bool InFreeFly() => m_freeFly;

    private void LateUpdate() => Follow();

    /// <summary>Puts the camera at the local player's eyes, looking where the player looks.</summary>
    public void Follow()
    {
        Player p = Player.m_localPlayer;
        // This places the camera in first person, unlike the game's default camera, which orbits
        // behind the player at a distance.
        if (p == null || m_freeFly) return;
        transform.position = p.GetEyePoint();
        transform.rotation = Quaternion.LookRotation(p.GetLookDir());
    }
}
