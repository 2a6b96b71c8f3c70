using System.Linq;

namespace LadderEditor.Core.Models;

/// <summary>
/// Holds one relay's label: a short name plus a long name, which the legacy views call Comment.
/// </summary>
public sealed class NameEntry
{
    public string ShortName { get; set; } = "";
    public string LongName { get; set; } = "";

    /// <summary>
    /// Legacy single-string view: the displayed name is the short name.
    /// </summary>
    public string Name => ShortName;
    public string Comment => LongName;
    public string Display => ShortName ?? "";
    /// <summary>
    /// A comment alone counts as text. IoNameMirror relies on this so it never overwrites a relay
    /// that has only a comment.
    /// </summary>
    public bool HasText => !string.IsNullOrWhiteSpace(ShortName) || !string.IsNullOrWhiteSpace(LongName);

    public NameEntry Clone() => new() { ShortName = ShortName, LongName = LongName };
    public bool Equals(NameEntry? other) => other is not null && ShortName == other.ShortName && LongName == other.LongName;
}
/// <summary>
/// An in-memory IO name file: one list of names per section, where list index i is point i + 1.
/// </summary>
public sealed class IoNameDatDocument
{
    public const int DefaultNamesPerLine = 4;
    /// <summary>Points per GP section in a new table.</summary>
    public const int DefaultPointCount = 2048;

    /// <summary>
    /// This equals 999 words × 8 bits, the number of points in one area.
    /// </summary>
    public const int AuxPointCount = 7992;
    public const int MaxNameLength = 16;
    public string Header { get; set; } = "/IONAME";
    public int NamesPerLine { get; set; } = DefaultNamesPerLine;
    public List<string> In { get; } = [];
    public List<string> Out { get; } = [];
    public List<string> ExIn { get; } = [];
    public List<string> ExOut { get; } = [];
    public List<string> SpecificIn { get; } = [];
    public List<string> SpecificOut { get; } = [];
    public List<string> Interface { get; } = [];
    public List<string> Aux { get; } = [];
    public List<string> Status { get; } = [];
    public string? SourcePath { get; set; }
    public System.Text.Encoding? SourceEncoding { get; set; }

    /// <summary>
    /// An unknown section falls back to the GP input list.
    /// </summary>
    public IList<string> NamesOf(IoNameDatSection section) => section switch
    {
        IoNameDatSection.Out => Out,
        IoNameDatSection.ExIn => ExIn,
        IoNameDatSection.ExOut => ExOut,
        IoNameDatSection.SpecificIn => SpecificIn,
        IoNameDatSection.SpecificOut => SpecificOut,
        IoNameDatSection.Interface => Interface,
        IoNameDatSection.Aux => Aux,
        IoNameDatSection.Status => Status,
        _ => In,
    };

    /// <summary>
    /// Commas and line breaks are removed first, because they would break the comma-separated line
    /// layout. Truncation to 16 characters happens after that removal.
    /// </summary>
    public static string SanitizeName(string? name)
    {
        if (name is null)
        {
            return "";
        }

        var cleaned = name.Replace(",", "").Replace("\r", "").Replace("\n", "");
        return cleaned.Length > MaxNameLength ? cleaned[..MaxNameLength] : cleaned;
    }

    /// <summary>
    /// Points outside the list, including 0 and negatives, read as blank instead of throwing.
    /// </summary>
    public string GetName(IoNameDatSection section, int point)
    {
        var slots = NamesOf(section);
        var index = point - 1;
        return index >= 0 && index < slots.Count ? slots[index] : "";
    }

    /// <summary>
    /// Setting a point past the end pads the section with blanks, so the list index always equals
    /// point - 1.
    /// </summary>
    public void SetName(IoNameDatSection section, int point, string name)
    {
        if (point < 1)
        {
            return;
        }

        var slots = NamesOf(section);
        while (slots.Count < point)
        {
            slots.Add("");
        }

        slots[point - 1] = SanitizeName(name);
    }

    /// <summary>Pads a section with blank points up to <paramref name="count"/>.</summary>
    public void EnsurePoints(IoNameDatSection section, int count)
    {
        var list = NamesOf(section);
        while (list.Count < count)
        {
            list.Add("");
        }
    }

