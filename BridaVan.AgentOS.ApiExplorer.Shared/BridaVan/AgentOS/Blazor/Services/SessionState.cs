/*
 * Holds one circuit's connection and all data derived from it, rebuilt in a fixed order.
 * Connecting creates the Session and loads targets, and loading targets re-resolves the active and
 * Capabilities-page targets by Id. The active target then fetches its capabilities and filters the
 * command-set library into AvailablePresets. Capability edits on the Capabilities page also
 * refresh the active target when both share an Id. DetachSession is the teardown shared by
 * disconnect, the Disconnected event and disposal, clearing every derived list and the Invoke
 * page's kept values.
 */
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Blazor.Services;

/// <summary>
/// What one browser circuit holds: the connection, the targets, the active target and the Capabilities
/// page's selection, the recorded Configure values, the presets, and what the Invoke page keeps across
/// navigation. Raises <see cref="Changed"/> after each change. The calls a page makes without a try
/// (connect, disconnect, choosing a target, the refreshes) report their failures as error notices.
/// </summary>
public sealed class SessionState : IAsyncDisposable
{
    /// <summary>
    /// Receives the error notices from Guard, the connect success message and the disconnect
    /// message.
    /// </summary>
    private readonly ToastService m_toasts;
    private readonly FileMessageLog m_messageLog;
    /// <summary>
    /// Keys compare ignoring case, so two GUID strings that differ only in letter case share one
    /// entry. The map is cleared on detach.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> m_configureValues = new(StringComparer.OrdinalIgnoreCase);

    public SessionState(ToastService toasts, FileMessageLog messageLog)
    {
        m_toasts = toasts;
        m_messageLog = messageLog;
    }

    /// <summary>
    /// Raised synchronously once the state has been updated. Subscribers must unsubscribe, because
    /// this object keeps them reachable.
    /// </summary>
    public event Action? Changed;

    /// <summary>Storage folders beside Logs and ExportedResults.</summary>
    public static string CommandSetsDirectory => Path.Combine(AppContext.BaseDirectory, "CommandSets");
    public static string TargetSetupsDirectory => Path.Combine(AppContext.BaseDirectory, "TargetSetups");

    // ---- Connection ----

    public string Address { get; set; } = "localhost";
    public int Port { get; set; } = 7700;
    public bool IsConnecting { get; private set; }
    /// <summary>
    /// False when no session exists, and otherwise whatever the session reports.
    /// </summary>
    public bool IsConnected => Session?.IsConnected == true;
    public Session? Session { get; private set; }

    public async Task ConnectAsync()
    {
        // Returns at once while a connect is running or a session exists, so only one Session is
        // ever created. Reconnecting requires a disconnect first.
        if (IsConnecting || Session != null)
        {
            return;
        }

        IsConnecting = true;
        // Raised before the await so pages can show the connecting state.
        RaiseChanged();
        await Guard("Connect", async () =>
        {
            // If this throws, Session stays null and Guard reports the failure. If
            // LoadTargetsAsync throws later, the session remains set and subscribed.
            Session = await Session.ConnectAsync(Address, Port);
            // Subscribed straight after assignment, so a drop during target loading still detaches
            // the session.
            Session.Disconnected += OnDisconnected;
            await LoadTargetsAsync();
            m_toasts.Show($"Connected to {Address}:{Port}.", NoticeKind.Success);
        });
        // Reached after a failure too, because Guard reports failures as notices instead of
        // letting them escape.
        IsConnecting = false;
        RaiseChanged();
    }

    public Task DisconnectAsync() => Guard("Disconnect", async () =>
    {
        // The session is detached and Changed is raised before disposal is awaited, so pages stop
        // using the session first.
        Session? session = DetachSession();
        if (session != null)
        {
            RaiseChanged();
            await session.DisposeAsync();
        }
    });

    private void OnDisconnected(ErrorRecord record)
    {
        // DetachSession returns null when the session was already detached, for example by
        // DisconnectAsync, so a drop is reported only once.
        Session? session = DetachSession();
        if (session == null)
        {
            return;
        }

        m_messageLog.LogException("Disconnected", record.Exception);
        m_toasts.Show(record.Message, NoticeKind.Error);
        RaiseChanged();
        // The handler is synchronous, so disposal is started without being awaited and its outcome
        // is not observed here.
        _ = session.DisposeAsync().AsTask();
    }

