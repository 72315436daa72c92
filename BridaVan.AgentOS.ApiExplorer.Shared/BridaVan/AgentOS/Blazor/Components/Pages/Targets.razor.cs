/*
 * Code-behind for a page that lists the session's targets and lets the user add, remove, export
 * and import them through the shared State object. It subscribes to State.Changed when
 * initialized, removes that handler in Dispose, and re-renders on each change. Add and remove
 * share the m_isBusy flag, while export and import share m_exportImportBusy. Each of these
 * operations runs through Toasts.RunBusyAsync, which receives a setter for its flag, and internal
 * navigation is blocked while either flag is set. Exports are saved into the target setup library
 * under the target's FQDN, and the cached list of entry names is then reloaded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using BridaVan.AgentOS.Automation;
using BridaVan.AgentOS.Blazor.Components.Shared;

namespace BridaVan.AgentOS.Blazor.Components.Pages;

public partial class Targets : ComponentBase, IDisposable
{
    private string m_newFqdn = string.Empty;
    /// <summary>
    /// Pre-filled with a random GUID string; GenerateGuid and each successful add replace it with a
    /// new one.
    /// </summary>
    private string m_newGuid = System.Guid.NewGuid().ToString();
    private TargetClass m_newClass = TargetClass.Desktop;
    private TargetOperatingSystem m_newOperatingSystem = TargetOperatingSystem.Android;
    private ConfirmDialog? m_confirmDialog;

    private bool m_isBusy;

    protected override async Task OnInitializedAsync()
    {
        // The handler is attached before the first refresh, so changes raised during loading
        // already trigger a re-render.
        State.Changed += OnStateChanged;
        // When not connected, nothing is loaded and m_targetSetupNames stays empty.
        if (State.IsConnected)
        {
            await State.RefreshTargetsAsync();
            await RefreshTargetSetupLibraryAsync();
        }
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, because the event may be
    /// raised outside it.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    private void GenerateGuid() => m_newGuid = System.Guid.NewGuid().ToString();

    /// <summary>
    /// Enter submits only when no add or remove is running and the FQDN has non-whitespace text, so
    /// a value of "  " is ignored.
    /// </summary>
    private Task OnAddTargetFormKeyDownAsync(KeyboardEventArgs e)
        => e.Key == "Enter" && !m_isBusy && !string.IsNullOrWhiteSpace(m_newFqdn)
            ? AddAsync()
            : Task.CompletedTask;

    private Task AddAsync()
        => Toasts.RunBusyAsync(busy => m_isBusy = busy, "Add", async () =>
        {
            // The FQDN and GUID are trimmed; the class and operating system are passed as
            // selected.
            var description = new NewTargetDescription(
                m_newFqdn.Trim(),
                m_newGuid.Trim(),
                m_newClass,
                m_newOperatingSystem);
            await State.AddTargetAsync(description);
            Toasts.Show($"Added '{description.FullQualifiedDomainName}'.", NoticeKind.Success);
            // These resets only run after AddTargetAsync returns, so if it throws, the typed
            // values stay in place for another attempt.
            m_newFqdn = string.Empty;
            m_newGuid = System.Guid.NewGuid().ToString();
        });

    private async Task ConfirmRemoveAsync(ITargetDescription target)
    {
        // Before the dialog reference is set, the call returns without asking and removes nothing.
        if (m_confirmDialog == null)
        {
            return;
        }

        var result = await m_confirmDialog.ShowAsync(
            "Remove target",
            $"Remove '{target.FullQualifiedDomainName}' from the session?",
            "Remove",
            secondaryText: null,
            cancelText: "Cancel");
        // Only the primary button removes the target; any other result leaves it in place.
        if (result == ConfirmDialogResult.Primary)
        {
            await RemoveAsync(target);
        }
    }

    private bool m_exportImportBusy;

    /// <summary>
    /// Cancels internal navigation while any add, remove, export or import is running.
    /// </summary>
    private Task OnBeforeInternalNavigationAsync(LocationChangingContext context)
    {
        if (m_isBusy || m_exportImportBusy)
        {
            context.PreventNavigation();
        }
        return Task.CompletedTask;
    }

    private Task RemoveAsync(ITargetDescription target)
        => Toasts.RunBusyAsync(b => m_isBusy = b, "Remove", async () =>
        {
            await State.RemoveTargetAsync(target);
            Toasts.Show($"Removed '{target.FullQualifiedDomainName}'.", NoticeKind.Success);
        });

    // ---- Export / Import ----

    private IReadOnlyList<string> m_targetSetupNames = System.Array.Empty<string>();
    private string m_selectedTargetSetupName = string.Empty;

    private async Task RefreshTargetSetupLibraryAsync()
    {
        var library = await State.LoadTargetSetupLibraryAsync();
        m_targetSetupNames = library.Names;
    }

    private Task ExportTargetAsync(ITargetDescription target)
    {
        if (State.Session == null)
        {
            return Task.CompletedTask;
        }
        // The export uses the session, the target and State.ConfigureValuesByCapabilityGuid.
        return Toasts.RunBusyAsync(b => m_exportImportBusy = b, "Export", async () =>
        {
            var file = await TargetSetupSerializer.ExportAsync(
                State.Session,
                target,
                State.ConfigureValuesByCapabilityGuid);
            // The library is loaded again for the save, and RefreshTargetSetupLibraryAsync reloads
            // it afterwards to update m_targetSetupNames.
            var library = await State.LoadTargetSetupLibraryAsync();
            await library.SaveAsync(target.FullQualifiedDomainName, file);
            await RefreshTargetSetupLibraryAsync();
            Toasts.Show(
                $"Exported '{target.FullQualifiedDomainName}' to the target setup library.",
                NoticeKind.Success);
        });
    }

    private Task ImportAsync()
    {
        // Import is skipped when there is no session or no setup name has been selected.
        if (State.Session == null || string.IsNullOrEmpty(m_selectedTargetSetupName))
        {
            return Task.CompletedTask;
        }
        return Toasts.RunBusyAsync(b => m_exportImportBusy = b, "Import", async () =>
        {
            var library = await State.LoadTargetSetupLibraryAsync();
            var file = await library.LoadEntryAsync(m_selectedTargetSetupName);
            var outcome = await TargetSetupSerializer.ImportAsync(State.Session, file);
            // An outcome with failures still counts as an import: only the toast kind differs, and
            // the targets are refreshed in both cases.
            if (outcome.HasFailures())
            {
                Toasts.Show(
                    $"Imported '{outcome.FullQualifiedDomainName}' with some failures.",
                    NoticeKind.Error);
            }
            else
            {
                Toasts.Show($"Imported '{outcome.FullQualifiedDomainName}'.", NoticeKind.Success);
            }
            await State.RefreshTargetsAsync();
            // Capabilities are reloaded only when an active target is set.
            if (State.ActiveTargetDescription != null)
            {
                await State.RefreshActiveTargetCapabilitiesAsync();
            }
        });
    }

    public void Dispose()
    {
        State.Changed -= OnStateChanged;
    }

    /// <summary>
    /// In-memory description built only to pass to AddTargetAsync. It reports Id 0 and a label
    /// equal to the FQDN, every controllable flag and IsSingleton are false, and it has no
    /// capabilities and an empty slot map.
    /// </summary>
    private sealed class NewTargetDescription(
        string fqdn,
        string guid,
        TargetClass targetClass,
        TargetOperatingSystem operatingSystem) : ITargetDescription
    {
        public string FullQualifiedDomainName { get; } = fqdn;
        public string Label => FullQualifiedDomainName;
        public ulong Id => 0;
        public string Guid { get; } = guid;
        public TargetClass Class { get; } = targetClass;
        public TargetOperatingSystem OperatingSystem { get; } = operatingSystem;
        public bool IsRemoteControllable => false;
        public bool IsCompanionControllable => false;
        public bool IsLocalControllable => false;
        public bool IsBackgroundControllable => false;
        public bool IsSingleton => false;
        public IReadOnlyList<ICapabilityDescription> Capabilities { get; } =
            System.Array.Empty<ICapabilityDescription>();

        public IReadOnlyDictionary<CapabilitySlot, IReadOnlyList<ICapabilitySlotDescription>>
            CapabilityDescriptionsBySlot { get; } =
            new Dictionary<CapabilitySlot, IReadOnlyList<ICapabilitySlotDescription>>();
    }
}
