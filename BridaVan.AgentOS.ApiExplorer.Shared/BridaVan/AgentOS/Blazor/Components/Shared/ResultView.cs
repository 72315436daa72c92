/*
 * Renders a labelled result panel that shows either a Base64 image or read-only text, with an
 * optional area of caller-supplied actions below it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.AgentOS.Blazor.Components.Shared;

public class ResultView : ComponentBase
{
    [Parameter] public string Label { get; set; } = "Result";
    [Parameter] public string Text { get; set; } = string.Empty;
    [Parameter] public string? ImageBase64 { get; set; }
    [Parameter] public RenderFragment? Actions { get; set; }
    [Parameter] public int Rows { get; set; } = 12;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "panel-section result-section");

        b.OpenElement(2, "label");
        b.AddContent(3, Label);
        b.CloseElement();

        // Any non-null ImageBase64, even an empty string, replaces the text box, and Text is then
        // not shown; the data URI always declares the image as BMP.
        if (ImageBase64 is not null)
        {
            b.OpenElement(4, "img");
            b.AddAttribute(5, "src", "data:image/bmp;base64," + ImageBase64);
            b.AddAttribute(6, "class", "result-image");
            b.AddAttribute(7, "alt", "capture");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(8, "textarea");
            b.AddAttribute(9, "class", "result-box");
            b.AddAttribute(10, "rows", Rows);
            // Added with no value, so it renders as the bare boolean attribute that makes the
            // textarea read-only.
            b.AddAttribute(11, "readonly");
            b.AddContent(12, Text);
            b.CloseElement();
        }

        if (Actions is not null)
        {
            b.OpenElement(13, "div");
            b.AddAttribute(14, "class", "result-actions");
            b.AddContent(15, Actions);
            b.CloseElement();
        }

        b.CloseElement();
    }
}
