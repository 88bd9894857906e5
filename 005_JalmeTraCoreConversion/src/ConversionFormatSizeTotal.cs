namespace JalmeTra.Core.Conversion;

/// <summary>Total output size in bytes for one conversion format.</summary>
public readonly record struct ConversionFormatSizeTotal(string Label, long Bytes);
