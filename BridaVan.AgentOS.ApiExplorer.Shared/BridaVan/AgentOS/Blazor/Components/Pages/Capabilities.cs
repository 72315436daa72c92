/*
 * Renders the /capabilities page as a hand-built Blazor render tree. It shows a target picker and
 * the capabilities installed on the selected target, with Configure, Remove and Exchange actions
 * on each one, plus a bar for adding a discovered capability. All data is read from the injected
 * SessionState, and every change is delegated to it through Toasts.RunBusyAsync, which is handed a
 * setter for m_isBusy. While that flag is set, buttons are disabled and navigation is held back.
 * The page subscribes to State.Changed in OnInitializedAsync and unsubscribes in Dispose. Exchange
 * choices are kept per capability Guid, and at most one capability's configure form is open at a
 * time.
 */
using BridaVan.AgentOS.Automation;
using BridaVan.AgentOS.Blazor.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.AgentOS.Blazor.Components.Pages;

[Route("/capabilities")]
public class Capabilities : ComponentBase, IDisposable
{
    /// <summary>
    /// Child content for the Targets link in the no-targets hint; it captures no instance state, so
    /// one static fragment serves every page instance.
    /// </summary>
    private static readonly RenderFragment s_targetsLinkContent = builder => builder.AddContent(15, "Targets");

    /// <summary>
    /// Maps a capability Guid to the label picked in that row's exchange dropdown; a missing key
    /// reads as empty, meaning nothing is picked. It is cleared when the target changes, and one
    /// entry is removed after its exchange succeeds.
    /// </summary>
    private readonly Dictionary<string, string> m_exchangeSelections = new();
    /// <summary>
    /// Label picked in the add bar; empty selects the placeholder option and keeps the Add button
    /// disabled.
    /// </summary>
    private string m_selectedAddCapabilityLabel = string.Empty;
    /// <summary>
    /// Selected target Id as a string, written into the dropdown's value; empty shows the "— select
    /// —" option.
    /// </summary>
    private string m_selectedTargetId = string.Empty;
    /// <summary>
    /// Set and reset through the setter passed to RunBusyAsync; while true, action buttons are
    /// disabled and navigation is guarded.
    /// </summary>
    private bool m_isBusy;
    /// <summary>
    /// Capability whose configure form is open, compared by reference in BuildCapabilityItem; set
    /// together with m_configuringCommand in ToggleConfigure and cleared together with it in
    /// CancelConfigure.
    /// </summary>
    private ICapabilityDescription? m_configuringCapability;
    private ICommandDescription? m_configuringCommand;
    /// <summary>
    /// Filled by the component reference capture when the configure form renders;
    /// ApplyConfigureAsync reads the typed values from it.
    /// </summary>
    private CommandParameterInputs? m_configureInputs;

    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private SessionState State { get; set; } = null!;

    /// <summary>
    /// True when there is no active target, or the active target lacks the
    /// automation-target capability; capability-management actions are
    /// withheld in that case.
    /// </summary>
    private bool CapabilityActionsBlocked =>
        State.ActiveTargetDescription is null || !State.ActiveTargetHasAutomationTargetCapability;

