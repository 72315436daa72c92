/*
 * Shows a modal with a title, an optional message and up to three buttons, and gives the caller a
 * task that completes with the button that was clicked. ShowAsync stores the texts, opens the
 * dialog, creates a new TaskCompletionSource and asks for a render. Each button's click handler
 * calls Resolve, which closes the dialog, clears the pending source and completes the caller's
 * task.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.AgentOS.Blazor.Components.Shared;

/// <summary>
/// The value the task from ShowAsync completes with; Cancel comes from the cancel button.
/// </summary>
public enum ConfirmDialogResult
{
    Cancel,
    Primary,
    Secondary
}

public class ConfirmDialog : ComponentBase
{
    private bool _isOpen;
    private string _title = string.Empty;
    private string _message = string.Empty;
    private string _primaryText = "OK";
    private string? _secondaryText;
    private string _cancelText = "Cancel";
    private bool _primaryIsDestructive;
    /// <summary>
    /// Backs the task returned by ShowAsync; null when no answer is pending.
    /// </summary>
    private TaskCompletionSource<ConfirmDialogResult>? _tcs;

    /// <summary>
    /// While closed nothing is rendered; when open the buttons appear in the order secondary (if
    /// any), cancel, then primary.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!_isOpen) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "modal-overlay");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "modal-panel");

        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "modal-title");
        b.AddContent(6, _title);
        b.CloseElement();

        if (!string.IsNullOrEmpty(_message))
        {
            b.OpenElement(7, "div");
            b.AddAttribute(8, "class", "modal-message");
            b.AddContent(9, _message);
            b.CloseElement();
        }

        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "modal-actions");

        if (_secondaryText is not null)
        {
            b.OpenElement(12, "button");
            b.AddAttribute(13, "class", "btn btn-secondary");
            // The callback's receiver is this component, so Blazor re-renders it after Resolve
            // runs, and because _isOpen is then false the dialog disappears.
            b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolve(ConfirmDialogResult.Secondary)));
            b.AddContent(15, _secondaryText);
            b.CloseElement();
        }

        b.OpenElement(16, "button");
        b.AddAttribute(17, "class", "btn btn-secondary");
        b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolve(ConfirmDialogResult.Cancel)));
        b.AddContent(19, _cancelText);
        b.CloseElement();

        b.AddMarkupContent(20, "\n                ");

        b.OpenElement(21, "button");
        // For example, a destructive primary button gets the class "btn btn-destructive" and an
        // ordinary one gets "btn btn-primary".
        b.AddAttribute(22, "class", "btn " + (_primaryIsDestructive ? "btn-destructive" : "btn-primary"));
        b.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Resolve(ConfirmDialogResult.Primary)));
        b.AddContent(24, _primaryText);
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    public Task<ConfirmDialogResult> ShowAsync(
        string title,
        string message,
        string primaryText,
        string? secondaryText = null,
        string cancelText = "Cancel",
        bool primaryIsDestructive = false)
    {
        _title = title;
        _message = message;
        _primaryText = primaryText;
        _secondaryText = secondaryText;
        _cancelText = cancelText;
        _primaryIsDestructive = primaryIsDestructive;
        _isOpen = true;
        // A fresh source for each call, so every caller gets its own task.
        _tcs = new TaskCompletionSource<ConfirmDialogResult>();
        // ShowAsync is called from outside this component's own event handlers, so a render must
        // be requested explicitly.
        StateHasChanged();
        return _tcs.Task;
    }

    /// <summary>
    /// The field is cleared before SetResult, so a continuation that runs inline and opens a new
    /// dialog keeps its new source; a click with nothing pending completes nothing.
    /// </summary>
    private void Resolve(ConfirmDialogResult result)
    {
        _isOpen = false;
        var tcs = _tcs;
        _tcs = null;
        tcs?.SetResult(result);
    }
}
