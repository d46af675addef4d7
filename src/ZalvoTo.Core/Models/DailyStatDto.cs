/*
 * Immutable record pairing a calendar date with a single integer count.
 */
using System;

namespace ZalvoTo.Core.Models;

public record DailyStatDto(DateOnly Date, int Count);
