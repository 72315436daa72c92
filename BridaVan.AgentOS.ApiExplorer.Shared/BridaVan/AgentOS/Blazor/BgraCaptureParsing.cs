/*
 * Turns a raw capture result, expected as an object array, into width, height and pixel bytes: the
 * first two long elements become width and height, the last byte array found becomes the pixels,
 * and anything else is skipped. Input that is not an object[] yields (0, 0, null).
 */
namespace BridaVan.AgentOS.Blazor;


public static class BgraCaptureParsing
{
    public static (int width, int height, byte[]? bytes) Parse(object? raw)
    {
        object?[]? arr = raw as object[];
        if (arr == null)
        {
            return (0, 0, null);
        }

        int w = 0, h = 0;
        int seen = 0;
        byte[]? bytes = null;

        foreach (object? el in arr)
        {
            if (el is byte[] b)
            {
                bytes = b;
                continue;
            }

            if (el is not long v)
            {
                continue;
            }

            // Longs after the first two are ignored, so extra numeric elements never overwrite the
            // dimensions.
            if (seen < 2)
            {
                if (seen == 0)
                {
                    w = (int)v;
                }
                else
                {
                    h = (int)v;
                }

                seen++;
            }
        }

        return (w, h, bytes);
    }
}
