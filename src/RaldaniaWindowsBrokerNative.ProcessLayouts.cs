/*
 * Gives managed layouts for Win32 process-creation, job-object and FILETIME structures. Each
 * struct copies its native counterpart field for field, so reordering or resizing a field corrupts
 * every call that passes it.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;

internal static partial class RaldaniaWindowsBrokerNative {
  private struct RuntimeProcessInfo {
    public IntPtr process;
    public IntPtr thread;
    public uint pid;
    public uint tid;
  }
  private struct RuntimeStartupInfo {
    public int cb;
    public IntPtr reserved, desktop, title;
    public uint x, y, xSize, ySize, xCount, yCount, fill, flags;
    public ushort show, reservedBytes;
    public IntPtr reservedPointer, stdin, stdout, stderr;
  }
  /// <summary>
  /// The extended startup form puts the plain startup block first, so cb has to carry this larger
  /// size when an attribute list is supplied.
  /// </summary>
  private struct RuntimeStartupInfoEx {
    public RuntimeStartupInfo startup;
    public IntPtr attributes;
  }
  private struct RuntimeJobBasic {
    public long processTime, jobTime;
    public uint flags;
    public UIntPtr minWorking, maxWorking;
    public uint activeProcesses;
    public UIntPtr affinity;
    public uint priority, scheduling;
  }
  /// <summary>
  /// The six ulongs are the job's I/O counters; they sit between the basic limits and the memory
  /// limits, as in the native extended-limit layout.
  /// </summary>
  private struct RuntimeJobExtended {
    public RuntimeJobBasic basic;
    public ulong readOps, writeOps, otherOps, readBytes, writeBytes, otherBytes;
    public UIntPtr processMemory, jobMemory, peakProcessMemory, peakJobMemory;
  }
  private struct NativeFileTime {
    internal uint LowDateTime;
    internal uint HighDateTime;
  }
}
