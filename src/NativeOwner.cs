/*
 * Pins a directory chain on a local NTFS volume by holding an open handle for every level, then
 * reads, writes, creates and removes small owner-only text files inside the last directory.
 * PinRoot opens the volume root and walks each path component through OpenChild, which resolves
 * names relative to the parent handle. CheckDirectory checks each directory's owner and DACL, and
 * every handle stays in a Root until it is disposed. Callers then pass Root.Handle to Read, Write,
 * CreateText, PrivateFile or Remove. Those methods reject reparse points, files with more than one
 * link, files over 4096 bytes, and any file whose DACL is not a single allow entry for the given
 * SID. Write stages its text in a temporary file and renames that file over the target through the
 * open handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

internal static class NativeOwner
{
    [DllImport("ntdll.dll")]
    private static extern int NtCreateFile(out SafeFileHandle handle, uint access,
        ref ObjectAttributes attributes, out IoStatusBlock status, IntPtr allocationSize,
        uint fileAttributes, uint shareAccess, uint disposition, uint options,
        IntPtr extendedAttributes, uint extendedAttributesSize);
    [DllImport("ntdll.dll")]
    private static extern int NtSetInformationFile(SafeFileHandle handle, out IoStatusBlock status,
        IntPtr information, uint length, int kind);
    [DllImport("ntdll.dll")] private static extern int RtlNtStatusToDosError(int status);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInfo info);
    [DllImport("advapi32.dll")]
    private static extern uint GetSecurityInfo(SafeFileHandle handle, uint type, uint requested,
        IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl, out IntPtr descriptor);
    [DllImport("advapi32.dll")] private static extern uint GetSecurityDescriptorLength(IntPtr descriptor);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string mount, StringBuilder volume, int capacity);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string root);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformationByHandleW(SafeFileHandle volume, IntPtr name,
        uint nameSize, out uint serial, out uint componentLength, out uint flags, StringBuilder filesystem, uint filesystemSize);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int informationClass, IntPtr buffer, uint size);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileExW(string source, string dest, uint flags);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLinkW(string newName, string existingName, IntPtr security);

    /// <summary>
    /// Opens an absolute path, here the volume name from PinRoot, with open-existing disposition.
    /// If the handle is invalid or CheckType rejects it, the handle is disposed before the
    /// exception is rethrown. On success the caller owns the handle.
    /// </summary>
    private static SafeFileHandle Open(string path, bool directory, out FileInfo info)
    {
        SafeFileHandle handle = CreateFileW(path,
            0x00020080U | (directory ? 0x00000001U : 0x80000000U),
            directory ? 3U : 1U, IntPtr.Zero, 3U, 0x02200000U, IntPtr.Zero);
        try
        {
            if (handle.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            info = CheckType(handle, directory);
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the handle's file information after three checks: the reparse bit must be clear, the
    /// directory bit must match the expected kind, and a file must have exactly one link.
    /// Directories skip the link check. Callers reuse the returned sizes in CheckPrivateFile.
    /// </summary>
    private static FileInfo CheckType(SafeFileHandle handle, bool directory)
    {
        FileInfo result;
        if (!GetFileInformationByHandle(handle, out result))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        if ((result.Attributes & 0x400U) != 0)
            throw new InvalidDataException("reparse");
        if (((result.Attributes & 0x10U) != 0) != directory)
            throw new InvalidDataException("type");
        if (!directory && result.Links != 1)
            throw new InvalidDataException("links");
        return result;
    }

    /// <summary>
    /// Accepts only one path component. For example, "a:b" fails on the colon, "logs." fails on the
    /// trailing dot, "x\y" fails on the separator, and an empty part from a doubled backslash also
    /// fails.
    /// </summary>
    private static void CheckChildName(string name)
    {
        if (string.IsNullOrEmpty(name) || name == "." || name == ".." ||
            name.EndsWith(".") || name.EndsWith(" ") ||
            name.IndexOfAny(new[] { '\\', '/', ':', '\0' }) >= 0)
        {
            throw new InvalidDataException("not a child name");
        }
    }

    internal static SafeFileHandle OpenChild(SafeFileHandle parent, string name,
        bool directory, byte[] newSecurity = null, bool writerLock = false,
        bool deleting = false)
    {
        CheckChildName(name);
        // NtCreateFile is the handle-relative API. Ordinary CreateFileW must
        // never interpret a child name as an absolute drive, UNC, or \\?\ path.
        IntPtr utf16 = Marshal.StringToHGlobalUni(name);
        // The UNICODE_STRING lives in unmanaged memory and points at the HGlobal copy of the name.
        // It, the name and the optional descriptor copy are all freed in finally, after
        // NtCreateFile has returned.
        IntPtr unicode = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
        IntPtr securityPointer = IntPtr.Zero;
        bool referenced = false;
        try
        {
            if (newSecurity != null)
            {
                securityPointer = Marshal.AllocHGlobal(newSecurity.Length);
                Marshal.Copy(newSecurity, 0, securityPointer, newSecurity.Length);
            }
            // The add-ref keeps the parent's raw handle valid while it sits in RootDirectory. The
            // release in finally runs only when referenced shows the add-ref succeeded.
            parent.DangerousAddRef(ref referenced);
            // Length is a byte count with no terminator, so "state" gives 10. checked makes any
            // name longer than 32767 characters throw OverflowException instead of wrapping
            // around.
            ushort length = checked((ushort)(name.Length * 2));
            Marshal.StructureToPtr(new UnicodeString {
                Length = length, MaximumLength = length, Buffer = utf16
            }, unicode, false);
            ObjectAttributes attributes = new ObjectAttributes {
                Length = Marshal.SizeOf(typeof(ObjectAttributes)),
                RootDirectory = parent.DangerousGetHandle(),
                ObjectName = unicode, Attributes = 0x40U | 0x1000U,
                SecurityDescriptor = securityPointer
            };
            SafeFileHandle handle;
            IoStatusBlock status;
            // A non-null newSecurity means create. It changes the access mask, share mode and
            // disposition, and the descriptor is applied to the new object.
            bool isCreate = newSecurity != null;
            // The access mask depends on the purpose. Directories get list and attribute
            // reads, plus DELETE when deleting. A writer lock gets read, write and append; a
            // create gets read, write and delete; otherwise a file gets read, plus DELETE when
            // deleting.
            int nt = NtCreateFile(out handle,
                directory
                    ? 0x00120081U | (deleting ? 0x00010000U : 0U)
                    : writerLock ? 0x0012019FU
                    : isCreate ? 0xC0130080U
                    : deleting ? 0x80130080U : 0x80120080U,
                ref attributes, out status, IntPtr.Zero, 0,
                directory ? (name == ".core-execution-lock" ? 0x00000007U : 0x00000003U)
                          : writerLock ? 0x00000001U
                          : isCreate ? 0U : 0x00000001U,
                writerLock ? 0x00000003U : isCreate ? 0x00000002U : 0x00000001U,
                0x00000020U | (directory ? 0x00000001U : 0x00000040U),
                IntPtr.Zero, 0);
            // The marshalled handle is disposed if one was set. The status the code treats as a
            // reparse stop throws the same "reparse" error as CheckType. Every other status is
            // converted to a Win32 code, so PinRoot and Write can match on NativeErrorCode.
            if (nt < 0)
            {
                if (handle != null) handle.Dispose();
                if (nt == unchecked((int)0xC000050B)) throw new InvalidDataException("reparse");
                throw new Win32Exception(RtlNtStatusToDosError(nt));
            }
            return handle;
        }
        finally
        {
            if (securityPointer != IntPtr.Zero) Marshal.FreeHGlobal(securityPointer);
            if (referenced) parent.DangerousRelease();
            Marshal.FreeHGlobal(unicode);
            Marshal.FreeHGlobal(utf16);
        }
    }

    /// <summary>
    /// The child is opened without create and revalidated by CheckType. ReadOwner then checks size
    /// and ACL before any text is returned, and the handle is disposed on every path.
    /// </summary>
    internal static string ReadChild(SafeFileHandle parent, string name, SecurityIdentifier sid)
    {
        using (SafeFileHandle child = OpenChild(parent, name, false))
            return ReadOwner(child, CheckType(child, false), sid);
    }

    /// <summary>
    /// Copies the handle's descriptor into a managed array sized by GetSecurityDescriptorLength,
    /// then frees the native block in finally. A nonzero result becomes a Win32Exception.
    /// </summary>
    private static RawSecurityDescriptor Security(SafeFileHandle handle)
    {
        IntPtr pointer;
        uint result = GetSecurityInfo(handle, 1, 5, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out pointer);
        if (result != 0) throw new Win32Exception(unchecked((int)result));
        try
        {
            byte[] raw = new byte[GetSecurityDescriptorLength(pointer)];
            Marshal.Copy(pointer, raw, 0, raw.Length);
            return new RawSecurityDescriptor(raw, 0);
        }
        finally { LocalFree(pointer); }
    }

    /// <summary>
    /// Accepts the given user, LocalSystem, Administrators, and one further SID matched by its
    /// string form. A null SID is never accepted.
    /// </summary>
    private static bool TrustedDirectoryPrincipal(SecurityIdentifier other, SecurityIdentifier user)
    {
        return other != null && (other.Equals(user) ||
            other.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
            other.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
            other.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
    }

    /// <summary>
    /// The DACL must be present and the owner accepted by TrustedDirectoryPrincipal. When end is
    /// set, the owner must be sid itself. Every entry must be a non-callback allow or deny
    /// CommonAce. For example, a directory owned by Administrators passes as an intermediate level
    /// but throws when end is true.
    /// </summary>
    internal static void CheckDirectory(SafeFileHandle handle, SecurityIdentifier sid, bool end)
    {
        CheckType(handle, true);
        RawSecurityDescriptor descriptor = Security(handle);
        if (descriptor.DiscretionaryAcl == null ||
            !TrustedDirectoryPrincipal(descriptor.Owner, sid) ||
            (end && !sid.Equals(descriptor.Owner)))
            throw new InvalidDataException("directory acl");
        foreach (GenericAce generic in descriptor.DiscretionaryAcl)
        {
            CommonAce ace = generic as CommonAce;
            if (ace == null || ace.IsCallback || (ace.AceQualifier != AceQualifier.AccessAllowed && ace.AceQualifier != AceQualifier.AccessDenied))
                throw new InvalidDataException("directory acl");
            if (ace.AceQualifier == AceQualifier.AccessDenied || TrustedDirectoryPrincipal(ace.SecurityIdentifier, sid))
                continue;
            // A non-inherited allow entry for another principal that carries any of these rights
            // fails the check on intermediate directories; inherit-only entries are
            // skipped there because they never apply to the directory itself. On the final
            // directory, any allow entry for an untrusted principal fails.
            if (end || ((ace.AceFlags & AceFlags.InheritOnly) == 0 && (ace.AccessMask & 0x500D0152) != 0))
                throw new InvalidDataException("directory acl");
        }
    }

    /// <summary>
    /// Holds handles from the volume root down to the deepest opened directory, in the order they
    /// were opened. Handle returns the last one and throws when the list is empty. Dispose closes
    /// them deepest first.
    /// </summary>
    internal sealed class Root : IDisposable
    {
        internal readonly List<SafeFileHandle> Handles = new List<SafeFileHandle>();
        internal SafeFileHandle Handle { get { return Handles[Handles.Count - 1]; } }
        public void Dispose()
        {
            for (int i = Handles.Count - 1; i >= 0; i--) Handles[i].Dispose();
        }
    }

    /// <summary>
    /// root must already be in full, normalized form on a drive-letter volume with drive type 3,
    /// and it must have at least one component. For example, "C:\" fails the length check and
    /// "C:\a\..\b" fails the GetFullPath comparison.
    /// </summary>
    internal static Root PinRoot(string root, SecurityIdentifier sid, bool create)
    {
        string drive = Path.GetPathRoot(root);
        if (drive == null || drive.Length != 3 || drive[1] != ':' || drive[2] != '\\' ||
            GetDriveTypeW(drive) != 3 || !string.Equals(root, Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) || root.Length <= 3)
            throw new InvalidDataException("root");
        StringBuilder volume = new StringBuilder(64);
        if (!GetVolumeNameForVolumeMountPointW(drive, volume, volume.Capacity))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        Root result = new Root();
        try
        {
            FileInfo volumeInfo;
            // The first handle is the volume root, opened by the name
            // GetVolumeNameForVolumeMountPointW returned. It must report NTFS and pass
            // CheckDirectory before any component is walked.
            result.Handles.Add(Open(volume.ToString(), true, out volumeInfo));
            StringBuilder filesystem = new StringBuilder(32);
            uint serial, components, flags;
            if (!GetVolumeInformationByHandleW(result.Handle, IntPtr.Zero, 0,
                out serial, out components, out flags, filesystem, (uint)filesystem.Capacity))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if (filesystem.ToString() != "NTFS") throw new InvalidDataException("filesystem");
            CheckDirectory(result.Handle, sid, false);
            // Each part is opened relative to the current Handle, and adding it moves Handle one
            // level down. For example, "C:\data\app" walks "data" and then "app". A trailing
            // backslash leaves an empty last part, which CheckChildName rejects.
            foreach (string part in root.Substring(3).Split('\\'))
            {
                SafeFileHandle child;
                // With create set, a missing part is created with inheritable private security. If
                // creation reports error 183 because the name appeared meanwhile, the part is
                // reopened plainly. CheckDirectory then validates it either way.
                try { child = OpenChild(result.Handle, part, true); }
                catch (Win32Exception missing) when (create && missing.NativeErrorCode == 2)
                {
                    try { child = OpenChild(result.Handle, part, true, PrivateSecurity(sid, true)); }
                    catch (Win32Exception racing) when (racing.NativeErrorCode == 183) { child = OpenChild(result.Handle, part, true); }
                }
                result.Handles.Add(child);
                CheckDirectory(child, sid, false);
            }
            // The final directory is checked again with end true. Its owner must be sid itself,
            // and any allow entry for a principal outside the accepted set fails, including
            // inherit-only entries.
            CheckDirectory(result.Handle, sid, true);
            return result;
        }
        catch
        {
            // Closes every handle added so far, so a failed walk leaves nothing open.
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the rename buffer by hand. Byte 0 holds the replace flag, the pointer-sized
    /// RootDirectory slot stays zero, then come a 4-byte name length and the UTF-16 name. On
    /// 64-bit, offsets are 8, 16 and 20, so "new" gives 8 unit bytes, a length of 6 and a 32-byte
    /// buffer.
    /// </summary>
    internal static void RenameWithinDirectory(SafeFileHandle file, string name, bool replace = true)
    {
        // FILE_RENAME_INFO is relative to RootDirectory and treats FileName as a
        // component name. Never pass an absolute target path here.
        CheckChildName(name);
        byte[] units = Encoding.Unicode.GetBytes(name + "\0");
        // The rename information is not naturally aligned across x64
        // padding. Allocate a native buffer and use explicit byte offsets for
        // BOOLEAN ReplaceIfExists and DWORD FileNameLength.
        int rootOffset = IntPtr.Size;
        int lengthOffset = rootOffset + IntPtr.Size;
        int nameOffset = lengthOffset + 4;
        byte[] all = new byte[nameOffset + units.Length + 4];
        Array.Copy(units, 0, all, nameOffset, units.Length);
        IntPtr buffer = Marshal.AllocHGlobal(all.Length);
        try
        {
            Marshal.Copy(all, 0, buffer, all.Length);
            Marshal.WriteByte(buffer, 0, replace ? (byte)1 : (byte)0);
            // Subtracting 2 leaves the copied terminator out of FileNameLength. The terminator and
            // the 4 extra bytes stay zero padding.
            Marshal.WriteInt32(buffer, lengthOffset, units.Length - 2);
            IoStatusBlock status;
            int nt = NtSetInformationFile(file, out status, buffer, (uint)all.Length, 10);
            if (nt < 0) throw new Win32Exception(RtlNtStatusToDosError(nt));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Builds an SDDL descriptor with owner sid and a protected DACL holding one full-access allow
    /// entry for sid. Directories add object and container inheritance, so the entry flows to
    /// children. For files this is the shape CheckPrivateFile accepts.
    /// </summary>
    internal static byte[] PrivateSecurity(SecurityIdentifier sid, bool directory)
    {
        RawSecurityDescriptor descriptor = new RawSecurityDescriptor(
            "O:" + sid.Value + "D:P(A;" + (directory ? "OICI" : "") + ";FA;;;" + sid.Value + ")");
        byte[] raw = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(raw, 0);
        return raw;
    }

    /// <summary>
    /// Any nonzero SizeHigh or a SizeLow above 4096 fails first. The owner must then equal sid, and
    /// the DACL must hold exactly one non-callback allow entry for sid. That entry's mask must
    /// include every bit of 0x1F01FF, and extra bits are tolerated.
    /// </summary>
    private static void CheckPrivateFile(SafeFileHandle handle, FileInfo info, SecurityIdentifier sid)
    {
        if (info.SizeHigh != 0 || info.SizeLow > 4096) throw new InvalidDataException("size");
        RawSecurityDescriptor descriptor = Security(handle);
        RawAcl acl = descriptor.DiscretionaryAcl;
        if (!sid.Equals(descriptor.Owner) || acl == null || acl.Count != 1)
            throw new InvalidDataException("acl");
        CommonAce ace = acl[0] as CommonAce;
        if (ace == null || ace.IsCallback || ace.AceQualifier != AceQualifier.AccessAllowed ||
            !sid.Equals(ace.SecurityIdentifier) || (ace.AccessMask & 0x1F01FF) != 0x1F01FF)
            throw new InvalidDataException("acl");
    }

    /// <summary>
    /// Decodes as UTF-8 without BOM detection and throws on invalid bytes instead of substituting
    /// characters. The size check has already capped the input at 4096 bytes.
    /// </summary>
    private static string ReadOwner(SafeFileHandle handle, FileInfo info, SecurityIdentifier sid)
    {
        CheckPrivateFile(handle, info, sid);
        using (FileStream stream = new FileStream(handle, FileAccess.Read))
        using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), false, 4096))
            return reader.ReadToEnd();
    }

    /// <summary>
    /// Writes a single true byte to set delete-on-close on the open object. The handle needs delete
    /// access, which create-mode OpenChild and OpenDeleteChild request.
    /// </summary>
    internal static void Delete(SafeFileHandle handle)
    {
        // FILE_DISPOSITION_DELETE removes the currently opened name. Keeping
        // that name opened by a validator below protects the stable owner from
        // a same-name replacement between the final validation and deletion.
        IntPtr disposition = Marshal.AllocHGlobal(1);
        try
        {
            Marshal.WriteByte(disposition, 1);
            if (!SetFileInformationByHandle(handle, 4, disposition, 1))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(disposition); }
    }

    /// <summary>
    /// mutex is passed through as writerLock. The returned handle has passed the type and
    /// private-ACL checks, and on any failure it is disposed before the exception is rethrown.
    /// </summary>
    internal static SafeFileHandle PrivateFile(SafeFileHandle dir, string name,
        SecurityIdentifier sid, bool create, bool mutex)
    {
        SafeFileHandle handle = OpenChild(dir, name, false,
            create ? PrivateSecurity(sid, false) : null, mutex);
        try
        {
            CheckPrivateFile(handle, CheckType(handle, false), sid);
            return handle;
        }
        catch { handle.Dispose(); throw; }
    }

    internal static string Read(SafeFileHandle dir, string name, SecurityIdentifier sid)
    {
        return ReadChild(dir, name, sid);
    }

    /// <summary>
    /// Opening with delete access, validating and deleting all use one handle, so the object that
    /// passed the checks is the one removed.
    /// </summary>
    internal static void Remove(SafeFileHandle dir, string name, SecurityIdentifier sid)
    {
        using (SafeFileHandle handle = OpenDeleteChild(dir, name))
        {
            CheckPrivateFile(handle, CheckType(handle, false), sid);
            Delete(handle);
        }
    }

    /// <summary>
    /// The text is encoded strictly and its size checked before the file is opened. Unencodable
    /// text, such as a lone surrogate, or text over 4096 bytes therefore never creates a file.
    /// Flush(true) pushes the bytes to disk before the handle closes.
    /// </summary>
    internal static void CreateText(SafeFileHandle dir, string name,
        SecurityIdentifier sid, string text)
    {
        byte[] raw = new UTF8Encoding(false, true).GetBytes(text);
        if (raw.Length > 4096) throw new InvalidDataException("size");
        using (SafeFileHandle handle = PrivateFile(dir, name, sid, true, false))
        using (FileStream stream = new FileStream(handle, FileAccess.Write))
        {
            stream.Write(raw, 0, raw.Length);
            stream.Flush(true);
        }
    }

    /// <summary>
    /// The first open only validates an existing target. Error 2 (no target) is tolerated, but any
    /// other failure, including a failed ACL check, aborts before anything is written.
    /// </summary>
    internal static void Write(SafeFileHandle dir, string name,
        SecurityIdentifier sid, string text)
    {
        byte[] raw = new UTF8Encoding(false, true).GetBytes(text);
        if (raw.Length > 4096) throw new InvalidDataException("size");
        try { using (PrivateFile(dir, name, sid, false, false)) { } }
        catch (Win32Exception exception) { if (exception.NativeErrorCode != 2) throw; }
        // The temporary name is ".core-owner-" plus 32 hex digits, created with private security
        // next to the target.
        using (SafeFileHandle handle = PrivateFile(dir, ".core-owner-" + Guid.NewGuid().ToString("N"), sid, true, false))
        using (FileStream stream = new FileStream(handle, FileAccess.Write))
        {
            try
            {
                stream.Write(raw, 0, raw.Length);
                stream.Flush(true);
                // replace defaults to true, so the renamed temporary file takes over an existing
                // target name. If writing or renaming fails, the temporary file is marked for
                // deletion before the exception is rethrown.
                RenameWithinDirectory(handle, name);
            }
            catch { Delete(handle); throw; }
        }
    }

    private static SafeFileHandle OpenDeleteChild(SafeFileHandle parent, string name)
    {
        return OpenChild(parent, name, false, null, false, true);
    }

    /// <summary>
    /// Length must hold the marshalled size of this struct, and SecurityQualityOfService stays
    /// zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ObjectAttributes
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatusBlock
    {
        public IntPtr Status;
        public UIntPtr Information;
    }

    /// <summary>
    /// Length and MaximumLength are byte counts, not character counts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }

    /// <summary>
    /// Sequential layout for GetFileInformationByHandle output. The size is split into SizeHigh and
    /// SizeLow words, and Links is the link count CheckType tests.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
}