    /// <summary>Clears everything that belonged to the session and hands the session back for disposal.</summary>
    private Session? DetachSession()
    {
        Session? session = Session;
        if (session != null)
        {
            // Removing the handler stops this object from receiving further events from the
            // session being released.
            session.Disconnected -= OnDisconnected;
        }

        Session = null;
        // Every value derived from the session is emptied, so no page keeps showing targets or
        // capabilities of a closed connection.
        Targets = [];
        ActiveTargetDescription = null;
        ActiveTarget = null;
        ActiveTargetCapabilities = [];
        SelectedCapabilityTargetDescription = null;
        SelectedCapabilityTarget = null;
        SelectedCapabilityTargetCapabilities = [];
        SelectedCapabilityTargetAvailableCapabilities = [];
        AvailablePresets = [];
        m_configureValues.Clear();
        // Resets the Invoke page's kept values. Callers raise Changed themselves after detaching.
        ResetInvoke();
        return session;
    }

    // ---- Targets ----

    public IReadOnlyList<ITargetDescription> Targets { get; private set; } = [];

    public Task RefreshTargetsAsync() => Guard("Refresh targets", LoadTargetsAsync);

    /// <summary>
    /// Re-reads the targets and points the selections at the fresh descriptions of the same targets,
    /// clearing a vanished one; the first target becomes active when none is.
    /// </summary>
    private async Task LoadTargetsAsync()
    {
        // RequireSession throws "Not connected." when there is no session, which Guard turns into
        // a notice.
        Targets = await RequireSession().GetAllTargetDescriptions();
        ITargetDescription? previousActive = ActiveTargetDescription;
        // For example, with a previous active Id of 3 and fresh Ids 1, 2 and 3, Id 3's new
        // description is chosen. If Id 3 vanished, Id 1 is chosen, and an empty list gives null.
        ITargetDescription? active = Fresh(previousActive) ?? Targets.FirstOrDefault();
        SelectedCapabilityTargetDescription = Fresh(SelectedCapabilityTargetDescription);
        // Only an Id change counts as a switch, so re-reading the same target keeps the Invoke
        // page's selections. Null to null compares equal and resets nothing.
        await ApplyActiveTargetAsync(active, targetChanged: active?.Id != previousActive?.Id);
        // Loads the already re-resolved Capabilities-page target, and a vanished one becomes null
        // with empty lists.
        await LoadSelectedCapabilityTargetAsync();
        RaiseChanged();
    }

    /// <summary>
    /// Matched by Id because each read returns new description objects.
    /// </summary>
    private ITargetDescription? Fresh(ITargetDescription? description) =>
        description == null ? null : Targets.FirstOrDefault(t => t.Id == description.Id);

    public async Task AddTargetAsync(ITargetDescription description)
    {
        // Not wrapped in Guard, so failures reach the caller. The list is reloaded from the
        // session rather than patched locally.
        await RequireSession().TryAddTargetAsync(description);
        await LoadTargetsAsync();
    }

    public async Task RemoveTargetAsync(ITargetDescription description)
    {
        await RequireSession().RemoveTargetAsync(description);
        await LoadTargetsAsync();
    }

    // ---- Active target ----

    public ITargetDescription? ActiveTargetDescription { get; private set; }
    public ITarget? ActiveTarget { get; private set; }
    public IReadOnlyList<ICapabilityDescription> ActiveTargetCapabilities { get; private set; } = [];
    public bool ActiveTargetHasAutomationTargetCapability => ActiveTargetCapabilities.HasAutomationTargetCapability();

    public Task SetActiveTargetAsync(ITargetDescription description) => Guard("Select the active target", async () =>
    {
        // Choosing the target that is already active keeps the Invoke page's selections and only
        // refreshes capabilities and presets.
        await ApplyActiveTargetAsync(description, targetChanged: description.Id != ActiveTargetDescription?.Id);
        RaiseChanged();
    });

    public Task RefreshActiveTargetCapabilitiesAsync() => Guard("Refresh capabilities", async () =>
    {
        // Same target, so the Invoke selections survive. The Invoke page drops any choice the new
        // list no longer holds.
        await ApplyActiveTargetAsync(ActiveTargetDescription, targetChanged: false);
        RaiseChanged();
    });

