/*
 * Decodes an entire byte array with the given encoding by passing its full length to the
 * offset-and-count overload.
 */
namespace System.Text;

public static class EncodingEx
{
    public static string GetString(this Encoding enc, byte[] data)
    {
        return enc.GetString(data, 0, data.Length);
    }
}
