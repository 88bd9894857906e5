/*
 * Holds private data shapes shared by ConversionService's other parts: the outcome of a
 * LibreOffice run and of a chunk attempt, a job record with input, output and format, and mutable
 * state for one conversion call.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using OpenMcdf;
using UglyToad.PdfPig;

namespace JalmeTra.Core.Conversion;

public partial class ConversionService : IDisposable
{
    /// <summary>
    /// A readonly record struct, so results compare by value and cannot be changed after creation.
    /// </summary>
    private readonly record struct LibreOfficeChunkAttemptResult(
        List<LibreOfficeBatchItem> Remaining,
        bool RetryChunk);

    private sealed record WorksOleRecoveryJob(
        string InputPath,
        string OutputPath,
        OutputFormat Format);

    private sealed class LibreOfficeInvokeResult
    {
        public int ExitCode { get; init; }
        public bool TimedOut { get; init; }
        public long SofficeMs { get; init; }
        /// <summary>
        /// Stdout and Stderr are empty rather than null when not set.
        /// </summary>
        public string Stdout { get; init; } = "";
        public string Stderr { get; init; } = "";
        /// <summary>
        /// Unlike the output strings, StartError is nullable and stays null when not set.
        /// </summary>
        public string? StartError { get; init; }
    }

    private sealed class ConversionCallState
    {
        /// <summary>
        /// These are public mutable fields, not init-only properties, so the state can be updated
        /// in place during a call.
        /// </summary>
        public string? Error;
        public IReadOnlyList<string>? OutputPaths;
        /// <summary>
        /// By default, timing is reported as "single" mode with a chunk size of 1.
        /// </summary>
        public string TimingMode = "single";
        public int TimingChunkSize = 1;
    }
}
