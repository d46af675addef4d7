/*
 * Immutable record pairing a calendar date with decimal revenue and a transaction count.
 */
using System;

namespace ZalvoTo.Core.Models;

public record DailyRevenueDto(DateOnly Date, decimal Revenue, int TransactionCount);