    /// <summary>True when the header marks an extended table, which also lists external
    /// input/output points.</summary>
    public bool IsExFile => Header.Contains("EX", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An empty table with blank GP input and output points.
    /// </summary>
    public static IoNameDatDocument CreateEmpty(int pointCount = DefaultPointCount)
    {
        var document = new IoNameDatDocument();
        document.EnsurePoints(IoNameDatSection.In, pointCount);
        document.EnsurePoints(IoNameDatSection.Out, pointCount);
        return document;
    }

    /// <summary>
    /// Relay area prefix of a section.
    /// </summary>
    public static int AreaOf(IoNameDatSection section) => section switch
    {
        IoNameDatSection.In => 0,
        IoNameDatSection.Out => 1,
        IoNameDatSection.ExIn => 2,
        IoNameDatSection.ExOut => 3,
        IoNameDatSection.SpecificIn => 4,
        IoNameDatSection.SpecificOut => 5,
        IoNameDatSection.Interface => 6,
        IoNameDatSection.Aux => 7,
        IoNameDatSection.Status => 8,
        _ => 0,
    };
    /// <summary>GP bit areas have an external-I/O mirror on the same word/bit address.</summary>
    public static bool MirrorsToUserExternal(IoNameDatSection section)
        => section is IoNameDatSection.In or IoNameDatSection.Out;

    /// <summary>Sections that are user-named IO (GP inputs and outputs).</summary>
    public static bool IsUserIo(IoNameDatSection section)
        => section is IoNameDatSection.In or IoNameDatSection.Out;

    public bool IsDatSection(IoNameDatSection section) => IsUserIo(section) || (IsExFile && section is IoNameDatSection.ExIn or IoNameDatSection.ExOut);

    public static string PointPrefix(IoNameDatSection section) => section switch
    {
        IoNameDatSection.Out => "OT",
        IoNameDatSection.ExIn => "EXIN",
        IoNameDatSection.ExOut => "EXOUT",
        IoNameDatSection.SpecificIn => "SI",
        IoNameDatSection.SpecificOut => "SO",
        IoNameDatSection.Interface => "IF",
        IoNameDatSection.Aux => "AUX",
        IoNameDatSection.Status => "ST",
        _ => "IN",
    };

    public static string TabHeader(IoNameDatSection section) => section switch
    {
        IoNameDatSection.Out => "GP OUT",
        IoNameDatSection.ExIn => "External In",
        IoNameDatSection.ExOut => "External Out",
        IoNameDatSection.SpecificIn => "Specific In",
        IoNameDatSection.SpecificOut => "Specific Out",
        IoNameDatSection.Interface => "Interface",
        IoNameDatSection.Aux => "Aux #7xxxx",
        IoNameDatSection.Status => "Status",
        _ => "GP IN",
    };

    /// <summary>
    /// A GP relay plus 20020 is its external-I/O mirror: area +2 and word +2, with the same bit.
    /// For example, GP input relay 10 (point 1) mirrors to 20030, which is external input point 17.
    /// </summary>
    public const int UserExternalOffset = 20020;

    /// <summary>
    /// Maps a bit relay (#0xxxx–#8xxxx) to its IO_NAME.DAT section and 1‑based point.
    /// External-I/O relays that mirror a GP point (<see cref="UserExternalOffset"/> above it)
    /// map to that GP point; other areas map by area prefix.
    /// </summary>
    public static bool TryMapRelay(int relay, out IoNameDatSection section, out int point)
    {
        section = IoNameDatSection.In;
        point = 0;
        // The point is already filled here, so every later branch only needs to choose the
        // section.
        if (!IoClass.TryRelayToPoint(relay, out var areaIndex, out point))
        {
            return false;
        }

        if (areaIndex == 0)
        {
            section = IoNameDatSection.In;
            return true;
        }

        if (areaIndex == 1)
        {
            section = IoNameDatSection.Out;
            return true;
        }

        if (areaIndex == (int)IoNameDatSection.ExIn
            && IoClass.TryRelayToPoint(relay - UserExternalOffset, out var internalArea, out var internalPoint)
            && internalArea == 0)
        {
            point = internalPoint;
            return true;
        }

        if (areaIndex == (int)IoNameDatSection.ExOut
            && IoClass.TryRelayToPoint(relay - UserExternalOffset, out internalArea, out internalPoint)
            && internalArea == 1)
        {
            section = IoNameDatSection.Out;
            point = internalPoint;
            return true;
        }

        section = areaIndex switch
        {
            2 => IoNameDatSection.ExIn,
            3 => IoNameDatSection.ExOut,
            4 => IoNameDatSection.SpecificIn,
            5 => IoNameDatSection.SpecificOut,
            6 => IoNameDatSection.Interface,
            7 => IoNameDatSection.Aux,
            8 => IoNameDatSection.Status,
            _ => IoNameDatSection.In,
        };
        // Area 9 gets the In section as a placeholder but returns false, so callers must check the
        // result.
        return areaIndex is >= 2 and <= 8;
    }

    /// <summary>
    /// Maps a bit relay to its section by area prefix alone, without the external-I/O mirror.
    /// </summary>
    public static bool TryMapNamRelay(int relay, out IoNameDatSection section, out int point)
    {
        section = IoNameDatSection.In;
        point = 0;
        if (!IoClass.TryRelayToPoint(relay, out var areaIndex, out point))
        {
            return false;
        }

        section = areaIndex switch
        {
            0 => IoNameDatSection.In,
            1 => IoNameDatSection.Out,
            2 => IoNameDatSection.ExIn,
            3 => IoNameDatSection.ExOut,
            4 => IoNameDatSection.SpecificIn,
            5 => IoNameDatSection.SpecificOut,
            6 => IoNameDatSection.Interface,
            7 => IoNameDatSection.Aux,
            8 => IoNameDatSection.Status,
            _ => IoNameDatSection.In,
        };
        return areaIndex is >= 0 and <= 8;
    }

    /// <summary>
    /// Merges this (possibly edited) IO_NAME.DAT document into an existing
    /// <see cref="NameTable"/>. Named points get their label (comments kept), GP points are
    /// mirrored to their external-I/O relay (+<see cref="UserExternalOffset"/>), and points
    /// that lost their name since <paramref name="previous"/> are cleared. System sections are
    /// only touched when <paramref name="includeSystem"/> is set. Returns the number of names
    /// the file owns.
    /// </summary>
    public int ApplyEditsTo(NameTable names, IoNameDatDocument previous, bool includeSystem = false)
    {
        ApplyUserIo(names);
        if (includeSystem)
        {
            ApplySystemIo(names);
        }

        // Clearing keeps any comment on the relay. It deletes the entry only when nothing else is
        // left on it.
        RemoveEmptiedNames(names, previous, includeSystem);
        return DatNamedCount;
    }

    /// <summary>
    /// Applies only user-owned IO.
    /// </summary>
    public int ApplyUserIoTo(NameTable names, IoNameDatDocument previous) => ApplyEditsTo(names, previous, false);

    /// <summary>
    /// Builds a new name table from this document; system sections are included when
    /// <paramref name="includeSystem"/> is set.
    /// </summary>
    public NameTable ToNameTable(bool includeSystem = true)
    {
        // Without a source path, the table is typed with the default file name.
        var names = new NameTable
        {
            Type = string.IsNullOrWhiteSpace(SourcePath) ? "IONAME.DAT" : Path.GetFileName(SourcePath),
            SourceEncoding = SourceEncoding,
        };
        ApplyUserIo(names);
        if (includeSystem)
        {
            ApplySystemIo(names);
        }

        return names;
    }

    /// <summary>Applies every section of the document.</summary>
    public void ApplyTo(NameTable names) { ApplyUserIo(names); ApplySystemIo(names); }

    public void RemoveEmptiedNames(NameTable names, IoNameDatDocument previous, bool includeSystem = false)
    {
        // GP sections also clear their external mirror relay, matching what ApplySection wrote for
        // them.
        ClearEmptied(names, previous.In, In, 0, mirror: true);
        ClearEmptied(names, previous.Out, Out, 1, mirror: true);
        // External sections are cleared when the file itself holds them, even if system sections
        // are excluded.
        if (includeSystem || IsExFile)
        {
            ClearEmptied(names, previous.ExIn, ExIn, 2, mirror: false);
            ClearEmptied(names, previous.ExOut, ExOut, 3, mirror: false);
        }
        // The remaining sections are system-owned and are left untouched unless they were
        // explicitly included.
        if (!includeSystem)
        {
            return;
        }
        ClearEmptied(names, previous.SpecificIn, SpecificIn, 4, mirror: false);
        ClearEmptied(names, previous.SpecificOut, SpecificOut, 5, mirror: false);
        ClearEmptied(names, previous.Interface, Interface, 6, mirror: false);
        ClearEmptied(names, previous.Aux, Aux, 7, mirror: false);
        ClearEmptied(names, previous.Status, Status, 8, mirror: false);
    }

    /// <summary>System-table changes that would require ownership of an existing IO_NAME.DAT file.</summary>
    public bool HasSystemEdits(IoNameDatDocument previous)
    {
        // For a non-extended file, external I/O is system data, so changes to it count as system
        // edits. In an extended file, those changes count as user edits instead.
        if (!IsExFile && (!SameSlots(previous.ExIn, ExIn) || !SameSlots(previous.ExOut, ExOut)))
        {
            return true;
        }
        return
        !SameSlots(previous.SpecificIn, SpecificIn)
        || !SameSlots(previous.SpecificOut, SpecificOut)
        || !SameSlots(previous.Interface, Interface)
        || !SameSlots(previous.Aux, Aux)
        || !SameSlots(previous.Status, Status);
    }


    /// <summary>
    /// Applies the GP IO sections (mirrored to their external-I/O relays) and, for an
    /// extended file, the external input/output sections.
    /// </summary>
    private void ApplyUserIo(NameTable names)
    {
        ApplySection(names, In, 0, mirror: true);
        ApplySection(names, Out, 1, mirror: true);

        if (IsExFile)
        {
            ApplySection(names, ExIn, 2, mirror: false);
            ApplySection(names, ExOut, 3, mirror: false);
        }
    }

    private void ApplySystemIo(NameTable names)
    {

        ApplySection(names, ExIn, 2, mirror: false);
        ApplySection(names, ExOut, 3, mirror: false);
        ApplySection(names, SpecificIn, 4, mirror: false);
        ApplySection(names, SpecificOut, 5, mirror: false);
        ApplySection(names, Interface, 6, mirror: false);
        ApplySection(names, Aux, 7, mirror: false);
        ApplySection(names, Status, 8, mirror: false);
    }

    /// <summary>
    /// This is an ordinal, slot-by-slot comparison. A difference in length alone counts as a
    /// change.
    /// </summary>
    private static bool SameSlots(List<string> left, List<string> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }
        for (var index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index], right[index], StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Import: builds a document whose GP sections (<paramref name="pointCount"/> points each)
    /// are filled from the symbol table.
    /// </summary>
    public static IoNameDatDocument FromNameTable(NameTable names, int pointCount = DefaultPointCount)
    {
        var document = new IoNameDatDocument();
        document.EnsurePoints(IoNameDatSection.In, pointCount);
        document.EnsurePoints(IoNameDatSection.Out, pointCount);
        document.SyncUserIoFromNameTable(names);

        return document;
    }

    /// <summary>
    /// Refreshes this document's GP IO slots (and, for an extended file, the external IO
    /// slots) from a symbol table: each point takes its own relay's label, and GP points
    /// fall back to their external-I/O mirror relay. Other sections are untouched.
    /// </summary>
    public void SyncUserIoFromNameTable(NameTable names)
    {
        // Empty sections are padded to the default size first. Otherwise the sync loop would have
        // no slots to fill.
        if (In.Count == 0) { EnsurePoints(IoNameDatSection.In, DefaultPointCount); }
        if (Out.Count == 0) { EnsurePoints(IoNameDatSection.Out, DefaultPointCount); }
        SyncSection(In, 0, names);
        SyncSection(Out, 1, names);
        if (!IsExFile)
        {
            return;
        }
        if (ExIn.Count == 0) { EnsurePoints(IoNameDatSection.ExIn, DefaultPointCount); }
        if (ExOut.Count == 0) { EnsurePoints(IoNameDatSection.ExOut, DefaultPointCount); }
        SyncSection(ExIn, 2, names);
        SyncSection(ExOut, 3, names);
    }

    private static void SyncSection(List<string> slots, int area, NameTable names)
    {
        for (var index = 0; index < slots.Count; index++)
        {
            var relay = IoClass.PointToRelay(area, index + 1);
            if (relay < 0)
            {
                slots[index] = "";
                continue;
            }
            var display = names.RelayLabelForDat(relay);
            // Only GP points fall back to their mirror relay. This lets a name set on the external
            // relay fill the GP slot.
            if (!HasName(display) && area <= 1)
            {
                display = names.RelayLabelForDat(relay + UserExternalOffset);
            }
            // A blank result overwrites the slot, so a point whose relay lost its label becomes
            // blank in the file too.
            slots[index] = SanitizeName(display);
        }
    }

    /// <summary>
    /// Seeds this document's name slots from a symbol table: every named relay that maps to
    /// a section this file owns lands at its IO_NAME.DAT point.
    /// <paramref name="onlyFillEmpty"/> keeps names already present in the document.
    /// </summary>
    public void MergeFromNameTable(NameTable names, bool onlyFillEmpty = true)
    {
        foreach (var (relay, entry) in names.Relays)
        {
            var label = entry.Name;
            // TryMapRelay folds mirror relays onto their GP point. As a result, a label on either
            // relay can seed the same slot.
            if (!HasName(label) || !TryMapRelay(relay, out var section, out var point) || !IsDatSection(section))
            {
                continue;
            }
            // By default, the first name found for a slot wins. Later relays that map to the same
            // point are skipped, and the enumeration order of the table decides which relay comes
            // first.
            if (onlyFillEmpty && HasName(GetName(section, point)))
            {
                continue;
            }
            SetName(section, point, label);
        }
    }

    /// <summary>
    /// The section lists are new, but they hold the same strings. Since strings are immutable,
    /// editing the copy never changes the original.
    /// </summary>
    public IoNameDatDocument Clone()
    {
        var copy = new IoNameDatDocument
        {
            Header = Header,
            NamesPerLine = NamesPerLine,
            SourcePath = SourcePath,
            SourceEncoding = SourceEncoding,
        };
        copy.In.AddRange(In);
        copy.Out.AddRange(Out);
        copy.ExIn.AddRange(ExIn);
        copy.ExOut.AddRange(ExOut);
        copy.SpecificIn.AddRange(SpecificIn);
        copy.SpecificOut.AddRange(SpecificOut);
        copy.Interface.AddRange(Interface);
        copy.Aux.AddRange(Aux);
        copy.Status.AddRange(Status);
        return copy;
    }

    public int NamedCount => In.Count(HasName) + Out.Count(HasName) + ExIn.Count(HasName) + ExOut.Count(HasName) +
        SpecificIn.Count(HasName) + SpecificOut.Count(HasName) + Interface.Count(HasName) + Aux.Count(HasName) + Status.Count(HasName);

    /// <summary>
    /// Names the user owns in IO_NAME.DAT.
    /// </summary>
    public int DatNamedCount => In.Count(HasName) + Out.Count(HasName)
        + (IsExFile ? ExIn.Count(HasName) + ExOut.Count(HasName) : 0);

    /// <summary>
    /// Whitespace-only names count as blank everywhere, so they are never written to the table.
    /// </summary>
    public static bool HasName(string? name) => !string.IsNullOrWhiteSpace(name);

    private static void ApplySection(NameTable names, List<string> slots, int area, bool mirror)
    {
        for (var index = 0; index < slots.Count; index++)
        {
            var label = slots[index];
            // Blank slots are skipped here. Removing names is left to ClearEmptied, which compares
            // the slot against the previous document.
            if (!HasName(label))
            {
                continue;
            }
            var relay = IoClass.PointToRelay(area, index + 1);
            SetOrClear(names, relay, label);
            if (mirror)
            {
                // GP points also write their external-I/O mirror relay, so both relays carry the
                // same label.
                SetOrClear(names, relay + UserExternalOffset, label);
            }
        }
    }

    /// <summary>Removes entries for points that had a name before the edit and lost it.</summary>
    private static void ClearEmptied(NameTable names, List<string> previous, List<string> current, int area, bool mirror)
    {
        // Iterating to the longer list means a point that exists only in the previous document is
        // treated as emptied.
        var count = Math.Max(previous.Count, current.Count);
        for (var index = 0; index < count; index++)
        {
            var before = index < previous.Count ? previous[index] : "";
            var after = index < current.Count ? current[index] : "";
            if (!HasName(before) || HasName(after))
            {
                continue;
            }
            var relay = IoClass.PointToRelay(area, index + 1);
            if (relay < 0)
            {
                continue;
            }
            ClearNameKeepComment(names, relay);
            if (mirror)
            {
                ClearNameKeepComment(names, relay + UserExternalOffset);
            }
        }
    }

    private static void SetOrClear(NameTable names, int relay, string? label)
    {
        if (relay < 0)
        {
            return;
        }
        // The existing comment is read before writing, so setting a label never drops the long
        // text.
        var comment = names.FindRelay(relay)?.Comment ?? "";
        if (!HasName(label))
        {
            ClearNameKeepComment(names, relay);
            return;
        }
        names.SetRelay(relay, SanitizeName(label), comment);
    }

    private static void ClearNameKeepComment(NameTable names, int relay)
    {
        var existing = names.FindRelay(relay);
        if (existing is null)
        {
            return;
        }
        if (HasName(existing.Comment))
        {
            names.SetRelay(relay, "", existing.Comment);
        }
        else
        {
            names.Relays.Remove(relay);
        }
    }
}
