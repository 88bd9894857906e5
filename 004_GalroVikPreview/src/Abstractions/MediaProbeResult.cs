/*
 * Immutable probe result for a media file, holding an optional duration and an optional codec
 * summary.
 */
namespace GalroVik.Preview.Abstractions;

using System;

public sealed record MediaProbeResult(TimeSpan? Duration, string? CodecSummary);
