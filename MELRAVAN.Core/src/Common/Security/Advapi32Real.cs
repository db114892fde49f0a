/*
 * Wraps the Windows Credential Manager calls in advapi32 that write, read and delete a credential
 * entry. CredWrite copies the target, comment and user name into unmanaged UTF-16 buffers, pins
 * the password bytes, and builds a NativeCredential that points at them. Its finally block
 * releases all of these whether the native call succeeds or throws. CredRead copies only the
 * stored user name out of the buffer the system allocates, then releases that buffer with
 * CredFree. Each method signals failure through its bool result plus the Win32 error captured
 * right after the native call, and reports 0 on success.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace MELRAVAN.Common.Security
{
    /// <summary>
    /// Real <see cref="IAdvapi32"/> over <c>advapi32</c> P/Invoke: argument marshaling and the
    /// <c>out IntPtr</c> credential-out handling only. Everything managed is copied out before
    /// <see cref="CredFree"/>; the blob pointer is never handed to callers.
    /// </summary>
    internal sealed class Advapi32Real : IAdvapi32
    {
        public bool CredWrite(string targetName, string username, byte[] passwordBytes, string comment,
                              uint type, uint persist, out int lastError)
        {
            // Every pointer starts at IntPtr.Zero, so if an allocation throws part way the finally
            // block frees only the buffers that were actually allocated.
            IntPtr targetPtr = IntPtr.Zero, commentPtr = IntPtr.Zero, userPtr = IntPtr.Zero;
            // blobPinned records whether a GCHandle was really allocated, because the default
            // handle must not be freed.
            GCHandle blobHandle = default; bool blobPinned = false;
            try
            {
                targetPtr = Marshal.StringToCoTaskMemUni(targetName);
                // A null comment is passed as a null pointer, so the entry is written without a
                // comment.
                commentPtr = comment != null ? Marshal.StringToCoTaskMemUni(comment) : IntPtr.Zero;
                userPtr = Marshal.StringToCoTaskMemUni(username);
                IntPtr blobPtr = IntPtr.Zero;
                // An empty password is written with a null blob pointer and a size of 0, and no
                // handle is allocated.
                if (passwordBytes.Length > 0)
                {
                    // Pinning stops the garbage collector from moving the array while native code
                    // reads from its address; the handle is released in finally.
                    blobHandle = GCHandle.Alloc(passwordBytes, GCHandleType.Pinned); blobPinned = true;
                    blobPtr = blobHandle.AddrOfPinnedObject();
                }
                // CredentialBlobSize is a byte count, so a 12-byte password gives 12, and the blob
                // is stored exactly as passed, with no encoding added here.
                var credential = new NativeCredential
                {
                    Flags = 0, Type = type, TargetName = targetPtr, Comment = commentPtr,
                    LastWritten = default,
                    CredentialBlobSize = (uint)passwordBytes.Length, CredentialBlob = blobPtr,
                    Persist = persist, AttributeCount = 0, Attributes = IntPtr.Zero,
                    TargetAlias = IntPtr.Zero, UserName = userPtr,
                };
                bool ok = CredWriteNative(ref credential, 0);
                // The error is read at once because the import sets SetLastError; any later
                // interop call could overwrite it.
                lastError = ok ? 0 : Marshal.GetLastWin32Error();
                return ok;
            }
            finally
            {
                if (blobPinned) blobHandle.Free();
                if (targetPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(targetPtr);
                if (commentPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(commentPtr);
                if (userPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(userPtr);
            }
        }

        public bool CredRead(string targetName, uint type, out string storedUsername, out int lastError)
        {
            IntPtr outPtr;
            bool ok = CredReadNative(targetName, type, 0, out outPtr);
            if (!ok) { storedUsername = null; lastError = Marshal.GetLastWin32Error(); return false; }
            try
            {
                // Only the user name is copied out; the blob in the returned structure is never
                // read, and nothing points into the buffer after CredFree.
                var cred = Marshal.PtrToStructure<NativeCredential>(outPtr);
                storedUsername = cred.UserName != IntPtr.Zero ? Marshal.PtrToStringUni(cred.UserName) : null;
                lastError = 0;          // a successful read is reported as 0
                return true;
            }
            finally { CredFree(outPtr); }   // ALWAYS free CredRead's out buffer (success path only)
        }

        public bool CredDelete(string targetName, uint type, out int lastError)
        {
            bool ok = CredDeleteNative(targetName, type, 0);
            lastError = ok ? 0 : Marshal.GetLastWin32Error();
            return ok;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredWriteW")]
        private static extern bool CredWriteNative([In] ref NativeCredential credential, uint flags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredReadW")]
        private static extern bool CredReadNative(string targetName, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CredDeleteW")]
        private static extern bool CredDeleteNative(string targetName, uint type, uint flags);

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CredFree")]
        private static extern void CredFree(IntPtr buffer);

        /// <summary>
        /// Field order and types mirror the native credential layout that the sequential marshaling
        /// relies on, so reordering or retyping a field corrupts both writes and reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public uint Flags;
            public uint Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }
    }
}
