using System;

/// <summary>
/// Resource decryption is not part of this program: nothing here decodes.
/// </summary>
public static class RC4
{
    public static byte[] Decrypt(byte[] key, byte[] data)
    {
        throw new NotSupportedException("Resource decryption is not part of this program.");
    }
}
