namespace HeimKit.Core.Control.Models;

/// <summary>Versioned server-owned control state sent to clients.</summary>
internal sealed class ControlSnapshot
{
    /// <summary>Schema version.</summary>
    internal int Protocol { get; set; }

    /// <summary>Process-local control revision shared by all clients.</summary>
    internal long Revision { get; set; }

    /// <summary>Receiver is on the game's admin list.</summary>
    internal bool IsAdmin { get; set; }

    /// <summary>Current flag value independent of admin status.</summary>
    internal bool AdminChangesAllowed { get; set; }

    /// <summary>Server-loaded Valheim version.</summary>
    internal string ServerVersion { get; set; } = "";

    /// <summary>Authoritative numeric descriptors.</summary>
    internal NumericSettingState[] Numbers { get; set; } = Array.Empty<NumericSettingState>();

    /// <summary>Authoritative module state.</summary>
    internal SwitchState[] Switches { get; set; } = Array.Empty<SwitchState>();

    /// <summary>Echoed request identifier for authenticated commands.</summary>
    internal int RequestId { get; set; }

    /// <summary>Optional response to an accepted or rejected command.</summary>
    internal SetResult Result { get; set; }
}

/// <summary>One numeric setting with its accepted range.</summary>
internal readonly struct NumericSettingState
{
    /// <summary>
    /// Stores values as given; the constructor does not check that Minimum is at most Maximum or
    /// that Value lies in the range.
    /// </summary>
    internal NumericSettingState(
        string module,
        string key,
        string label,
        string description,
        string applies,
        bool whole,
        double minimum,
        double maximum,
        double value)
    {
        Module = module;
        Key = key;
        Label = label;
        Description = description;
        Applies = applies;
        Whole = whole;
        Minimum = minimum;
        Maximum = maximum;
        Value = value;
    }

    internal string Module { get; }
    internal string Key { get; }
    internal string Label { get; }
    internal string Description { get; }
    internal string Applies { get; }
    internal bool Whole { get; }
    internal double Minimum { get; }
    internal double Maximum { get; }
    internal double Value { get; }
    /// <summary>
    /// Requires an integral value even when Whole is false; for example 2.5 fails here but can pass
    /// Accepts.
    /// </summary>
    internal bool AcceptsWhole(double value) =>
        Accepts(value) && value == Math.Truncate(value);
    /// <summary>
    /// Bounds are inclusive, and NaN and infinities always fail. With Whole set and a range of 1 to
    /// 10, 3 passes, while 3.5 and 11 fail.
    /// </summary>
    internal bool Accepts(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value)
        && value >= Minimum && value <= Maximum
        && (!Whole || value == Math.Truncate(value));
}

/// <summary>Switch metadata for a client module.</summary>
internal readonly struct SwitchDefinition
{
    internal SwitchDefinition(
        string module,
        string key,
        string label,
        string description,
        bool isModuleSwitch)
    {
        Module = module;
        Key = key;
        Label = label;
        Description = description;
        IsModuleSwitch = isModuleSwitch;
    }

    internal string Module { get; }
    internal string Key { get; }
    internal string Label { get; }
    internal string Description { get; }
    internal bool IsModuleSwitch { get; }
}

/// <summary>One authoritative module state.</summary>
internal readonly struct SwitchState
{
    /// <summary>
    /// Definition is a struct, so each state holds its own copy of the switch metadata.
    /// </summary>
    internal SwitchState(
        SwitchDefinition definition,
        bool value,
        bool? pendingValue,
        SwitchStatus status,
        UnavailableReason reason)
    {
        Definition = definition;
        Value = value;
        PendingValue = pendingValue;
        Status = status;
        Reason = reason;
    }

    internal SwitchDefinition Definition { get; }
    internal bool Value { get; }
    internal bool? PendingValue { get; }
    internal SwitchStatus Status { get; }
    internal UnavailableReason Reason { get; }
}
