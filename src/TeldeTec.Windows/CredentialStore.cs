/*
 * Stores a StoredSession in the Windows Credential Manager as a generic credential under one fixed
 * target name, with the session serialized to UTF-8 JSON as the secret blob. Save replaces the
 * stored entry, Load reads and deserializes it and returns null when nothing usable is there, and
 * Clear deletes it. Native memory is managed by hand: this code frees the blob it passes to
 * CredWrite, and the buffer returned by CredRead is released with CredFree.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace TeldeTec.Windows;

internal static class CredentialStore
{
    private const string Target = "TeldeTec.Windows.Session";
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;

    public static void Save(StoredSession session)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(session));
        // The blob lives in unmanaged memory for the duration of the call and is freed in finally
        // whether or not the write succeeds.
        var blob = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new NativeCredential
            {
                Type = CredTypeGeneric,
                TargetName = Target,
                CredentialBlobSize = bytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName
            };
            // The Win32 error code is included because CredWrite itself reports only success or
            // failure.
            if (!CredWrite(ref cred, 0)) throw new InvalidOperationException($"无法保存安全凭证（{Marshal.GetLastWin32Error()}）");
        }
        finally { Marshal.FreeCoTaskMem(blob); }
    }

    public static StoredSession? Load()
    {
        if (!CredRead(Target, CredTypeGeneric, 0, out var ptr)) return null;
        try
        {
            var native = Marshal.PtrToStructure<NativeCredential>(ptr);
            // An empty blob, or any read or JSON error caught below, is treated as no stored
            // session.
            if (native.CredentialBlob == IntPtr.Zero || native.CredentialBlobSize <= 0) return null;
            var bytes = new byte[native.CredentialBlobSize];
            Marshal.Copy(native.CredentialBlob, bytes, 0, bytes.Length);
            return JsonSerializer.Deserialize<StoredSession>(bytes);
        }
        catch { return null; }
        finally { CredFree(ptr); }
    }

    /// <summary>
    /// The result is ignored, so clearing when nothing is stored simply does nothing.
    /// </summary>
    public static void Clear() => CredDelete(Target, CredTypeGeneric, 0);

    /// <summary>
    /// The fields mirror the native CREDENTIALW layout in order, and reordering or removing any of
    /// them breaks marshaling in both directions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, int flags);
    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out IntPtr credentialPtr);
    [DllImport("Advapi32.dll", SetLastError = true)]
    private static extern void CredFree(IntPtr credentialPtr);
    [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);
}
