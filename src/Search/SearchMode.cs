namespace LadderEditor.Core.Search;

/// <summary>What <see cref="LadderSearch.Find"/> matches.</summary>
public enum SearchMode { Any, OutCoil, LineNumber }
