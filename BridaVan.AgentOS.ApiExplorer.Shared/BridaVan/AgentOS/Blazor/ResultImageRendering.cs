/*
 * Produces a base64-encoded BMP for a result made of exactly one command with exactly one
 * image-typed result. BgraCaptureParsing extracts width, height and pixels from the raw value, the
 * sizes are checked, and BmpEncoder builds the file. TryRender returns false with no error text
 * when the result is not an image. It returns false with a diagnostic, including the text
 * rendering of the result, when the image cannot be parsed.
 */
using System;
using BridaVan.AgentOS.Automation;

namespace BridaVan.AgentOS.Blazor;

public static class ResultImageRendering
{
    /// <summary>
    /// ImageDescription.TypeId (GetScreenshot returns a BGRA8 image, not a scalar).
    /// </summary>
    private const uint ImageTypeId = 1056703750u;

    public static bool IsSingleImageResult(InvocationResult result)
    {
        if (result.InvokedCommands.Count != 1)
        {
            return false;
        }

        ICommandDescription command = result.InvokedCommands[0];
        if (command.ResultDescriptions.Count != 1)
        {
            return false;
        }

        // The dictionary holds exactly one entry at this point, so the first value decides the
        // answer.
        foreach (ICommandResultDescription desc in command.ResultDescriptions.Values)
        {
            return desc.TypeId == ImageTypeId;
        }

        return false;
    }

    public static bool TryRender(InvocationResult result, out string? base64, out string? errorText)
    {
        base64 = null;
        errorText = null;
        if (!IsSingleImageResult(result))
        {
            return false;
        }

        (int width, int height, byte[]? bytes) = BgraCaptureParsing.Parse(result.Value);
        // The byte count must equal width*height*4 to fill the encoder's fixed-size buffer
        // exactly. For example, 100×50 needs 20000 bytes.
        if (bytes == null || width <= 0 || height <= 0 || bytes.Length != width * height * 4)
        {
            errorText = $"Image result: could not parse result — w={width} h={height} " +
                        $"bytes={(bytes != null ? bytes.Length : 0)} (raw: {ResultFormatter.Format(result.Value)})";
            return false;
        }

        byte[] bmp = BmpEncoder.EncodeBgra(width, height, bytes);
        base64 = Convert.ToBase64String(bmp);
        return true;
    }
}
