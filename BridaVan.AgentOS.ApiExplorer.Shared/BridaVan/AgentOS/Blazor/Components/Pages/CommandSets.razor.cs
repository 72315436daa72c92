/*
 * Loads the command-set library from the session state and shows, for each saved set, the commands
 * the active target lacks. It also builds a draft set from the active target's capability and
 * command selections, with the parameter values read from a CommandParameterInputs child. Saving
 * writes the draft under the trimmed name, then reloads the library and the session's presets.
 * Deleting goes through a confirmation dialog first. The load, save and delete steps run through
 * Toasts.RunBusyAsync, whose callback sets m_isBusy, and in-app navigation is refused while that
 * flag is set. State.Changed is subscribed on initialization and removed again in Dispose.
 */
using BridaVan.AgentOS.Automation;
using BridaVan.AgentOS.Blazor.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace BridaVan.AgentOS.Blazor.Components.Pages;

/// <summary>
/// The command-set library: lists the saved sets with the commands the active target lacks, deletes
/// one, and composes a new one from the active target's commands.
/// </summary>
public partial class CommandSets : ComponentBase, IDisposable
{
    /// <summary>
    /// Replaced as a whole by ReloadLibraryAsync after each load, save and delete, and stays Empty
    /// until the first load finishes.
    /// </summary>
    private CommandSetLibrary m_library = CommandSetLibrary.Empty;
    /// <summary>
    /// Commands collected by AddCommand. They are copied into the saved set, and the list is
    /// cleared only after a save has fully succeeded.
    /// </summary>
    private readonly List<PredefinedCommandDefinition> m_draft = [];
    private string m_name = string.Empty;
    /// <summary>
    /// The label is kept apart from m_capability so the capability can be looked up again when the
    /// active target's capability list is replaced.
    /// </summary>
    private string m_capabilityLabel = string.Empty;
    private ICapabilityDescription? m_capability;
    private ICommandDescription? m_command;
    private CommandParameterInputs? m_paramInputs;
    private ConfirmDialog? m_confirmDialog;
    /// <summary>
    /// Set and reset through the RunBusyAsync callback and read by OnBeforeInternalNavigationAsync.
    /// </summary>
    private bool m_isBusy;

    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnStateChanged;
        await Toasts.RunBusyAsync(b => m_isBusy = b, "Load command sets", ReloadLibraryAsync);
    }

    private void OnStateChanged()
    {
        // The active target may have changed, so the chosen capability and command are looked up again.
        m_capability = State.ActiveTargetCapabilities.FirstOrDefault(c => c.Label == m_capabilityLabel);
        // The lambda reads m_command before the assignment completes, so it matches the previous
        // command's name. A command of the same name survives a refresh, and otherwise the
        // selection becomes null.
        m_command = m_capability?.Commands.Values.FirstOrDefault(c => c.Name == m_command?.Name);
        // Re-rendering is marshalled through InvokeAsync because Changed may be raised outside the
        // renderer's context.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task ReloadLibraryAsync() => m_library = await State.LoadCommandSetLibraryAsync();

    /// <summary>
    /// Computed again on every call against the current active target, so the result follows target
    /// switches without any caching.
    /// </summary>
    private IReadOnlyList<string> MissingCommands(PredefinedCommandSetDefinition set) =>
        CommandSetDiagnostics.GetMissingCommands(set.Commands.Select(c => c.CommandName), State.ActiveTargetCapabilities);

    private void OnCapabilityChanged(ChangeEventArgs e)
    {
        m_capabilityLabel = e.Value?.ToString() ?? string.Empty;
        m_capability = State.ActiveTargetCapabilities.FirstOrDefault(c => c.Label == m_capabilityLabel);
        // The previous command belonged to the old capability, so it is dropped rather than
        // matched by name.
        m_command = null;
    }

    /// <summary>
    /// With no capability chosen, m_command becomes null and AddCommand does nothing.
    /// </summary>
    private void OnCommandChanged(ChangeEventArgs e) =>
        m_command = m_capability?.Commands.Values.FirstOrDefault(c => c.Name == e.Value?.ToString());

    /// <summary>Adds the chosen command with the values typed; a value that does not convert is an error notice.</summary>
    private void AddCommand()
    {
        // Without a command or the parameter input component there is nothing to add, so the call
        // returns silently.
        if (m_command == null || m_paramInputs == null)
        {
            return;
        }

        try
        {
            // Values are keyed by parameter name. If BuildParameterValues throws, or two
            // parameters share a name and ToDictionary throws, nothing is added and the error
            // shows as a notice.
            m_draft.Add(new PredefinedCommandDefinition
            {
                CommandName = m_command.Name,
                ParameterValues = m_paramInputs.BuildParameterValues()
                    .ToDictionary(kv => kv.Key.Name, kv => PredefinedCommandSetBuilder.WrapParameterElement(kv.Value)),
            });
        }
        catch (Exception ex)
        {
            Toasts.Show($"Parameter error: {ex.Message}", NoticeKind.Error);
        }
    }

    private Task SaveAsync()
        => Toasts.RunBusyAsync(b => m_isBusy = b, "Save", async () =>
        {
            // The trimmed name serves both as the library key and as the stored set's Name.
            var name = m_name.Trim();
            // The spread copies the draft into a new list, so clearing m_draft afterwards leaves
            // the saved set intact.
            await m_library.SaveAsync(name, new PredefinedCommandSetDefinition { Name = name, Commands = [.. m_draft] });
            await ReloadLibraryAsync();
            // Presets are refreshed so the session's preset list reflects the new set against the
            // active target.
            await State.RefreshPresetsAsync();
            Toasts.Show($"Saved command set '{name}'.", NoticeKind.Success);
            // Reached only when every step above succeeded. After a failed save, the draft and
            // name stay as they were for another try.
            m_draft.Clear();
            m_name = string.Empty;
        });

    private async Task ConfirmDeleteAsync(PredefinedCommandSetDefinition set)
    {
        // Without the dialog reference no confirmation can be asked, so nothing is deleted.
        if (m_confirmDialog == null)
        {
            return;
        }

        var result = await m_confirmDialog.ShowAsync(
            "Delete command set", $"Delete '{set.Name}' from the library?", "Delete", primaryIsDestructive: true);
        // Any other dialog result leaves the library unchanged.
        if (result == ConfirmDialogResult.Primary)
        {
            await Toasts.RunBusyAsync(b => m_isBusy = b, "Delete", async () =>
            {
                await m_library.DeleteAsync(set.Name);
                await ReloadLibraryAsync();
                await State.RefreshPresetsAsync();
                Toasts.Show($"Deleted '{set.Name}'.", NoticeKind.Success);
            });
        }
    }

    private Task OnBeforeInternalNavigationAsync(LocationChangingContext context)
    {
        // Blocks in-app navigation while a load, save or delete is still running.
        if (m_isBusy)
        {
            context.PreventNavigation();
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Removes the handler so the session state no longer calls into this disposed component.
        State.Changed -= OnStateChanged;
    }
}
