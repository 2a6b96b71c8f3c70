namespace LadderEditor.Core.Versioning;

/// <summary>The three files of a cell: the CIO program, its NAM label file and IONAME.DAT.</summary>
public enum CellFileKind { Cio, Nam, Ioname }

public enum CellRefKind { Working, LastPull, LastSave, LastExport, Snapshot }

public enum DiffChangeKind { Added, Removed, Modified }