    private async Task ApplyActiveTargetAsync(ITargetDescription? description, bool targetChanged)
    {
        if (targetChanged)
        {
            // Done before the new target is assigned, so the Invoke values never outlive the
            // target they were made for.
            ResetInvoke();
        }

        ActiveTargetDescription = description;
        // A null description leaves the target null and, on the next line, the capability list
        // empty.
        ActiveTarget = description == null ? null : RequireSession().GetTarget(description);
        // The spread copies the capabilities into a list owned by this object.
        ActiveTargetCapabilities = ActiveTarget == null ? [] : [.. await ActiveTarget.GetCapabilities()];
        // Presets are filtered by capabilities, so they must be reloaded after those are set.
        await ReloadPresetsAsync();
    }

    // ---- Capabilities page ----

    public ITargetDescription? SelectedCapabilityTargetDescription { get; private set; }
    public ITarget? SelectedCapabilityTarget { get; private set; }
    public IReadOnlyList<ICapabilityDescription> SelectedCapabilityTargetCapabilities { get; private set; } = [];
    public IReadOnlyList<ICapabilityDescription> SelectedCapabilityTargetAvailableCapabilities { get; private set; } = [];

    public Task SelectCapabilityTargetAsync(ITargetDescription description) => Guard("Select target", async () =>
    {
        // Assigned before loading. If the load throws, the new description stays while the lists
        // may still belong to the previous target.
        SelectedCapabilityTargetDescription = description;
        await LoadSelectedCapabilityTargetAsync();
        RaiseChanged();
    });

    public Task RefreshSelectedCapabilityTargetAsync() => Guard("Refresh capabilities", AfterCapabilityChangeAsync);

    public async Task AddCapabilityAsync(ICapabilityDescription capability)
    {
        await RequireSelectedTarget().AddCapabilityAsync(capability);
        await AfterCapabilityChangeAsync();
    }

    public async Task RemoveCapabilityAsync(ICapabilityDescription capability)
    {
        await RequireSelectedTarget().RemoveCapabilityAsync(capability);
        await AfterCapabilityChangeAsync();
    }

    public async Task ExchangeCapabilityAsync(ICapabilityDescription current, ICapabilityDescription replacement)
    {
        await RequireSelectedTarget().ExchangeCapabilityAsync(current, replacement);
        await AfterCapabilityChangeAsync();
    }

    /// <summary>Refreshes the selected target, and the active target's list too when it is the same target.</summary>
    private async Task AfterCapabilityChangeAsync()
    {
        await LoadSelectedCapabilityTargetAsync();
        // Ids are compared, and a null selected description never matches.
        if (SelectedCapabilityTargetDescription != null && SelectedCapabilityTargetDescription.Id == ActiveTargetDescription?.Id)
        {
            // Passing false keeps the Invoke selections even though the active target's
            // capabilities changed.
            await ApplyActiveTargetAsync(ActiveTargetDescription, targetChanged: false);
        }

        RaiseChanged();
    }

    private async Task LoadSelectedCapabilityTargetAsync()
    {
        ITargetDescription? description = SelectedCapabilityTargetDescription;
        SelectedCapabilityTarget = description == null ? null : RequireSession().GetTarget(description);
        SelectedCapabilityTargetCapabilities = SelectedCapabilityTarget == null ? [] : [.. await SelectedCapabilityTarget.GetCapabilities()];
        // Available descriptions are fetched only when a target exists, and otherwise the list is
        // empty.
        SelectedCapabilityTargetAvailableCapabilities = SelectedCapabilityTarget == null
            ? []
            : await SelectedCapabilityTarget.GetAvailableCapabilityDescriptions();
    }

    /// <summary>
    /// Guards the add, remove and exchange calls, which are not wrapped in Guard and therefore
    /// throw to their caller.
    /// </summary>
    private ITarget RequireSelectedTarget() =>
        SelectedCapabilityTarget ?? throw new InvalidOperationException("No target is selected.");

    // ---- Configure values ----

    /// <summary>Capability GUID → Configure parameter name → the text last applied; export writes them into the setup.</summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ConfigureValuesByCapabilityGuid => m_configureValues;

