// Stand-in for the game's Terminal: the console's command table, and a typed command line run against it with the lines it answers kept.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_terminalInitialized;

    /// <summary>The lines this console printed, oldest first.</summary>
    public readonly List<string> m_output = new List<string>();

    /// <summary>Registers the console's own commands once.</summary>
    static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values) args.Context?.AddString(command.Command + " - " + command.Description);
        });
    }

    void Awake() => InitTerminal();

    public void AddString(string text) => m_output.Add(text);

    /// <summary>Runs a typed line: its first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        InitTerminal();
        string[] words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command)) { AddString("Unknown command " + words[0]); return; }
        if (command.ServerOnly && (ZNet.instance == null || !ZNet.instance.IsServer())) { AddString(words[0] + " runs on the server only"); return; }
        command.Run(new ConsoleEventArgs(words, text, this));
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public partial class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly string FullLine;
        public readonly Terminal Context;
        public ConsoleEventArgs(string[] args, string line, Terminal context) { Args = args; FullLine = line; Context = context; }
        public int Length => Args.Length;
        public string this[int index] => Args[index];
    }

    /// <summary>A console command; making one registers it under its (lower-case) name.</summary>
    public partial class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        public readonly bool Cheat, Network, ServerOnly, Secret, Developer, Remote, RefreshOptions, RemoteWithoutAdmin, AdminOnly;
        /// <summary>Completions offered for the arguments (none when null).</summary>
        public readonly Func<List<string>> Options;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool cheat = false, bool network = false,
            bool serverOnly = false, bool secret = false, bool developer = false, bool remote = false, Func<List<string>> options = null,
            bool refreshOptions = false, bool remoteWithoutAdmin = false, bool adminOnly = false)
        {
            Command = command; Description = description; m_action = action;
            Cheat = cheat; Network = network; ServerOnly = serverOnly; Secret = secret; Developer = developer; Remote = remote;
            Options = options; RefreshOptions = refreshOptions; RemoteWithoutAdmin = remoteWithoutAdmin; AdminOnly = adminOnly;
            commands[command.ToLowerInvariant()] = this;
        }

        public void Run(ConsoleEventArgs args) => m_action(args);
    }
}
