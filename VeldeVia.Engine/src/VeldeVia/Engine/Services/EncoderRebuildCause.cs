/*
 * Bit-flag reasons for an encoder rebuild; None is 0 and causes combine, for example CaptureSize |
 * Bitrate = 20.
 */
using System;

namespace VeldeVia.Engine.Services;

[Flags]
public enum EncoderRebuildCause
{
    None = 0,
    ContextStart = 1,
    Urgent = 2,
    CaptureSize = 4,
    EncodeSize = 8,
    Bitrate = 16,
    CpuUsed = 32,
    Fps = 64,
    KeyFrameBudget = 128,
    QuantizerCeiling = 256,
    TemporalLayers = 512
}
