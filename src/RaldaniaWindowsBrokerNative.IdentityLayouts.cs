/*
 * Gives managed layouts for Win32 structures used in process snapshots and access-token queries,
 * so they can be passed to native calls. Field order and widths must match the native definitions,
 * because marshaling copies the fields in declaration order.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;

internal static partial class RaldaniaWindowsBrokerNative {
  /// <summary>
  /// Unicode CharSet makes ExeFile marshal as UTF-16, which matches the wide PROCESSENTRY32W form;
  /// Size must hold this struct's marshaled size before a snapshot call reads it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
  private struct ProcessEntry32 {
    internal uint Size, Usage, ProcessId;
    internal IntPtr DefaultHeapId;
    internal uint ModuleId, Threads, ParentProcessId;
    internal int BasePriority;
    internal uint Flags;
    /// <summary>
    /// The 260-character buffer sits inline in the struct, and longer names are cut off to fit.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]
    internal string ExeFile;
  }
  private struct Luid {
    internal uint LowPart;
    internal int HighPart;
  }
  private struct SecurityAttributes {
    internal int Length;
    internal IntPtr SecurityDescriptor;
    internal int InheritHandle;
  }
  private struct SidAndAttributes {
    internal IntPtr Sid;
    internal uint Attributes;
  }
  private struct TokenStatistics {
    internal Luid TokenId;
    internal Luid AuthenticationId;
    internal long ExpirationTime;
    internal int TokenType;
    internal int ImpersonationLevel;
    internal uint DynamicCharged;
    internal uint DynamicAvailable;
    internal uint GroupCount;
    internal uint PrivilegeCount;
    internal Luid ModifiedId;
  }
  /// <summary>
  /// These values are the native TOKEN_INFORMATION_CLASS numbers, and only the classes listed here
  /// can be named.
  /// </summary>
  private enum TokenInformationClass {
    TokenUser = 1,
    TokenGroups = 2,
    TokenStatistics = 10,
    TokenSessionId = 12,
    TokenElevation = 20,
    TokenIntegrityLevel = 25
  }
}
