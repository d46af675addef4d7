/*
 * Defines the per-task session for running tasks independently, plus two private helpers. A lease
 * gives back one slot of a shared semaphore when disposed. A JS runtime answers every call with
 * the default value of the requested type and runs no script.
 */
using System.Security.Cryptography;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    public sealed class IndependentTaskSession
    {
        public required IndependentTaskRecord Record { get; init; }
        public required MindMapStateService Runtime { get; init; }
        public required string Workspace { get; init; }
        public string Notice { get; internal set; } = "";
        public Task Completion { get; internal set; } = Task.CompletedTask;
        /// <summary>
        /// This semaphore has a single slot, so only one holder enters at a time; unlike a lock, it
        /// can be awaited and held across awaits.
        /// </summary>
        internal readonly SemaphoreSlim JournalGate = new(1, 1);
        internal string? LastSaved;
        internal bool RestoredReadOnly;
        internal bool ScheduleArmed;
        internal bool ScheduleBlocked;
        internal string? ScheduleFingerprint;
        internal DateTimeOffset ScheduleLastObserved;
        public bool Loading { get; internal set; }
    }

    /// <summary>
    /// The caller must already hold a slot. Each call to Dispose releases one more slot on the
    /// semaphore.
    /// </summary>
    private sealed class IndependentRunLease(SemaphoreSlim slots) : IDisposable
    {
        private SemaphoreSlim _slots = slots;
        public void Dispose() => _slots.Release();
    }

    private sealed class IndependentTaskJs : IJSRuntime
    {
        /// <summary>
        /// default(T) is null for reference types and zero or false for value types, and nothing
        /// reaches a browser.
        /// </summary>
        public ValueTask<T> InvokeAsync<T>(string id, object?[]? args)
            => ValueTask.FromResult(default(T)!);
        public ValueTask<T> InvokeAsync<T>(string id, CancellationToken ct, object?[]? args)
        {
            // A token that is already cancelled throws OperationCanceledException here instead of
            // yielding the default result.
            ct.ThrowIfCancellationRequested();
            return ValueTask.FromResult(default(T)!);
        }
    }
}
