/*
 * Stands in for Core/Lifecycle/LocalWorldRuntime.cs while that file is out of the build (it joins
 * with the program start, after the features it registers): the members ClientHost and ClientLink
 * use, answering as the runtime does while no local world has started. Delete this file when
 * LocalWorldRuntime.cs joins the build.
 */
using System;
using BepInEx.Logging;
using HeimKit.Core.Control.Server;

namespace HeimKit.Core.Lifecycle;

internal sealed class LocalWorldRuntime : IDisposable
{
    internal LocalWorldRuntime(string configDirectory, string version, ManualLogSource log) { }

    internal ControlServer? Control => null;
    internal string Status => "Waiting for local world";

    internal void Tick(float now) { }

    public void Dispose() { }
}
