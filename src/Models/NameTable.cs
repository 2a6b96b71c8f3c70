/*
 * Holds relay and register name entries keyed by number, in two separate dictionaries. Display,
 * label and comment lookups dispatch on operand kind, and relay and word-relay operands share the
 * relay dictionary. Label setters choose which field of an entry receives the text, and they drop
 * any entry left without text. MergeFrom and MergeNonUserIoFrom copy entries from another table.
 * Clone builds a new table with cloned entries. Whether a relay counts as user IO is decided by
 * IoNameDatDocument.
 */
using System.Text;

namespace LadderEditor.Core.Models;

/// <summary>Relay and internal-register names loaded from NAM/DAT files.</summary>
public sealed class NameTable
{
    /// <summary>
    /// MergeFrom copies the catalog's Type only when this one is blank.
    /// </summary>
    public string Type { get; set; } = "";
    public Dictionary<int, NameEntry> Relays { get; } = new();
    public Dictionary<int, NameEntry> Registers { get; } = new();
    public List<int> RelayGroupStarts { get; } = new();
    public Encoding? SourceEncoding { get; set; }

    public NameEntry? FindRelay(int number) =>
        Relays.TryGetValue(number, out var entry) ? entry : null;

    public NameEntry? FindRegister(int number) =>
        Registers.TryGetValue(number, out var entry) ? entry : null;

    /// <summary>
    /// Returns "" when the relay has no entry. The lookups below follow the same rule.
    /// </summary>
    public string RelayDisplay(int number)
        => FindRelay(number)?.Name ?? "";

    public string RelayComment(int number)
        => FindRelay(number)?.Comment ?? "";

    /// <summary>Label stored in CIO.dat relay rows (short name, else long name).</summary>
    public string RelayLabelForDat(int number)
    {
        var entry = FindRelay(number);
        if (entry == null)
        {
            return "";
        }

        // A whitespace-only short name counts as missing, so the long name is used.
        if (!string.IsNullOrWhiteSpace(entry.ShortName))
        {
            return entry.ShortName;
        }

        return entry.LongName ?? "";
    }

    public string RegisterDisplay(int number)
        => FindRegister(number)?.Name ?? "";

    public string RegisterComment(int number)
        => FindRegister(number)?.Comment ?? "";

    /// <summary>
    /// Relay and WordRelay read the same dictionary, so W#00012 and #00012 resolve to the same
    /// name. Constants and null give "".
    /// </summary>
    public string NameFor(Operand? operand) => operand?.Kind switch
    {
        null => "",
        OperandKind.Relay or OperandKind.WordRelay => RelayDisplay(operand.Value),
        OperandKind.Register => RegisterDisplay(operand.Value),
        _ => ""
    };

    /// <summary>Short label for inline editing.</summary>
    public string LabelFor(Operand? operand) => operand?.Kind switch
    {
        null => "",
        OperandKind.Relay or OperandKind.WordRelay => RelayLabelForDat(operand.Value),
        OperandKind.Register => FirstText(RegisterDisplay(operand.Value), RegisterComment(operand.Value)),
        _ => ""
    };

    /// <summary>
    /// Constant operands, and any other kind, are ignored without error.
    /// </summary>
    public void SetLabel(Operand operand, string label)
    {
        switch (operand.Kind)
        {
            case OperandKind.Relay:
            case OperandKind.WordRelay:
                SetRelayLabel(operand.Value, label);
                break;
            case OperandKind.Register:
                SetRegisterLabel(operand.Value, label);
                break;
        }
    }

    /// <summary>
    /// The sanitized label goes into one of two fields, chosen by StoresLabelInNamComment. The
    /// other field keeps its existing value.
    /// </summary>
    public void SetRelayLabel(int number, string label)
    {
        var existing = FindRelay(number);
        var text = SanitizeField(label);

        // For example, a relay with no short name that TryMapRelay cannot place keeps its short
        // name as "". The label then becomes its long name.
        if (StoresLabelInNamComment(number, existing))
        {
            SetRelay(number, existing?.ShortName ?? "", text);
            var stored = FindRelay(number);
            // Clearing the label this way deletes the whole entry rather than leaving an empty
            // one.
            if (stored != null && !stored.HasText)
            {
                ClearRelay(number);
            }

            return;
        }

        // In this branch the label becomes the short name, and the existing Comment value is
        // passed as the long name.
        SetRelay(number, text, existing?.Comment ?? "");
        var saved = FindRelay(number);
        if (saved != null && !saved.HasText)
        {
            ClearRelay(number);
        }
    }

    /// <summary>
    /// If an existing entry has a blank short name, the label goes to the long name. Otherwise,
    /// including when no entry exists yet, it becomes the short name.
    /// </summary>
    public void SetRegisterLabel(int number, string label)
    {
        var existing = FindRegister(number);
        var text = SanitizeField(label);

        if (existing != null && string.IsNullOrWhiteSpace(existing.ShortName))
        {
            SetRegister(number, "", text);
        }
        else
        {
            SetRegister(number, text, existing?.LongName ?? "");
        }

        var saved = FindRegister(number);
        if (saved != null && !saved.HasText)
        {
            // An empty label removes the register entry.
            Registers.Remove(number);
        }
    }

