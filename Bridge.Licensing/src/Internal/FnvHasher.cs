/*
 * Computes a 32-bit FNV-1a hash of a string, folding in each UTF-16 char value rather than encoded
 * bytes.
 */
namespace Bridge.Licensing.Internal
{
    internal sealed class FnvHasher
    {
        internal static uint ComputeHash(string text)
        {
            // Null input returns 0, while an empty string returns the starting offset basis
            // unchanged.
            uint hash = default;
            if (text != null)
            {
                hash =
                    0x811C9DC5;
                for (int index = 0; index < text.Length; index++)
                {
                    // XOR first, then multiply by the FNV prime; the product wraps modulo 2^32 in
                    // the default unchecked context.
                    hash = (text[index] ^ hash) * 0x1000193;
                }
            }

            return hash;
        }
    }
}
