/*
 * Keeps a lock-guarded list of toast notifications and raises Changed after each add or actual
 * removal, so listeners re-read the Toasts snapshot. Non-error toasts remove themselves after ten
 * seconds, while error toasts stay until Dismiss is called. RunBusyAsync turns a failing action
 * into an error toast.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BridaVan.AgentOS.Blazor;

public readonly record struct Toast(Guid Id, string Message, NoticeKind Kind);

public sealed class ToastService
{
    public event Action? Changed;

    public IReadOnlyList<Toast> Toasts
    {
        get
        {
            lock (m_lock)
            {
                // Returns a copy, so callers can enumerate while other threads add or remove.
                return m_toasts.ToArray();
            }
        }
    }

    public void Show(string message, NoticeKind kind = NoticeKind.Info)
    {
        var toast = new Toast(Guid.NewGuid(), message, kind);
        lock (m_lock)
        {
            m_toasts.Add(toast);
        }

        // Raised after the lock is released, so handlers reading Toasts don't run while it is
        // held.
        Changed?.Invoke();

        if (kind != NoticeKind.Error)
        {
            _ = AutoDismissAsync(toast.Id);
        }
    }

    public void Dismiss(Guid id)
    {
        bool removed;
        lock (m_lock)
        {
            // A repeated Dismiss for the same Id removes nothing and raises no Changed.
            removed = m_toasts.RemoveAll(t => t.Id == id) > 0;
        }

        if (removed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Sets <c>busy</c>, runs the action, and converts any exception into an
    /// error toast prefixed with <paramref name="failureVerb"/>.
    /// </summary>
    public async Task RunBusyAsync(Action<bool> setBusy, string failureVerb, Func<Task> action)
    {
        setBusy(true);
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // For example, failureVerb "Save" gives "Save failed: " followed by the exception
            // message.
            Show($"{failureVerb} failed: {ex.Message}", NoticeKind.Error);
        }
        finally
        {
            setBusy(false);
        }
    }

    private async Task AutoDismissAsync(Guid id)
    {
        await Task.Delay(s_autoDismissDelay).ConfigureAwait(false);
        Dismiss(id);
    }

    private readonly object m_lock = new();
    private readonly List<Toast> m_toasts = new();
    private static readonly TimeSpan s_autoDismissDelay = TimeSpan.FromSeconds(10);
}
