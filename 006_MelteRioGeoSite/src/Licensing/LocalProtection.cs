/*
 * Encrypts and decrypts byte arrays with the Windows data protection API in crypt32. Both public
 * methods go through Transform. It copies the input into unmanaged memory, makes the native call
 * and copies the result into a new managed array. It then releases both native buffers, whether
 * the call succeeded or not.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MelteRio.GeoSite.Licensing;

internal static class LocalProtection
{
    /// <summary>
    /// Sequential layout lets the length-and-pointer pair marshal as the native blob structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Length;
        public nint Data;
    }

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint pointer);

    public static byte[] Protect(byte[] bytes) => Transform(bytes, true);
    public static byte[] Unprotect(byte[] bytes) => Transform(bytes, false);

    private static byte[] Transform(byte[] bytes, bool protect)
    {
        var input = new Blob { Length = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        var output = new Blob();
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            if (!(protect
                ? CryptProtectData(ref input, null, nint.Zero, nint.Zero, nint.Zero, 0x01, out output)
                : CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 0x01, out output)))
            {
                // Reports the last Win32 error, which the SetLastError setting on the import
                // preserves for this read.
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            var result = new byte[output.Length];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            // The unmanaged copy of the input is zeroed before it is freed. The caller's own array
            // is left unchanged.
            for (var index = 0; index < bytes.Length; index++)
            {
                Marshal.WriteByte(input.Data, index, 0);
            }

            Marshal.FreeHGlobal(input.Data);
            // The native call allocates the output buffer, so it is released with LocalFree rather
            // than FreeHGlobal. A zero pointer means there is nothing to free.
            if (output.Data != nint.Zero)
            {
                _ = LocalFree(output.Data);
            }
        }
    }
}
