/*
 * A Blazor page at the root route that lets the user pick a capability and command of the active
 * target, fill in its parameters and send it, or send a stored preset, then shows the result and
 * can save it to disk. The render tree is built by hand in BuildRenderTree from the fields below.
 * Every selection, raw parameter input and result is also written into SessionState, so
 * RestoreFromState can rebuild the fields after navigation or when State raises Changed. Both send
 * paths clear the previous result, await the call, then hand the outcome to ApplyResult, which
 * chooses image or text display and records the last result for SaveResultsAsync.
 */
using System.Text.Json;

using BridaVan.AgentOS.Automation;
using BridaVan.AgentOS.Blazor.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.AgentOS.Blazor.Components.Pages;

/// <summary>
/// Manual command invocation: pick any capability/command of the active target,
/// edit its parameters, and send it.
/// </summary>
[Route( "/" )]
public class Invoke : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only by SaveResultsAsync to report success or failure.
    /// </summary>
    [Inject]
    private ToastService Toasts { get; set; } = null!;
    /// <summary>
    /// Holds the active target, its capabilities, the preset list and the persisted Invoke* fields;
    /// its Changed event drives RestoreFromState.
    /// </summary>
    [Inject]
    private SessionState State { get; set; } = null!;

    /// <summary>
    /// Indented output for exported JSON files only.
    /// </summary>
    private static readonly JsonSerializerOptions s_exportJsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Filled by the reference capture when the form renders, so it stays null while no active
    /// target is shown; SendAsync returns without sending while it is null.
    /// </summary>
    private CommandParameterInputs? m_paramInputs;
    /// <summary>
    /// Rebuilt by RestoreFromState from the selected capability; an empty list when no capability
    /// matches, which also disables the command select.
    /// </summary>
    private IReadOnlyList<ICommandDescription> m_commands = Array.Empty<ICommandDescription>();
    /// <summary>
    /// Resolved by matching State.InvokeSelectedCapabilityLabel; null when the stored label matches
    /// no capability of the active target.
    /// </summary>
    private ICapabilityDescription? m_selectedCapability;
    private ICommandDescription? m_selectedCommand;
    private string m_result = string.Empty;
    /// <summary>
    /// True across the awaited call; it disables both send buttons and the Enter shortcut so a
    /// second send cannot start meanwhile.
    /// </summary>
    private bool m_isSending;

    /// <summary>
    /// Set instead of <see cref="m_result"/> when the command returned an image
    /// — rendered as a bitmap instead of text.
    /// </summary>
    private string? m_resultImageBase64;

    //
    // CommandSet Library (persisted presets)
    //

    private PredefinedCommandSetDefinition? m_selectedPreset;

    /// <summary>
    /// The last executed result, kept for the 'Save Results' button.
    /// </summary>
    private InvocationResult? m_lastResult;
    /// <summary>
    /// Becomes part of the exported file name; set and cleared together with m_lastResult.
    /// </summary>
    private string? m_lastResultLabel;

    //
    // Rendering
    //

    protected override void BuildRenderTree( RenderTreeBuilder builder )
    {
        // Sequence numbers are fixed literals per call site, as Blazor's diffing compares them
        // between renders.
        builder.OpenElement( 0, "div" );
        builder.AddAttribute( 1, "class", "agent-panel" );

        // Without a target only the hint renders, so the form, child inputs and result panel are
        // absent.
        if( State.ActiveTargetDescription == null )
        {
            builder.AddMarkupContent( 2,
                "<div class=\"panel-section\"><span class=\"hint\">\n" +
                "                No active target selected. Choose one from the Active target selector above.\n" +
                "            </span></div>" );
        }
        else
        {
            // Invocation form: capability/command selection, parameters and send button.
            builder.OpenElement( 3, "div" );
            builder.AddAttribute( 4, "class", "invoke-form" );
            // Keydown bubbles up from any field inside the form, so Enter in a parameter input
            // triggers a send.
            builder.AddAttribute( 5, "onkeydown",
                EventCallback.Factory.Create<KeyboardEventArgs>( this, OnInvokeFormKeyDownAsync ) );

            builder.OpenElement( 6, "div" );
            builder.AddAttribute( 7, "class", "panel-section select-bar" );

            builder.OpenElement( 8, "div" );
            builder.AddAttribute( 9, "class", "select-group" );
            builder.AddMarkupContent( 10, "<label>Capability</label>\n                    " );
            builder.OpenElement( 11, "select" );
            builder.AddAttribute( 12, "class", "form-select" );
            // The value comes from State and changes go through OnCapabilityChanged, which writes
            // State and re-resolves the fields.
            builder.AddAttribute( 13, "value", State.InvokeSelectedCapabilityLabel );
            builder.AddAttribute( 14, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>( this, OnCapabilityChanged ) );
            // Disabled when the target lists no capabilities.
            builder.AddAttribute( 15, "disabled", State.ActiveTargetCapabilities.Count == 0 );
            builder.OpenElement( 16, "option" );
            // The placeholder has an empty value, so choosing it stores an empty label.
            builder.AddAttribute( 17, "value" );
            builder.AddMarkupContent( 18, "— select —" );
            builder.CloseElement();
            foreach( var capability in State.ActiveTargetCapabilities )
            {
                builder.OpenElement( 19, "option" );
                builder.AddAttribute( 20, "value", capability.Label );
                builder.AddContent( 21, capability.Label );
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent( 22, "\n                " );

            builder.OpenElement( 23, "div" );
            builder.AddAttribute( 24, "class", "select-group" );
            builder.AddMarkupContent( 25, "<label>Command</label>\n                    " );
            builder.OpenElement( 26, "select" );
            builder.AddAttribute( 27, "class", "form-select" );
            builder.AddAttribute( 28, "value", State.InvokeSelectedCommandName );
            builder.AddAttribute( 29, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>( this, OnCommandChanged ) );
            // Disabled until a capability has been resolved and it has at least one command.
            builder.AddAttribute( 30, "disabled", m_selectedCapability == null || m_commands.Count == 0 );
            builder.OpenElement( 31, "option" );
            builder.AddAttribute( 32, "value" );
            builder.AddMarkupContent( 33, "— select —" );
            builder.CloseElement();
            foreach( var command in m_commands )
            {
                builder.OpenElement( 34, "option" );
                builder.AddAttribute( 35, "value", command.Name );
                builder.AddContent( 36, command.Name );
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent( 37, "\n\n            " );

            builder.OpenElement( 38, "div" );
            builder.AddAttribute( 39, "class", "panel-section params-section" );
            // The child receives the saved raw values and attributes from State so edits survive
            // navigation; OnChanged copies them back.
            builder.OpenComponent<CommandParameterInputs>( 40 );
            builder.AddComponentParameter( 41, "Command", m_selectedCommand );
            builder.AddComponentParameter( 42, "InitialValues", State.InvokeParamValues );
            builder.AddComponentParameter( 43, "InitialAttributes", State.InvokeParamAttributes );
            builder.AddComponentParameter( 44, "OnChanged",
                EventCallback.Factory.Create( this, OnParamInputsChangedAsync ) );
            // Keeps the instance so SendAsync can call BuildParameterValues and
            // OnParamInputsChangedAsync can read its raw input.
            builder.AddComponentReferenceCapture( 45,
                value => m_paramInputs = (CommandParameterInputs)value );
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent( 46, "\n\n            " );

            builder.OpenElement( 47, "div" );
            builder.AddAttribute( 48, "class", "panel-section send-bar" );
            builder.OpenElement( 49, "button" );
            builder.AddAttribute( 50, "class", "btn btn-primary" );
            builder.AddAttribute( 51, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>( this, SendAsync ) );
            // Same conditions as the Enter shortcut in OnInvokeFormKeyDownAsync, plus the
            // connection state.
            builder.AddAttribute( 52, "disabled", m_selectedCommand == null || m_isSending || !State.IsConnected );
            builder.AddContent( 53, m_isSending ? "Sending…" : "Send" );
            builder.CloseElement();
            if( m_isSending )
            {
                builder.AddMarkupContent( 54, "<span class=\"hint\">Waiting for response…</span>" );
            }
            builder.CloseElement();

            builder.CloseElement();

            // CommandSet Library
            builder.OpenElement( 55, "div" );
            builder.AddAttribute( 56, "class", "panel-section preset-bar" );
            builder.OpenElement( 57, "div" );
            builder.AddAttribute( 58, "class", "select-group" );
            builder.AddMarkupContent( 59, "<label>CommandSet Library</label>\n                " );
            builder.OpenElement( 60, "select" );
            builder.AddAttribute( 61, "class", "form-select" );
            // Selecting a preset goes through OnPresetChanged, which only updates the selection.
            builder.AddAttribute( 62, "value", State.InvokeSelectedPresetName );
            builder.AddAttribute( 63, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>( this, OnPresetChanged ) );
            builder.AddAttribute( 64, "disabled", State.AvailablePresets.Count == 0 );
            builder.OpenElement( 65, "option" );
            builder.AddAttribute( 66, "value" );
            builder.AddMarkupContent( 67, "— select —" );
            builder.CloseElement();
            foreach( var preset in State.AvailablePresets )
            {
                builder.OpenElement( 68, "option" );
                builder.AddAttribute( 69, "value", preset.Name );
                builder.AddContent( 70, preset.Name );
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent( 71, "\n            " );

            builder.OpenElement( 72, "button" );
            builder.AddAttribute( 73, "class", "btn btn-primary" );
            builder.AddAttribute( 74, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>( this, SendPresetAsync ) );
            // Needs a resolved preset; the handler itself checks only for null, so the connection
            // check lives here.
            builder.AddAttribute( 75, "disabled", m_selectedPreset == null || m_isSending || !State.IsConnected );
            builder.AddContent( 76, m_isSending ? "Sending…" : "Send Preset" );
            builder.CloseElement();
            builder.CloseElement();

            // Result panel
            builder.OpenComponent<ResultView>( 77 );
            builder.AddComponentParameter( 78, "Label", "Result" );
            // ApplyResult sets either this text or the image below, never both, through
            // SetResultText and SetResultImage.
            builder.AddComponentParameter( 79, "Text", m_result );
            builder.AddComponentParameter( 80, "ImageBase64", m_resultImageBase64 );
            builder.AddComponentParameter( 81, "Rows", 12 );
            // The Save button is passed to ResultView as a fragment; it stays disabled until a
            // send has produced a result.
            builder.AddAttribute( 82, "Actions", (RenderFragment)( actions =>
            {
                actions.OpenElement( 83, "button" );
                actions.AddAttribute( 84, "class", "btn btn-primary" );
                actions.AddAttribute( 85, "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>( this, SaveResultsAsync ) );
                actions.AddAttribute( 86, "disabled", m_lastResult == null );
                actions.AddMarkupContent( 87, "\n                    Save Results\n                " );
                actions.CloseElement();
            } ) );
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    //
    // Component lifecycle
    //

    protected override void OnInitialized()
    {
        // Subscribed here and removed in Dispose, so State does not keep calling into a component
        // that is gone.
        State.Changed += OnStateChanged;
        RestoreFromState();
    }

    private void OnStateChanged()
    {
        RestoreFromState();
        // Changed may be raised outside the renderer's context, so the render is scheduled through
        // InvokeAsync.
        InvokeAsync( StateHasChanged );
    }

    /// <summary>
    /// Refreshes the local selection/result view from the persisted session
    /// state, so Invoke picks up where it left off after a page navigation.
    /// </summary>
    private void RestoreFromState()
    {
        // Matching by label: if the stored label is no longer among the capabilities, the
        // capability is null, the command list is empty and the command is null.
        m_selectedCapability = State.ActiveTargetCapabilities
            .FirstOrDefault( c => c.Label == State.InvokeSelectedCapabilityLabel );
        m_commands = m_selectedCapability?.Commands.Values.ToList() ?? new List<ICommandDescription>();
        m_selectedCommand = m_commands.FirstOrDefault( c => c.Name == State.InvokeSelectedCommandName );

        // A preset name that is null or unknown leaves no preset selected and the Send Preset
        // button disabled.
        m_selectedPreset = State.AvailablePresets
            .FirstOrDefault( p => p.Name == State.InvokeSelectedPresetName );

        // Result display and last result are copied back so a new instance shows what an earlier
        // one produced.
        m_result = State.InvokeResultText;
        m_resultImageBase64 = State.InvokeResultImageBase64;

        m_lastResult = State.InvokeLastResult;
        m_lastResultLabel = State.InvokeLastResultLabel;
    }

    //
    // Selection
    //

    private void OnCapabilityChanged( ChangeEventArgs e )
    {
        // A null value becomes an empty string, which clears the capability selection.
        State.InvokeSelectedCapabilityLabel = e.Value?.ToString() ?? string.Empty;
        // A new capability invalidates the command, its parameters and the shown result; State is
        // written first so RestoreFromState resolves the new selection from it.
        State.InvokeSelectedCommandName = string.Empty;
        State.InvokeParamValues.Clear();
        State.InvokeParamAttributes.Clear();
        ClearResult();

        RestoreFromState();
    }

    private void OnCommandChanged( ChangeEventArgs e )
    {
        State.InvokeSelectedCommandName = e.Value?.ToString() ?? string.Empty;
        // Old parameter input belongs to the previous command, so it is dropped before the new
        // command's inputs render.
        State.InvokeParamValues.Clear();
        State.InvokeParamAttributes.Clear();
        ClearResult();

        RestoreFromState();
    }

    private void OnPresetChanged( ChangeEventArgs e )
    {
        // Unlike the other handlers this keeps a null name and leaves the current result in place.
        State.InvokeSelectedPresetName = e.Value?.ToString();
        m_selectedPreset = State.AvailablePresets
            .FirstOrDefault( p => p.Name == State.InvokeSelectedPresetName );
    }

    /// <summary>
    /// Mirrors the child <see cref="CommandParameterInputs"/>' current raw input
    /// (values and attributes) into session state, so switching pages doesn't
    /// lose it. Fired via CommandParameterInputs.OnChanged.
    /// </summary>
    private Task OnParamInputsChangedAsync()
    {
        // Clearing before copying makes State an exact copy, so keys the child no longer has are
        // removed too.
        if( m_paramInputs != null )
        {
            State.InvokeParamValues.Clear();
            foreach( var kvp in m_paramInputs.RawParameterValues )
            {
                State.InvokeParamValues[kvp.Key] = kvp.Value;
            }

            State.InvokeParamAttributes.Clear();
            foreach( var kvp in m_paramInputs.RawParameterAttributes )
            {
                State.InvokeParamAttributes[kvp.Key] = kvp.Value;
            }
        }

        return Task.CompletedTask;
    }

    //
    // Sending
    //

    private async Task OnInvokeFormKeyDownAsync( KeyboardEventArgs e )
    {
        // Mirrors the Send button's disabled rule so Enter cannot send what the button would not.
        if( e.Key == "Enter" && m_selectedCommand != null && !m_isSending && State.IsConnected )
        {
            await SendAsync();
        }
    }

    private async Task SendAsync()
    {
        // Returns silently when nothing is selected, no target object exists or the child has not
        // rendered.
        if( m_selectedCommand == null || State.ActiveTarget == null || m_paramInputs == null )
            return;

        IReadOnlyDictionary<ICommandParameterDescription, CommandParameterValue> parameterValues;
        try
        {
            // Bad parameter input throws here; the message is shown as the result and nothing is
            // sent, with m_isSending never set.
            parameterValues = m_paramInputs.BuildParameterValues();
        }
        catch( Exception ex )
        {
            SetResultText( $"Parameter error: {ex.Message}" );
            return;
        }

        // Set before the first await, so the render Blazor does at that await shows "Sending…" and
        // disables the buttons.
        m_isSending = true;
        ClearResult();

        try
        {
            var result = await State.ActiveTarget.InvokeCommandAsync(
                m_selectedCommand, parameterValues );
            // The command name becomes the label used in the exported file name.
            ApplyResult( result, label: m_selectedCommand.Name );
        }
        catch( Exception ex )
        {
            SetResultText( $"Error: {ex.GetType().Name}: {ex.Message}" );
        }
        finally
        {
            // Reset in finally so the buttons re-enable after success and failure alike.
            m_isSending = false;
        }
    }

    private async Task SendPresetAsync()
    {
        if( m_selectedPreset == null )
            return;

        m_isSending = true;
        ClearResult();

        try
        {
            // The label for saving is the preset's name rather than a command name.
            var result = await State.SendPresetAsync( m_selectedPreset );
            ApplyResult( result, label: m_selectedPreset.Name );
        }
        catch( Exception ex )
        {
            SetResultText( $"Error: {ex.GetType().Name}: {ex.Message}" );
        }
        finally
        {
            m_isSending = false;
        }
    }

    //
    // Result rendering
    //

    // These wrappers keep the local field and the persisted session state in
    // sync, so switching pages doesn't lose the shown result.

    private void SetResultText( string text )
    {
        // Text and image are exclusive: setting one nulls or empties the other in both the field
        // and State.
        m_result = text;
        m_resultImageBase64 = null;
        State.InvokeResultText = text;
        State.InvokeResultImageBase64 = null;
    }

    private void SetResultImage( string base64 )
    {
        m_result = string.Empty;
        m_resultImageBase64 = base64;
        State.InvokeResultText = string.Empty;
        State.InvokeResultImageBase64 = base64;
    }

    private void SetLastResult( InvocationResult result, string label )
    {
        // Field and State copies are written together so SaveResultsAsync works after navigation
        // too.
        m_lastResult = result;
        m_lastResultLabel = label;
        State.InvokeLastResult = result;
        State.InvokeLastResultLabel = label;
    }

    private void ClearResult()
    {
        // Also drops the last result, which disables Save Results until the next send finishes.
        m_result = string.Empty;
        m_resultImageBase64 = null;
        m_lastResult = null;
        m_lastResultLabel = null;
        State.InvokeResultText = string.Empty;
        State.InvokeResultImageBase64 = null;
        State.InvokeLastResult = null;
        State.InvokeLastResultLabel = null;
    }

    /// <summary>
    /// Writes the last result to a file: the raw image bytes (BMP)
    /// or the JSON of the result (any other command) into the app directory's
    /// <c>ExportedResults</c> folder.
    /// </summary>
    private async Task SaveResultsAsync()
    {
        // The button is disabled in this case, but the check stays because the handler may run
        // after State changes.
        if( m_lastResult == null || m_lastResultLabel == null )
        {
            Toasts.Show( "No results to save yet.", NoticeKind.Error );
            return;
        }

        try
        {
            // A folder under the application's base directory; CreateDirectory does nothing when
            // it already exists.
            var dir = Path.Combine( AppContext.BaseDirectory, "ExportedResults" );
            Directory.CreateDirectory( dir );

            // The name is a local timestamp plus the sanitized label, for example a label
            // "Get/Status" becomes "Get_Status" because '/' is an invalid file name character.
            var baseName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{SanitizeForFileName( m_lastResultLabel )}";
            string fileName;
            // The format is chosen from the current display, which ApplyResult sets together with
            // the last result.
            if( m_resultImageBase64 != null )
            {
                // An image result is saved as its raw bytes.
                fileName = $"{baseName}.bmp";
                // The base64 string from the image renderer is decoded back to bytes and written
                // unchanged.
                var bytes = Convert.FromBase64String( m_resultImageBase64 );
                await File.WriteAllBytesAsync( Path.Combine( dir, fileName ), bytes );
            }
            else
            {
                fileName = $"{baseName}.json";
                // ToJson can return null; that case is written as the literal text "null".
                var root = ResultFormatter.ToJson( m_lastResult.Value, m_lastResult.InvokedCommands );
                var raw = root is null ? "null" : root.ToJsonString( s_exportJsonOptions );
                await File.WriteAllTextAsync( Path.Combine( dir, fileName ), raw );
            }

            Toasts.Show( $"Saved '{fileName}'.", NoticeKind.Success );
        }
        catch( Exception ex )
        {
            Toasts.Show( $"Save Results failed: {ex.Message}", NoticeKind.Error );
        }
    }

    private static string SanitizeForFileName( string name )
    {
        // Each invalid character is replaced with an underscore one at a time; the invalid set
        // comes from the host platform.
        foreach( var c in Path.GetInvalidFileNameChars() )
        {
            name = name.Replace( c, '_' );
        }
        return name;
    }

    /// <summary>
    /// Picks the display for a result: bitmap (raw image value), text, or the
    /// formatted result for everything else.
    /// </summary>
    private void ApplyResult( InvocationResult result, string label )
    {
        // Three outcomes: a rendered image, an image error text to show instead, or the formatted
        // result when neither applies.
        if( ResultImageRendering.TryRender( result, out var imageBase64, out var errorText ) )
        {
            SetResultImage( imageBase64! );
        }
        else if( errorText != null )
        {
            SetResultText( errorText );
        }
        else
        {
            SetResultText( ResultFormatter.FormatInvocationResult( result ) );
        }

        // Recorded after the display is set, so Save Results sees a matching image or text choice.
        SetLastResult( result, label );
    }

    //
    // IDisposable
    //

    public void Dispose()
    {
        // Pairs with the subscription in OnInitialized.
        State.Changed -= OnStateChanged;
    }
}