    public void RecordConfigureValues(string capabilityGuid, IReadOnlyDictionary<string, string> values)
    {
        // Replaces the whole entry instead of merging it. Recording {A:1} and then {B:2} for one
        // GUID leaves only B.
        m_configureValues[capabilityGuid] = values;
        RaiseChanged();
    }

    // ---- Libraries ----

    public Task<TargetSetupLibrary> LoadTargetSetupLibraryAsync() => TargetSetupLibrary.LoadAsync(TargetSetupsDirectory);

    /// <summary>
    /// Read fresh from the folder on every call, with nothing cached.
    /// </summary>
    public Task<CommandSetLibrary> LoadCommandSetLibraryAsync() => CommandSetLibrary.LoadAsync(CommandSetsDirectory);

    /// <summary>Re-reads the CommandSets folder, after a set was saved or deleted.</summary>
    public async Task RefreshPresetsAsync()
    {
        // Raises Changed so pages holding AvailablePresets re-render.
        await ReloadPresetsAsync();
        RaiseChanged();
    }

    /// <summary>The CommandSets folder's sets whose commands the active target has.</summary>
    public IReadOnlyList<PredefinedCommandSetDefinition> AvailablePresets { get; private set; } = [];

    private async Task ReloadPresetsAsync()
    {
        CommandSetLibrary library = await LoadCommandSetLibraryAsync();
        // With no active target the capability list is empty, and the filter is given that empty
        // list.
        AvailablePresets = PredefinedCommandSetBuilder.FilterForTarget(library.CommandSets, ActiveTargetCapabilities);
    }

    /// <summary>Builds the preset against the active target's capabilities and invokes it there.</summary>
    public async Task<InvocationResult> SendPresetAsync(PredefinedCommandSetDefinition preset)
    {
        // Throws when there is no active target. The Invoke page catches this and shows it as the
        // result text.
        ITarget target = ActiveTarget ?? throw new InvalidOperationException("No active target.");
        // Built against the capabilities held at call time, which may differ from those used when
        // the presets were filtered.
        CommandSetBuildResult built = await PredefinedCommandSetBuilder.BuildAsync(preset, ActiveTargetCapabilities);
        return await target.InvokeAsync(built.CommandSet, built.ParameterValues);
    }

    // ---- What the Invoke page keeps across navigation ----

    public string InvokeSelectedCapabilityLabel { get; set; } = string.Empty;
    public string InvokeSelectedCommandName { get; set; } = string.Empty;
    /// <summary>
    /// Get-only, so the dictionary instances never change. Pages clear and refill them in place.
    /// </summary>
    public Dictionary<string, string> InvokeParamValues { get; } = [];
    public Dictionary<string, CommandParameterAttribute> InvokeParamAttributes { get; } = [];
    public string? InvokeSelectedPresetName { get; set; }
    public string InvokeResultText { get; set; } = string.Empty;
    public string? InvokeResultImageBase64 { get; set; }
    public InvocationResult? InvokeLastResult { get; set; }
    public string? InvokeLastResultLabel { get; set; }

    /// <summary>
    /// Used on target switches and on detach. It does not raise Changed.
    /// </summary>
    private void ResetInvoke()
    {
        InvokeSelectedCapabilityLabel = string.Empty;
        InvokeSelectedCommandName = string.Empty;
        InvokeParamValues.Clear();
        InvokeParamAttributes.Clear();
        InvokeSelectedPresetName = null;
        InvokeResultText = string.Empty;
        InvokeResultImageBase64 = null;
        InvokeLastResult = null;
        InvokeLastResultLabel = null;
    }

    // ---- Helpers ----

    private Session RequireSession() => Session ?? throw new InvalidOperationException("Not connected.");

    /// <summary>Runs the action, turning a failure into an error notice.</summary>
    private Task Guard(string verb, Func<Task> action) => m_toasts.RunBusyAsync(_ => { }, verb, action);

    /// <summary>
    /// Does nothing when there are no subscribers.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke();

    public async ValueTask DisposeAsync()
    {
        // Shares the teardown with disconnect but raises no Changed, since the circuit is going
        // away.
        Session? session = DetachSession();
        if (session != null)
        {
            await session.DisposeAsync();
        }
    }
}
