/*
 * Shows a styled warning message only while Show is true, using the hard or the soft style.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.AgentOS.Blazor.Components.Shared;

public class TargetCapabilityWarningBanner : ComponentBase
{
    [Parameter] public bool Show { get; set; }
    [Parameter] public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so the hard style applies unless the caller sets it to false.
    /// </summary>
    [Parameter] public bool Hard { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (!Show) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "capability-warning " + (Hard ? "capability-warning-hard" : "capability-warning-soft"));
        b.AddContent(2, Message);
        b.CloseElement();
    }
}
