/*
 * Adds a "heimmender" entry to the game terminal that prints status or passes a repair target and
 * optional radius to the delegate it was given. Dispose removes the entry only while it is still
 * this instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HeimKit.Core.Native;
using static System.Globalization.CultureInfo;

namespace HeimKit.Features.HeimMender
{
    internal sealed class HeimMenderAdministration : IDisposable
    {
        private readonly Dictionary<string, Terminal.ConsoleCommand> _commands;
        private readonly Terminal.ConsoleCommand _command;
        public HeimMenderAdministration(
            Action<string, float?> request, Func<string> status)
        {
            // Terminal initialization is invoked before the static command table is read. An
            // existing heimmender entry makes construction throw, which the caller's Tick routes
            // to Fail.
            NativeAccess.Method<Action>(typeof(Terminal), "InitTerminal").Invoke();
            _commands = NativeAccess.StaticField<Dictionary<string, Terminal.ConsoleCommand>>(
                typeof(Terminal), "commands").Invoke();
            if (_commands.ContainsKey("heimmender"))
                throw new InvalidOperationException(
                    "Another provider registered heimmender.");
            // args[0] is the command name. "status" needs exactly two arguments, and repair needs
            // three or four. The radius is parsed with the invariant culture, so "heimmender
            // repair Bob 12.5" calls request("Bob", 12.5f) under any locale. Any other shape
            // prints the usage line.
            _command = new Terminal.ConsoleCommand(
                "heimmender", "status | repair <peerUID-or-name> [radius] (dedicated-server terminal)",
                args =>
                {
                    if (args.Length == 2 && args[1] == "status")
                    { args.Context?.AddString(status()); return; }
                    if (args.Length is < 3 or > 4 || args[1] != "repair")
                    { args.Context?.AddString(
                        "Usage: heimmender repair <peerUID-or-name> [radius]"); return; }
                    float? radius = null;
                    if (args.Length == 4)
                    {
                        if (!float.TryParse(args[3], NumberStyles.Float,
                                InvariantCulture, out var parsed))
                        { args.Context?.AddString("Invalid radius."); return; }
                        radius = parsed;
                    }
                    request(args[2], radius);
                }, false, false, true, false, false, false, null, false, false, false);
        }
        /// <summary>
        /// The reference check leaves the entry in place if a different command now holds the name.
        /// </summary>
        public void Dispose()
        {
            if (_commands.TryGetValue("heimmender", out var existing) && ReferenceEquals(existing, _command))
                _commands.Remove("heimmender");
        }
    }
}