    /// <summary>
    /// Picks one of three bodies: a connect hint, a no-targets hint with a link, or the full target
    /// section. Sequence numbers are fixed literals, unique across all the build methods, so the
    /// diff stays stable when the branch taken changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Internal navigation is routed through OnBeforeInternalNavigationAsync, and external
        // navigation asks for confirmation only while m_isBusy is true, so a running action is not
        // silently abandoned.
        builder.OpenComponent<NavigationLock>(0);
        builder.AddComponentParameter(1, "OnBeforeInternalNavigation",
            EventCallback.Factory.Create<LocationChangingContext>(this, OnBeforeInternalNavigationAsync));
        builder.AddComponentParameter(2, "ConfirmExternalNavigation", m_isBusy);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "agent-panel");

        if (!State.IsConnected)
        {
            builder.AddMarkupContent(6, "<div class=\"panel-section\"><span class=\"hint\">Connect first using the bar above.</span></div>");
        }
        else if (State.Targets.Count == 0)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "panel-section");
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "hint");
            builder.AddMarkupContent(11, "\n                No targets yet. Add one on the ");
            builder.OpenComponent<NavLink>(12);
            builder.AddComponentParameter(13, "href", "/targets");
            builder.AddAttribute(14, "ChildContent", s_targetsLinkContent);
            builder.CloseComponent();
            builder.AddMarkupContent(16, " page.\n            ");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            BuildTargetSection(builder);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Always renders the warning banner and the target dropdown. If the session has no selected
    /// capability target, it shows a hint and returns early, skipping both the capability list and
    /// the add bar.
    /// </summary>
    private void BuildTargetSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TargetCapabilityWarningBanner>(17);
        // The banner appears only when an active target exists but lacks the capability; with no
        // active target, no banner is shown, though CapabilityActionsBlocked still disables the
        // actions.
        builder.AddComponentParameter(18, "Show",
            State.ActiveTargetDescription is not null && !State.ActiveTargetHasAutomationTargetCapability);
        builder.AddComponentParameter(19, "Hard", true);
        builder.AddComponentParameter(20, "Message",
            "The active target is missing AutomationTargetCapability — capability management won't work until it's installed.");
        builder.CloseComponent();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "panel-section select-bar");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "select-group");
        builder.AddMarkupContent(25, "<label>Managing capabilities for</label>\n                ");
        builder.OpenElement(26, "select");
        builder.AddAttribute(27, "class", "form-select");
        // One-way value plus an explicit onchange handler rather than a binder, because a target
        // change must also reset page state and update the session in OnTargetChanged.
        builder.AddAttribute(28, "value", m_selectedTargetId);
        builder.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTargetChanged));
        builder.OpenElement(30, "option");
        builder.AddAttribute(31, "value");
        builder.AddMarkupContent(32, "— select —");
        builder.CloseElement();
        foreach (var target in State.Targets)
        {
            builder.OpenElement(33, "option");
            // Option values are target Ids as strings; OnTargetChanged matches them back by
            // comparing Id.ToString().
            builder.AddAttribute(34, "value", target.Id);
            builder.AddContent(35, TargetOptionLabel(target));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (State.SelectedCapabilityTargetDescription is null)
        {
            builder.AddMarkupContent(36, "<div class=\"panel-section\"><span class=\"hint\">Pick a target above to manage its capabilities.</span></div>");
            return;
        }

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "panel-section capabilities-list");
        if (State.SelectedCapabilityTargetCapabilities.Count == 0)
        {
            builder.AddMarkupContent(39, "<span class=\"hint\">No capabilities installed yet.</span>");
        }
        else
        {
            // Each row comes from BuildCapabilityItem, which relies on
            // SelectedCapabilityTargetDescription being non-null, as checked just above.
            foreach (var capability in State.SelectedCapabilityTargetCapabilities)
            {
                BuildCapabilityItem(builder, capability);
            }
        }
        builder.CloseElement();

        builder.AddMarkupContent(96, "<hr class=\"section-divider\">");
        BuildAddCapabilityBar(builder);
    }

    /// <summary>
    /// Renders one capability row (name, optional Configure, Remove, exchange dropdown and button),
    /// followed by the configure form if this capability is the one being configured.
    /// </summary>
    private void BuildCapabilityItem(RenderTreeBuilder builder, ICapabilityDescription capability)
    {
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "capability-item");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "capability-row");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "capability-col-name");
        builder.AddContent(46, capability.Label);
        builder.CloseElement();

        // The Configure button appears only when the capability reports a configure command and
        // that command is non-null.
        if (capability.TryGetConfigureCommand(out var configureCommand) && configureCommand is not null)
        {
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "class", "btn btn-secondary capability-col-configure");
            builder.AddAttribute(49, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleConfigure(capability, configureCommand)));
            builder.AddAttribute(50, "disabled", m_isBusy || CapabilityActionsBlocked);
            builder.AddMarkupContent(51, "\n                                        Configure\n                                    ");
            builder.CloseElement();
        }

        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "class", "btn btn-secondary capability-col-remove");
        builder.AddAttribute(54, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(capability)));
        builder.AddAttribute(55, "disabled", m_isBusy || CapabilityActionsBlocked);
        builder.AddMarkupContent(56, "\n                                    Remove\n                                ");
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n\n                                ");

        builder.OpenElement(58, "select");
        builder.AddAttribute(59, "class", "form-select exchange-select capability-col-exchange-select");
        // Each row's dropdown shows its own entry from m_exchangeSelections, so picking in one row
        // leaves the others unchanged.
        builder.AddAttribute(60, "value", GetExchangeSelection(capability));
        builder.AddAttribute(61, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnExchangeSelectionChanged(capability, e)));
        builder.OpenElement(62, "option");
        builder.AddAttribute(63, "value");
        builder.AddMarkupContent(64, "— exchange with —");
        builder.CloseElement();
        // Replacement choices are the available capabilities, identified only by label;
        // ExchangeAsync resolves the label back to the first available capability that carries it.
        foreach (var available in State.SelectedCapabilityTargetAvailableCapabilities)
        {
            builder.OpenElement(65, "option");
            builder.AddAttribute(66, "value", available.Label);
            builder.AddContent(67, available.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n                                ");

        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "btn btn-secondary capability-col-exchange-button");
        builder.AddAttribute(71, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => ExchangeAsync(capability)));
        // Exchange stays disabled until a replacement label is picked for this row.
        builder.AddAttribute(72, "disabled",
            m_isBusy || CapabilityActionsBlocked || string.IsNullOrEmpty(GetExchangeSelection(capability)));
        builder.AddMarkupContent(73, "\n                                    Exchange\n                                ");
        builder.CloseElement();
        builder.CloseElement();

        if (m_configuringCapability == capability)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "capability-configure-row");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "params-section configure-form capability-configure-box");
            builder.OpenComponent<CommandParameterInputs>(78);
            builder.AddComponentParameter(79, "Command", m_configuringCommand);
            // The null-forgiving operator holds because this method runs only after
            // BuildTargetSection has returned early on a null SelectedCapabilityTargetDescription;
            // the Id is passed as a long.
            builder.AddComponentParameter(80, "AutomationTargetId",
                (long)State.SelectedCapabilityTargetDescription!.Id);
            builder.AddComponentParameter(81, "AllowAttributes", false);
            // Stores the rendered CommandParameterInputs instance so Apply can pull parameter
            // values from it.
            builder.AddComponentReferenceCapture(82, value => m_configureInputs = (CommandParameterInputs)value);
            builder.CloseComponent();
            builder.AddMarkupContent(83, "\n                                        ");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "panel-section configure-form-actions");
            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "class", "btn btn-primary");
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyConfigureAsync));
            builder.AddAttribute(89, "disabled", m_isBusy || CapabilityActionsBlocked);
            builder.AddContent(90, "Apply");
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n                                            ");
            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "class", "btn btn-secondary");
            builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelConfigure));
            builder.AddContent(95, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Lists the available capabilities for adding, or a hint when none are available.
    /// </summary>
    private void BuildAddCapabilityBar(RenderTreeBuilder builder)
    {
        builder.OpenElement(97, "div");
        builder.AddAttribute(98, "class", "panel-section add-capability-bar");
        if (State.SelectedCapabilityTargetAvailableCapabilities.Count == 0)
        {
            builder.AddMarkupContent(99, "<span class=\"hint\">None discovered right now.</span>");
        }
        else
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "select-group");
            builder.OpenElement(102, "select");
            builder.AddAttribute(103, "class", "form-select");
            builder.AddAttribute(104, "value", BindConverter.FormatValue(m_selectedAddCapabilityLabel));
            // Two-way binding: the binder writes the picked option into
            // m_selectedAddCapabilityLabel, and SetUpdatesAttributeName tells the renderer that
            // onchange updates the value attribute.
            builder.AddAttribute(105, "onchange",
                EventCallback.Factory.CreateBinder(this, value => m_selectedAddCapabilityLabel = value, m_selectedAddCapabilityLabel));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(106, "option");
            builder.AddAttribute(107, "value");
            builder.AddMarkupContent(108, "— select —");
            builder.CloseElement();
            foreach (var available in State.SelectedCapabilityTargetAvailableCapabilities)
            {
                builder.OpenElement(109, "option");
                builder.AddAttribute(110, "value", available.Label);
                builder.AddContent(111, available.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(112, "\n                    ");
            builder.OpenElement(113, "button");
            builder.AddAttribute(114, "class", "btn btn-primary");
            builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSelectedAsync));
            builder.AddAttribute(116, "disabled",
                m_isBusy || CapabilityActionsBlocked || string.IsNullOrEmpty(m_selectedAddCapabilityLabel));
            builder.AddMarkupContent(117, "\n                        Add\n                    ");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to session changes, then chooses the initial target to manage.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnStateChanged;

        // First visit in this session: default to the active target if
        // one's connected, so the user lands on something meaningful.
        // Afterwards, whatever they last managed (possibly "none") is
        // remembered via SessionState.
        if (State.SelectedCapabilityTargetDescription is null && State.ActiveTargetDescription is not null)
        {
            await State.SelectCapabilityTargetAsync(State.ActiveTargetDescription);
        }

        // Sync the dropdown to whatever the session holds after the optional selection above;
        // empty if nothing is selected.
        m_selectedTargetId = State.SelectedCapabilityTargetDescription?.Id.ToString() ?? string.Empty;
    }

    private void OnStateChanged()
    {
        // SelectedCapabilityTargetDescription can be cleared on SessionState's
        // own when the targets list refreshes (a vanished target). Keep the
        // dropdown's bound value in sync so it falls back to the placeholder
        // rather than holding a stale selection the page no longer has.
        m_selectedTargetId = State.SelectedCapabilityTargetDescription?.Id.ToString() ?? string.Empty;
        // InvokeAsync marshals the re-render onto the component's dispatcher, since State.Changed
        // may fire outside a render context; the returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Reference comparison with the active target; for example, a target whose FQDN is "a.example"
    /// and that is the active target is listed as "a.example (active)".
    /// </summary>
    private string TargetOptionLabel(ITargetDescription target) =>
        target == State.ActiveTargetDescription
            ? $"{target.FullQualifiedDomainName} (active)"
            : target.FullQualifiedDomainName;

    /// <summary>
    /// Updates the dropdown value and resets all per-target UI state before switching targets in
    /// the session.
    /// </summary>
    private async Task OnTargetChanged(ChangeEventArgs e)
    {
        var value = e.Value?.ToString() ?? string.Empty;
        m_selectedTargetId = value;

        // Selection from a previous target is no longer meaningful here.
        CancelConfigure();
        m_exchangeSelections.Clear();
        m_selectedAddCapabilityLabel = string.Empty;

        // Picking the placeholder only clears local state; the session's selected target is left
        // as it was.
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // Finds the target by comparing Id strings; if it is no longer in State.Targets, the
        // session selection is not changed.
        var target = State.Targets.FirstOrDefault(t => t.Id.ToString() == value);
        if (target is not null)
        {
            await State.SelectCapabilityTargetAsync(target);
        }
    }

    /// <summary>
    /// Returns the empty string for capabilities with no pick, which the Exchange button's disabled
    /// check treats as "nothing chosen".
    /// </summary>
    private string GetExchangeSelection(ICapabilityDescription capability) =>
        m_exchangeSelections.GetValueOrDefault(capability.Guid, string.Empty);

    private void OnExchangeSelectionChanged(
        ICapabilityDescription capability, ChangeEventArgs e)
    {
        m_exchangeSelections[capability.Guid] = e.Value?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Clicking Configure on the row that is already open closes it; clicking it on another row
    /// moves the single open form to that row.
    /// </summary>
    private void ToggleConfigure(
        ICapabilityDescription capability, ICommandDescription command)
    {
        if (m_configuringCapability == capability)
        {
            CancelConfigure();
            return;
        }

        m_configuringCapability = capability;
        m_configuringCommand = command;
    }

    private void CancelConfigure()
    {
        m_configuringCapability = null;
        m_configuringCommand = null;
    }

    /// <summary>
    /// Does nothing unless a form is open, a target is selected and the input component has been
    /// captured. The fields are copied into locals before the busy work starts, so the lambda uses
    /// the capability, command and target that were current when Apply was clicked.
    /// </summary>
    private Task ApplyConfigureAsync()
    {
        if (m_configuringCapability is null
            || m_configuringCommand is null
            || State.SelectedCapabilityTarget is null
            || m_configureInputs is null)
        {
            return Task.CompletedTask;
        }

        var capability = m_configuringCapability;
        var command = m_configuringCommand;
        var inputs = m_configureInputs;
        var target = State.SelectedCapabilityTarget;

        return Toasts.RunBusyAsync(b => m_isBusy = b, "Configure", async () =>
        {
            var parameterValues = inputs.BuildParameterValues();

            // If an awaited call in this lambda throws, the steps after it don't run, so nothing
            // is recorded and the form stays open with the user's input.
            await target.InvokeCommandAsync(command, parameterValues);

            // The target-id parameter itself isn't persisted — it's auto-filled from the selected target
            // every time — so drop it from the saved raw text. Everything else the user typed/toggled,
            // blank entries included, is kept so it can be restored exactly next time.
            var rawToPersist = m_configureInputs!.RawParameterValues
                .Where(kv => kv.Key != "AutomationTargetId")
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            State.RecordConfigureValues(capability.Guid, rawToPersist);

            // Refresh the target's data before closing the form, so the next render shows the
            // applied configuration.
            await State.RefreshSelectedCapabilityTargetAsync();
            Toasts.Show($"Configured '{capability.Label}'.", NoticeKind.Success);

            CancelConfigure();
        });
    }

    /// <summary>
    /// Resolves the picked label to the first available capability with that label; if none
    /// matches, nothing happens. The pick is cleared only after AddAsync returns.
    /// </summary>
    private async Task AddSelectedAsync()
    {
        var selected = State.SelectedCapabilityTargetAvailableCapabilities
            .FirstOrDefault(c => c.Label == m_selectedAddCapabilityLabel);
        if (selected is null)
        {
            return;
        }

        await AddAsync(selected);
        m_selectedAddCapabilityLabel = string.Empty;
    }

    /// <summary>
    /// Adds the capability through the session inside a busy scope, then shows a success toast.
    /// </summary>
    private Task AddAsync(ICapabilityDescription capability) =>
        Toasts.RunBusyAsync(b => m_isBusy = b, "Add", async () =>
        {
            await State.AddCapabilityAsync(capability);
            Toasts.Show($"Added '{capability.Label}'.", NoticeKind.Success);
        });

    /// <summary>
    /// Removes the capability through the session inside a busy scope, then shows a success toast.
    /// </summary>
    private Task RemoveAsync(ICapabilityDescription capability) =>
        Toasts.RunBusyAsync(b => m_isBusy = b, "Remove", async () =>
        {
            await State.RemoveCapabilityAsync(capability);
            Toasts.Show($"Removed '{capability.Label}'.", NoticeKind.Success);
        });

    /// <summary>
    /// Looks up this row's picked replacement by label among the available capabilities and does
    /// nothing if none matches; otherwise it exchanges them inside a busy scope.
    /// </summary>
    private Task ExchangeAsync(ICapabilityDescription current)
    {
        var selectedLabel = GetExchangeSelection(current);
        var replacement = State.SelectedCapabilityTargetAvailableCapabilities
            .FirstOrDefault(c => c.Label == selectedLabel);
        if (replacement is null)
        {
            return Task.CompletedTask;
        }

        return Toasts.RunBusyAsync(b => m_isBusy = b, "Exchange", async () =>
        {
            await State.ExchangeCapabilityAsync(current, replacement);
            // Drops this row's pick only after the exchange call has returned, so a failed call
            // keeps the selection.
            m_exchangeSelections.Remove(current.Guid);
            Toasts.Show($"Exchanged '{current.Label}' for '{replacement.Label}'.", NoticeKind.Success);
        });
    }

    /// <summary>
    /// Cancels in-app navigation while an action is running; when idle, navigation proceeds.
    /// </summary>
    private Task OnBeforeInternalNavigationAsync(LocationChangingContext context)
    {
        if (m_isBusy)
        {
            context.PreventNavigation();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribing keeps SessionState from calling OnStateChanged on a page that has been
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        State.Changed -= OnStateChanged;
    }
}
