namespace LadderEditor.Core.Help;

/// <summary>
/// Help for the CIO application relays. The topics are generated from the
/// relay catalog; this class adds the section headings each application page
/// carries and the related topics it links to.
/// </summary>
internal static class ApplicationCioHelp
{
    public const string Category = "Application I/O";

    private static HelpTopic[] Load()
    {
        return CioRelayCatalog.SharedInstance.HelpTopics().ToArray();
    }

    /// <summary>
    /// Pair one application's topic headings with that topic's own paragraphs, in
    /// authored order. When the number of headings and paragraphs differs, no
    /// sections are returned.
    /// </summary>
    internal static IReadOnlyList<HelpSection> Outline(
        string application, IReadOnlyList<string> paragraphs)
    {
        var headings = Headings(application);
        // Headings and paragraphs pair by position, so any count mismatch returns nothing rather
        // than attaching a paragraph to the wrong title; an unknown application also yields no
        // sections.
        if (headings.Length == 0 || headings.Length != paragraphs.Count) return [];
        // Each section holds exactly one paragraph, the one at the same index as its heading.
        return headings.Zip(paragraphs).Select(
            pair => new HelpSection(pair.First, [pair.Second])).ToArray();
    }

    internal static IReadOnlyList<string> Related(string application)
    {
        // Keys are the application names without the "cio-" prefix, while the returned links carry
        // it; unknown names give an empty list.
        return application switch
        {
            "overview" => new[] { "relays", "cio-common-in", "cio-common-out", "cio-handling" },
            "common-in" => new[] { "alarms", "cio-common-out", "cio-applications" },
            "common-out" => new[] { "flags", "cio-common-in", "cio-applications" },
            "handling" => new[] { "cio-applications", "cio-general", "relays" },
            "arc" => new[] { "cio-applications", "cio-handling", "relays" },
            "spot" => new[] { "cio-applications", "relays" },
            "general" => new[] { "cio-handling", "cio-applications" },
            "paint" => new[] { "cio-paint-np", "cio-seal", "cio-applications" },
            "paint-np" => new[] { "cio-paint", "cio-seal" },
            "seal" => new[] { "cio-paint", "cio-applications" },
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// The section titles each application's topic carries, in order.
    /// </summary>
    private static string[] Headings(string application)
    {
        // The order and count here must match the paragraphs each topic supplies, or Outline drops
        // that topic's sections entirely.
        return application switch
        {
            "overview" => new[] { "Applications by controller", "Relay Label Files", "Specific vs external I/O", "Device blocks", "Finding a signal" },
            "common-in" => new[] { "How the controller reads them", "Mode and start interlocks", "Alarms and sub-tasks" },
            "common-out" => new[] { "Status bits", "Running and hold" },
            "handling" => new[] { "Application", "Work handshake", "HSEN and HAND" },
            "arc" => new[] { "Application", "Start, retry, and anti-stick", "Restart priority" },
            "spot" => new[] { "Application", "Welders in Device 1", "Electrode replace" },
            "general" => new[] { "When it is used", "No HAND or HSEN" },
            "paint" => new[] { "YRC1000 painting", "Air purge interlocks" },
            "paint-np" => new[] { "Published bits" },
            "seal" => new[] { "Published bits" },
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Topics are loaded once when the class is first used and shared by all callers.
    /// </summary>
    public static HelpTopic[] Topics { get; } = Load();
}

/// <summary>One controller family from the relay tables.</summary>
public sealed record CioRelayFamily(
    string Id,
    string Display,
    string Manual,
    string PartNumber,
    int DeviceCount,
    int DeviceStride,
    string Table21);

/// <summary>One relay area of the CIO relay map.</summary>
public sealed record CioRelayArea(
    string Digit,
    string Name,
    int First,
    int Last,
    int Points,
    bool LadderWrite);
