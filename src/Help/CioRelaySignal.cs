namespace LadderEditor.Core.Help;

/// <summary>One CIO relay range from the manual, for the controller the ladder uses.</summary>
public sealed record CioRelaySignal(
    int Relay,
    int? LastRelay,
    string Name,
    string Direction,
    string Application,
    string Group,
    string Note,
    bool DeviceRepeat,
    int? UnitStride);