    /// <summary>
    /// Relays without a short name that are not user IO keep their label in the comment field.
    /// </summary>
    private static bool StoresLabelInNamComment(int number, NameEntry? existing)
    {
        // A relay that already has a short name always keeps its label there.
        if (existing != null && !string.IsNullOrWhiteSpace(existing.ShortName))
        {
            return false;
        }

        // A relay number that cannot be mapped to a section is treated as non-user IO.
        if (!IoNameDatDocument.TryMapRelay(number, out var section, out _))
        {
            return true;
        }

        return !IoNameDatDocument.IsUserIo(section);
    }

    /// <summary>
    /// A whitespace-only left value falls through to the right one.
    /// </summary>
    private static string FirstText(string left, string right)
        => string.IsNullOrWhiteSpace(left) ? right ?? "" : left;

    public string CommentFor(Operand? operand) => operand?.Kind switch
    {
        null => "",
        OperandKind.Relay or OperandKind.WordRelay => RelayComment(operand.Value),
        OperandKind.Register => RegisterComment(operand.Value),
        _ => ""
    };

    /// <summary>Strips comma and newlines so values stay valid in NAM/CIO text files.</summary>
    public static string SanitizeField(string? name)
    {
        if (name == null)
        {
            return "";
        }

        // Only commas, CR and LF are removed. For example, "A,B\r\n" becomes "AB".
        return name
            .Replace(",", "")
            .Replace("\r", "")
            .Replace("\n", "");
    }

    /// <summary>
    /// Replaces any existing entry wholesale and sanitizes both fields.
    /// </summary>
    public void SetRelay(int number, string shortName, string longName)
    {
        Relays[number] = new NameEntry
        {
            ShortName = SanitizeField(shortName),
            LongName = SanitizeField(longName),
        };
    }

    public void ClearRelay(int number) => Relays.Remove(number);

    /// <summary>
    /// Stores the strings as passed. SetRegisterLabel sanitizes its text before calling here.
    /// </summary>
    public void SetRegister(int number, string shortName, string longName)
    {
        Registers[number] = new NameEntry
        {
            ShortName = shortName,
            LongName = longName,
        };
    }

    /// <summary>
    /// Entries stored without text, such as empty ones from SetRelay, are not counted.
    /// </summary>
    public int NamedRelayCount => Relays.Values.Count(e => e.HasText);

    /// <summary>Copies names from another table into this table.</summary>
    public int MergeFrom(NameTable catalog, bool onlyFillEmpty = true)
    {
        // Counts relays and registers written. Catalog entries without text are skipped, so a
        // merge never blanks a name. With onlyFillEmpty false, every named catalog entry
        // overwrites this table's entry.
        var applied = 0;
        foreach (var (number, entry) in catalog.Relays)
        {
            if (!entry.HasText)
            {
                continue;
            }

            if (onlyFillEmpty && Relays.TryGetValue(number, out var existing) && existing.HasText)
            {
                continue;
            }

            SetRelay(number, entry.ShortName, entry.LongName);
            applied++;
        }

        foreach (var (number, entry) in catalog.Registers)
        {
            if (!entry.HasText)
            {
                continue;
            }

            if (onlyFillEmpty && Registers.TryGetValue(number, out var existing) && existing.HasText)
            {
                continue;
            }

            SetRegister(number, entry.ShortName, entry.LongName);
            applied++;
        }

        if (string.IsNullOrWhiteSpace(Type) && !string.IsNullOrWhiteSpace(catalog.Type))
        {
            Type = catalog.Type;
        }

        return applied;
    }

    /// <summary>Replaces relay names while keeping user-defined IO.</summary>
    public int MergeNonUserIoFrom(NameTable catalog)
    {
        // Overwrites existing names whether or not they have text. Only relays that map to a user
        // IO section are kept. Registers and Type are left untouched.
        var applied = 0;
        foreach (var (number, entry) in catalog.Relays)
        {
            if (!entry.HasText)
            {
                continue;
            }

            if (IoNameDatDocument.TryMapRelay(number, out var section, out _)
                && IoNameDatDocument.IsUserIo(section))
            {
                continue;
            }

            SetRelay(number, entry.ShortName, entry.LongName);
            applied++;
        }

        return applied;
    }

    /// <summary>
    /// RelayGroupStarts is copied by value, and each entry is replaced by its own Clone.
    /// </summary>
    public NameTable Clone()
    {
        var copy = new NameTable
        {
            Type = Type,
            SourceEncoding = SourceEncoding,
        };
        copy.RelayGroupStarts.AddRange(RelayGroupStarts);
        foreach (var (number, entry) in Relays)
        {
            copy.Relays[number] = entry.Clone();
        }

        foreach (var (number, entry) in Registers)
        {
            copy.Registers[number] = entry.Clone();
        }

        return copy;
    }
}
