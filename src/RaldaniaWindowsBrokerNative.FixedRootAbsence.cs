/*
 * Runs a startup probe that refuses to proceed while another copy of this helper, with the same
 * image hash and user, is running. It also holds helpers for one public named-pipe exchange, pipe
 * creation and connection waits, peer and process verification, and strict parsing of
 * tab-separated control lines. RunAssertFixedRootAbsent reads one line from stdin, validates it,
 * checks the caller's identity, scans the process list, and answers on stdout. Parse and grammar
 * failures raise NativeFailure with 64, token-reading failures with 65, and most identity or
 * process mismatches with 66. Failures on the private parent pipe use 65, and a failed
 * RevertToSelf terminates with 68.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

internal static partial class RaldaniaWindowsBrokerNative {
  /// <summary>
  /// Returns 0 only after every check passes; every rejection leaves through a NativeFailure. The
  /// startup handshake timeout bounds the stdin read, while the timeout carried in the line itself
  /// bounds only the reply write.
  /// </summary>
  private static int RunAssertFixedRootAbsent() {
    var stdinStream = Console.OpenStandardInput();
    var stdoutStream = Console.OpenStandardOutput();
    var probeLine = ReadAsciiLine(
        stdinStream,
        MaximumControlLineBytes,
        DeadlineAfter(StartupHandshakeTimeoutMilliseconds));
    // Exactly five fields are accepted: a tag, two 64-character lowercase hex values, a timeout
    // and the literal END. For example, "TAG\t<64 hex>\t<64 hex>\t5000\tEND" passes if 5000 lies
    // within the timeout bounds.
    var probeFields = SplitControlLine(probeLine, 5);
    if (!FixedEquals(probeFields[0], FixedRootAbsenceTag)
        || !IsLowerHex(probeFields[1], 64)
        || !IsLowerHex(probeFields[2], 64)
        || !FixedEquals(probeFields[4], "END")) {
      throw new NativeFailure(64);
    }
    // The timeout is parsed only after the tag, hex and terminator checks, so a malformed line is
    // rejected with 64 before its timeout is looked at.
    var probeTimeoutMilliseconds = ParseTimeout(probeFields[3]);
    var probeIdentity = ReadCurrentIdentity();
    RequireOrdinaryIdentity(probeIdentity, 66);
    // The third field is compared against the image path hash of every other running process with
    // the helper's executable name.
    RequireNoMatchingHelperProcess(probeFields[2], probeIdentity);
    // The second field is echoed back unchanged after the acknowledgement tag, so the caller can
    // match the reply to its request.
    WriteAsciiLine(
        stdoutStream,
        "RALDANIA_NATIVE_FIXED_ROOT_ABSENT_V1\t" + probeFields[1],
        DeadlineAfter(probeTimeoutMilliseconds));
    return 0;
  }

  // A second copy of the connection, pipe, parser and identity helpers, kept as shipped; the program
  // calls the copies in the Identity and AdmissionAndPipes files.
  private static class RepeatedHelpers {

  /// <summary>
  /// Handles exactly one request per connection. It reads a start line, accepts either the V2 or V1
  /// form, verifies the client by impersonation, acknowledges, reads one frame, relays it through
  /// the private transport and writes the response. Every exception is swallowed, so a bad client
  /// only ends its own connection.
  /// </summary>
  private static void HandlePublicConnection(
      NamedPipeServerStream publicPipe, PrivateMultiplexer privateTransport,
      TokenIdentity ownerIdentity, HostConfiguration configuration) {
    byte[] publicFrame = null;
    byte[] response = null;
    try {
      // One deadline covers the whole exchange, from the start line to the final write; only the
      // V2 path may shorten it.
      long exchangeDeadline = DeadlineAfter(configuration.TimeoutMilliseconds);
      string exchangeStart;
      try {
        exchangeStart = ReadAsciiLine(publicPipe, MaximumControlLineBytes,
            exchangeDeadline);
      } catch {
        return;
      }
      string v2ExchangeStart = "RALDANIA_NATIVE_PUBLIC_V2\t"
          + configuration.BrokerBinding + "\t"
          + configuration.BrokerInstance;
      // V2 is tested first; a line matching neither form throws 66, which the outer catch turns
      // into a silent return.
      bool v2Phase = FixedEquals(exchangeStart, v2ExchangeStart);
      string v1ExchangeStart = "RALDANIA_NATIVE_PUBLIC_V1\t"
          + configuration.BrokerBinding + "\t"
          + configuration.BrokerInstance;
      if (!v2Phase && !FixedEquals(exchangeStart, v1ExchangeStart)) {
        throw new NativeFailure(66);
      }
      // The client is verified before any acknowledgement is written, so an unverified peer never
      // sees the ack line or reaches the private transport.
      VerifyConnectedPublicClient(publicPipe.SafePipeHandle.DangerousGetHandle(),
          ownerIdentity);
      WriteAsciiLine(publicPipe,
          (v2Phase ? "RALDANIA_NATIVE_ACK_V2" : PublicAckTag)
          + "\t" + configuration.BrokerBinding + "\t"
          + configuration.BrokerInstance,
          exchangeDeadline);
      publicFrame = ReadFrame(publicPipe, exchangeDeadline);
      if (v2Phase) {
        var phase = PhaseEnvelope.Read(publicFrame, configuration);
        ulong phaseStart = PhaseTicks();
        // When the phase deadline has already passed, the refusal built by RefuseArrival is
        // written and the private transport is never called.
        if (phaseStart >= phase.Deadline) {
          response = phase.RefuseArrival();
          WriteFrame(publicPipe, response, exchangeDeadline);
          return;
        } else {
          // The remaining phase difference is passed to DeadlineAfter as a millisecond count, and
          // the earlier of the two deadlines wins. For example, with 5000 ms left on the exchange
          // and a difference of 1200, the exchange gets 1200 ms.
          exchangeDeadline = Math.Min(exchangeDeadline,
              DeadlineAfter((int)(phase.Deadline - phaseStart)));
          // Each progress frame goes to phase.Accept before it is forwarded to the client, and the
          // final response is accepted too before the shared write below.
          response = privateTransport.Exchange(
              publicFrame, exchangeDeadline,
              progress => {
                phase.Accept(progress);
                WriteFrame(publicPipe, progress, exchangeDeadline);
              });
          phase.Accept(response);
        }
      } else {
        // The V1 path passes no progress callback, so the client receives only the final response.
        response = privateTransport.Exchange(publicFrame, exchangeDeadline, null);
      }
      WriteFrame(publicPipe, response, exchangeDeadline);
    } catch {
      return;
    } finally {
      // Both buffers reach Clear on every exit, including the early returns; either may still be
      // null if the exchange stopped before it was filled.
      Clear(publicFrame);
      Clear(response);
    }
  }

  /// <summary>
  /// Creates the raw pipe so it can carry its own security descriptor. The owner is the user SID
  /// and the group is the logon SID, and the protected DACL ("D:P", so no inherited entries) grants
  /// full access only to that logon SID and to SYSTEM.
  /// </summary>
  private static NamedPipeServerStream CreateOwnedPipe(
      string pipeLeaf, TokenIdentity ownerIdentity, int timeoutMilliseconds,
      int maximumInstances, bool firstInstance) {
    IntPtr security = IntPtr.Zero;
    uint securityLength;
    var descriptor = "O:" + ownerIdentity.UserSid + "G:" + ownerIdentity.LogonSid
        + "D:P(A;;GA;;;" + ownerIdentity.LogonSid + ")(A;;GA;;;SY)";
    // The second argument is the SDDL revision; a descriptor that fails to convert throws 66
    // before any pipe exists.
    if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
        descriptor, 1, out security, out securityLength)) {
      throw new NativeFailure(66);
    }
    try {
      var attributes = new SecurityAttributes {
        Length = Marshal.SizeOf(typeof(SecurityAttributes)),
        SecurityDescriptor = security, InheritHandle = 0,
      };
      var rawName = @"\\.\pipe\" + pipeLeaf;
      // Overlapped mode is needed because the stream is opened as asynchronous and connections are
      // awaited through BeginWaitForConnection-style results.
      uint openMode = PipeAccessDuplex | FileFlagOverlapped;
      // With the first-instance flag, creation fails when the name already exists, so another
      // process cannot have created the name first.
      if (firstInstance) openMode |= FileFlagFirstPipeInstance;
      // Both buffer sizes are 64 KiB, and the timeout becomes the pipe's default wait time.
      var rawHandle = CreateNamedPipe(rawName, openMode,
          8u, (uint)maximumInstances,
          65536u, 65536u,
          (uint)timeoutMilliseconds, ref attributes);
      if (rawHandle == InvalidHandleValue) throw new NativeFailure(66);
      // The SafePipeHandle owns the raw handle from here on; if the stream constructor throws, the
      // handle is disposed so it is not leaked.
      var handle = new Microsoft.Win32.SafeHandles.SafePipeHandle(rawHandle, true);
      try {
        return new NamedPipeServerStream(PipeDirection.InOut, true, false, handle);
      } catch {
        handle.Dispose();
        throw;
      }
    } finally { if (security != IntPtr.Zero) LocalFree(security); }
  }

  /// <summary>
  /// Polls the pending connect every 25 ms. Between polls it returns false when the parent process
  /// has exited or the required transport is unhealthy, and throws 67 once a non-null deadline runs
  /// out; each of these cases disposes the pipe. A null deadline waits without limit, and a null
  /// transport skips the health check.
  /// </summary>
  private static bool CompleteWaitForConnection(
      NamedPipeServerStream pipe, IAsyncResult pending,
      IntPtr parentHandle, long? deadline,
      PrivateMultiplexer requiredTransport) {
    try {
      while (!pending.AsyncWaitHandle.WaitOne(25)) {
        if (!IsProcessAlive(parentHandle)) {
          pipe.Dispose();
          return false;
        }
        if (requiredTransport != null && !requiredTransport.IsHealthy) {
          pipe.Dispose();
          return false;
        }
        if (deadline.HasValue && RemainingMillisecondsOrZero(deadline.Value) == 0) {
          pipe.Dispose();
          throw new NativeFailure(67);
        }
      }
      // Reached only when the wait handle is signalled; EndWaitForConnection surfaces any connect
      // error as an exception.
      pipe.EndWaitForConnection(pending);
      return true;
    } finally { pending.AsyncWaitHandle.Close(); }
  }

  /// <summary>
  /// Accepts the client only if its process ID is nonzero, and both its impersonated identity and
  /// its token session match the owner and the session reported by the pipe.
  /// </summary>
  private static void VerifyConnectedPublicClient(
      IntPtr pipeHandle, TokenIdentity ownerIdentity) {
    uint clientProcessId;
    uint clientSessionId;
    if (!GetNamedPipeClientProcessId(pipeHandle, out clientProcessId)
        || clientProcessId < 1
        || !GetNamedPipeClientSessionId(pipeHandle, out clientSessionId)) {
      throw new NativeFailure(66);
    }
    // Named Pipe impersonation is per client thread.  It authorizes only the
    // current connection and is deliberately reverted in the finally block.
    if (!ImpersonateNamedPipeClient(pipeHandle)) throw new NativeFailure(66);
    IntPtr token = IntPtr.Zero;
    try {
      // Opening the token with OpenAsSelf true performs the access check against the process's own
      // context rather than the client's.
      if (!OpenThreadToken(GetCurrentThread(), TokenQuery, true, out token)) {
        throw new NativeFailure(66);
      }
      var clientIdentity = ReadTokenIdentity(token);
      RequireSameIdentity(ownerIdentity, clientIdentity, 66);
      if (clientSessionId != clientIdentity.SessionId) throw new NativeFailure(66);
    } finally {
      if (token != IntPtr.Zero) CloseHandle(token);
      // If reverting fails, the process terminates with 68 instead of running on under the
      // client's token.
      if (!RevertToSelf()) TerminateWithoutMessage(68);
    }
  }

  /// <summary>
  /// Client-side check of the pipe server against a parsed endpoint: the server's process ID and
  /// session must match, and its live proof must match the creation time, image hash, user SID
  /// hash, authentication ID hash and session. Its identity must also equal the caller's.
  /// </summary>
  private static void VerifyConnectedPublicServer(
      IntPtr pipeHandle, ClientEndpoint endpoint,
      TokenIdentity currentIdentity) {
    uint serverProcessId;
    uint serverSessionId;
    if (!GetNamedPipeServerProcessId(pipeHandle, out serverProcessId)
        || serverProcessId != endpoint.ServerProcessId
        || !GetNamedPipeServerSessionId(pipeHandle, out serverSessionId)
        || serverSessionId != endpoint.SessionId) {
      throw new NativeFailure(66);
    }
    IntPtr process = OpenProcess(ProcessQueryLimitedInformation
        | ProcessSynchronize, false, serverProcessId);
    if (process == IntPtr.Zero) throw new NativeFailure(66);
    try {
      RequireProcessAlive(process, 66);
      var proof = ReadProcessProof(process, endpoint.ServerProcessId);
      if (proof.CreationFileTime != endpoint.ServerCreationFileTime
          || !FixedEquals(proof.ImagePathHash, endpoint.ServerImagePathHash)
          || !FixedEquals(proof.Identity.UserSidHash, endpoint.OwnerSidHash)
          || !FixedEquals(proof.Identity.AuthenticationIdHash,
              endpoint.AuthenticationIdHash)
          || proof.Identity.SessionId != endpoint.SessionId) {
        throw new NativeFailure(66);
      }
      RequireSameIdentity(currentIdentity, proof.Identity, 66);
      // Re-check after the direct image and token work.  The verified host
      // PID could in principle be recycled between these observations.
      RequireProcessAlive(process, 66);
    } finally {
      CloseHandle(process);
    }
  }

  /// <summary>
  /// Compares only the user SID hash, the authentication ID hash and the session; any difference
  /// throws 66.
  /// </summary>
  private static void RequireEndpointIdentity(
      ClientEndpoint endpoint, TokenIdentity identity) {
    if (!FixedEquals(identity.UserSidHash, endpoint.OwnerSidHash)
        || !FixedEquals(identity.AuthenticationIdHash, endpoint.AuthenticationIdHash)
        || identity.SessionId != endpoint.SessionId) {
      throw new NativeFailure(66);
    }
  }

  /// <summary>
  /// The server's parent process ID must equal the recorded parent before that parent is opened.
  /// The parent's proof and identity must then match, with liveness checked before and after
  /// reading them.
  /// </summary>
  private static void VerifyEndpointParent(
      TerminationEndpoint endpoint, TokenIdentity currentIdentity) {
    if (GetParentProcessId(endpoint.Server.ServerProcessId)
        != endpoint.ParentProcess.ProcessId) throw new NativeFailure(66);
    IntPtr parent = OpenProcess(ProcessQueryLimitedInformation
        | ProcessSynchronize, false, (uint)endpoint.ParentProcess.ProcessId);
    if (parent == IntPtr.Zero) throw new NativeFailure(66);
    try {
      RequireProcessAlive(parent, 66);
      var proof = ReadProcessProof(parent, endpoint.ParentProcess.ProcessId);
      RequireSameProcessProof(endpoint.ParentProcess, proof, 66);
      RequireSameIdentity(currentIdentity, proof.Identity, 66);
      RequireProcessAlive(parent, 66);
    } finally { CloseHandle(parent); }
  }

  /// <summary>
  /// Only process ID, creation time and image hash are compared; a null on either side counts as a
  /// mismatch.
  /// </summary>
  private static void RequireSameProcessProof(
      ProcessProof expected, ProcessProof actual, int exitCode) {
    if (expected == null || actual == null
        || expected.ProcessId != actual.ProcessId
        || expected.CreationFileTime != actual.CreationFileTime
        || !FixedEquals(expected.ImagePathHash, actual.ImagePathHash)) {
      throw new NativeFailure(exitCode);
    }
  }

  /// <summary>
  /// The result has no Identity, which is enough for the presence checks because they read only the
  /// ID, creation time and image hash.
  /// </summary>
  private static ProcessProof ToProcessProof(ClientEndpoint endpoint) {
    return new ProcessProof {
      ProcessId = endpoint.ServerProcessId,
      CreationFileTime = endpoint.ServerCreationFileTime,
      ImagePathHash = endpoint.ServerImagePathHash,
    };
  }

  /// <summary>
  /// Checks at least once even with a tiny timeout, then polls every 10 ms and throws 66 if the
  /// exact process is still present at the deadline.
  /// </summary>
  private static void WaitForExactProcessAbsent(
      ProcessProof expected, int timeoutMilliseconds) {
    long deadline = DeadlineAfter(timeoutMilliseconds);
    do {
      if (!IsExactProcessPresent(expected)) return;
      Thread.Sleep(10);
    } while (RemainingMillisecondsOrZero(deadline) > 0);
    throw new NativeFailure(66);
  }

  private static void RequireExactProcessAbsent(ProcessProof expected) {
    if (IsExactProcessPresent(expected)) throw new NativeFailure(66);
  }

  /// <summary>
  /// A process ID alone is not trusted. A reused ID whose creation time differs counts as absent,
  /// while the same creation time with a different image hash throws 66.
  /// </summary>
  private static bool IsExactProcessPresent(ProcessProof expected) {
    IntPtr process = OpenProcess(ProcessQueryLimitedInformation
        | ProcessSynchronize, false, (uint)expected.ProcessId);
    if (process == IntPtr.Zero) {
      // An invalid-parameter error means no process has that ID; any other open failure throws
      // rather than guessing.
      if (Marshal.GetLastWin32Error() == ErrorInvalidParameter) return false;
      throw new NativeFailure(66);
    }
    try {
      if (!IsProcessAlive(process)) return false;
      ProcessProof running;
      try {
        running = ReadProcessProof(process, expected.ProcessId);
      } catch (NativeFailure) {
        // Liveness is checked again because the process may have exited during the read, which
        // makes the failure mean absence.
        if (!IsProcessAlive(process)) return false;
        // A live process whose identity cannot be read is treated as present.
        return true;
      }
      if (!IsProcessAlive(process)) return false;
      if (running.CreationFileTime != expected.CreationFileTime) return false;
      if (!FixedEquals(running.ImagePathHash, expected.ImagePathHash)) {
        throw new NativeFailure(66);
      }
      return true;
    } finally { CloseHandle(process); }
  }

  /// <summary>
  /// Walks a snapshot of all processes, skipping this process and any ID above int.MaxValue, which
  /// maps to 0. Executable names are compared case-insensitively.
  /// </summary>
  private static void RequireNoMatchingHelperProcess(
      string expectedImagePathHash, TokenIdentity currentIdentity) {
    int currentProcessId = Process.GetCurrentProcess().Id;
    IntPtr snapshot = CreateToolhelp32Snapshot(ToolhelpSnapshotProcess, 0);
    if (snapshot == InvalidHandleValue) throw new NativeFailure(66);
    try {
      var entry = new ProcessEntry32 {
        Size = (uint)Marshal.SizeOf(typeof(ProcessEntry32))
      };
      if (!Process32First(snapshot, ref entry)) {
        throw new NativeFailure(66);
      }
      do {
        int processId = entry.ProcessId <= int.MaxValue
            ? (int)entry.ProcessId : 0;
        if (processId > 0 && processId != currentProcessId
            && string.Equals(entry.ExeFile, "raldania_windows_broker_native.exe",
                StringComparison.OrdinalIgnoreCase)) {
          // Only a live process with the same image and user, or a live one
          // whose identity cannot be read, blocks; any other process with
          // this image name is a different process.
          IntPtr candidate = OpenProcess(ProcessQueryLimitedInformation
              | ProcessSynchronize, false, entry.ProcessId);
          if (candidate != IntPtr.Zero) {
            try {
              try {
                if (IsProcessAlive(candidate)) {
                  ProcessProof proof;
                  try {
                    proof = ReadProcessProof(candidate, processId);
                  } catch (NativeFailure) {
                    // A candidate that exited while being read is skipped; the continue jumps to
                    // the loop condition after the finally closes its handle.
                    if (!IsProcessAlive(candidate)) continue;
                    throw;
                  }
                  if (FixedEquals(proof.ImagePathHash, expectedImagePathHash)
                      && FixedEquals(proof.Identity.UserSidHash,
                                     currentIdentity.UserSidHash)) {
                    throw new NativeFailure(66);
                  }
                }
              } catch (NativeFailure) {
                // A NativeFailure passes through unchanged; any other exception blocks only while
                // the candidate is still alive.
                throw;
              } catch {
                if (IsProcessAlive(candidate)) throw new NativeFailure(66);
              }
            } finally { CloseHandle(candidate); }
          } else if (Marshal.GetLastWin32Error() != ErrorInvalidParameter) {
            throw new NativeFailure(66);
          }
        }
        entry.Size = (uint)Marshal.SizeOf(typeof(ProcessEntry32));
      } while (Process32Next(snapshot, ref entry));
      // The walk ends when Process32Next returns false; only the no-more-files error counts as
      // reaching the end.
      if (Marshal.GetLastWin32Error() != ErrorNoMoreFiles) {
        throw new NativeFailure(66);
      }
    } finally { CloseHandle(snapshot); }
  }

  /// <summary>
  /// Probes by opening the pipe for read and write with identification-level quality of service. A
  /// successful open means the name exists, so the handle is closed and 66 is thrown.
  /// </summary>
  private static void RequirePipeAbsent(string pipeLeaf, int timeoutMilliseconds) {
    long deadline = DeadlineAfter(timeoutMilliseconds);
    while (true) {
      IntPtr existing = CreateFile(@"\\.\pipe\" + pipeLeaf,
          0xC0000000u, 0, IntPtr.Zero, OpenExisting,
          SecuritySqosPresent | SecurityIdentification, IntPtr.Zero);
      if (existing != InvalidHandleValue) {
        CloseHandle(existing);
        throw new NativeFailure(66);
      }
      int error = Marshal.GetLastWin32Error();
      // File-not-found and path-not-found are the only results treated as absence.
      if (error == 2 || error == 3) return;
      // A busy pipe is never treated as absent: wait until the deadline,
      // then fail closed.
      if (error == ErrorPipeBusy && RemainingMillisecondsOrZero(deadline) > 0) {
        Thread.Sleep(10);
        continue;
      }
      throw new NativeFailure(66);
    }
  }

  /// <summary>
  /// The private-pipe client must be exactly the recorded parent, matched by process ID, session,
  /// creation time and image hash. Its process identity is checked before impersonation and its
  /// impersonated identity after; every mismatch fails with 65.
  /// </summary>
  private static void VerifyConnectedPrivateParentClient(
      IntPtr pipeHandle, IntPtr parentHandle, ProcessProof parentProof,
      TokenIdentity currentIdentity) {
    uint clientProcessId;
    uint clientSessionId;
    if (!GetNamedPipeClientProcessId(pipeHandle, out clientProcessId)
        || clientProcessId != parentProof.ProcessId
        || !GetNamedPipeClientSessionId(pipeHandle, out clientSessionId)
        || clientSessionId != currentIdentity.SessionId) {
      throw new NativeFailure(65);
    }
    RequireProcessAlive(parentHandle, 65);
    var proof = ReadProcessProof(parentHandle, parentProof.ProcessId);
    if (proof.CreationFileTime != parentProof.CreationFileTime
        || !FixedEquals(proof.ImagePathHash, parentProof.ImagePathHash)) {
      throw new NativeFailure(65);
    }
    RequireSameIdentity(currentIdentity, proof.Identity, 65);
    if (!ImpersonateNamedPipeClient(pipeHandle)) throw new NativeFailure(65);
    IntPtr token = IntPtr.Zero;
    try {
      if (!OpenThreadToken(GetCurrentThread(), TokenQuery, true, out token)) {
        throw new NativeFailure(65);
      }
      var clientIdentity = ReadTokenIdentity(token);
      RequireSameIdentity(currentIdentity, clientIdentity, 65);
      // The session in the impersonated token must equal the session the pipe reported, not just
      // the caller's session.
      if (clientIdentity.SessionId != clientSessionId) {
        throw new NativeFailure(65);
      }
    } finally {
      if (token != IntPtr.Zero) CloseHandle(token);
      if (!RevertToSelf()) TerminateWithoutMessage(68);
    }
  }

  /// <summary>
  /// Yields eleven tab-separated fields: the tag, six host values, three parent values and a fixed
  /// last field. Numbers use invariant culture so the digits do not depend on locale.
  /// </summary>
  private static string BuildIdentityLine(ProcessProof hostProof,
      ProcessProof parentProof) {
    return "RALDANIA_NATIVE_IDENTITY_V2\t"
        + hostProof.ProcessId.ToString(CultureInfo.InvariantCulture) + "\t"
        + hostProof.CreationFileTime.ToString(CultureInfo.InvariantCulture) + "\t"
        + hostProof.ImagePathHash + "\t" + hostProof.Identity.UserSidHash + "\t"
        + hostProof.Identity.AuthenticationIdHash + "\t"
        + hostProof.Identity.SessionId.ToString(CultureInfo.InvariantCulture) + "\t"
        + parentProof.ProcessId.ToString(CultureInfo.InvariantCulture) + "\t"
        + parentProof.CreationFileTime.ToString(CultureInfo.InvariantCulture) + "\t"
        + parentProof.ImagePathHash + "\tmanaged_runtime";
  }

  /// <summary>
  /// Fields 1 to 9 follow the same order as fields 1 to 9 that ParseClientEndpoint reads, from the
  /// pipe leaf to the broker instance.
  /// </summary>
  private static string BuildReadyLine(ProcessProof hostProof,
      TokenIdentity identity, HostConfiguration configuration) {
    return "RALDANIA_NATIVE_READY_V1\t" + configuration.PublicPipeLeaf + "\t"
        + hostProof.ProcessId.ToString(CultureInfo.InvariantCulture) + "\t"
        + hostProof.CreationFileTime.ToString(CultureInfo.InvariantCulture) + "\t"
        + hostProof.ImagePathHash + "\t" + identity.UserSidHash + "\t"
        + identity.AuthenticationIdHash + "\t"
        + identity.SessionId.ToString(CultureInfo.InvariantCulture) + "\t"
        + configuration.BrokerBinding + "\t" + configuration.BrokerInstance;
  }

  /// <summary>
  /// Same layout as the public ready line, with its own tag and the private pipe leaf in field 1.
  /// </summary>
  private static string BuildPrivateReadyLine(ProcessProof hostProof,
      TokenIdentity identity, HostConfiguration configuration) {
    return "RALDANIA_NATIVE_PRIVATE_READY_V1\t" + configuration.PrivatePipeLeaf + "\t"
        + hostProof.ProcessId.ToString(CultureInfo.InvariantCulture) + "\t"
        + hostProof.CreationFileTime.ToString(CultureInfo.InvariantCulture) + "\t"
        + hostProof.ImagePathHash + "\t" + identity.UserSidHash + "\t"
        + identity.AuthenticationIdHash + "\t"
        + identity.SessionId.ToString(CultureInfo.InvariantCulture) + "\t"
        + configuration.BrokerBinding + "\t" + configuration.BrokerInstance;
  }

  /// <summary>
  /// Needs eight fields: the tag, a public and a private leaf, 64-, 32- and 64-character hex
  /// values, a timeout and END. The timeout is parsed before END is checked, but either failure
  /// gives 64.
  /// </summary>
  private static HostConfiguration ParseHostConfiguration(string line) {
    var fields = SplitControlLine(line, 8);
    if (!FixedEquals(fields[0], ConfigTag) || !IsPublicPipeLeaf(fields[1])
        || !IsPrivatePipeLeaf(fields[2]) || !IsLowerHex(fields[3], 64)
        || !IsLowerHex(fields[4], 32) || !IsLowerHex(fields[5], 64)) {
      throw new NativeFailure(64);
    }
    int timeout = ParseTimeout(fields[6]);
    if (!FixedEquals(fields[7], "END")) throw new NativeFailure(64);
    return new HostConfiguration {
      PublicPipeLeaf = fields[1], PrivatePipeLeaf = fields[2],
      BrokerBinding = fields[3], BrokerInstance = fields[4],
      InstallationRootHash = fields[5], TimeoutMilliseconds = timeout,
    };
  }

  /// <summary>
  /// Needs sixteen fields, and field 1 must equal the public prefix plus the first 48 characters of
  /// field 8. The Substring cannot run on a short value, because field 8 has already passed the
  /// 64-character hex test earlier in the same condition.
  /// </summary>
  private static TerminationEndpoint ParseTerminationEndpoint(string line) {
    var fields = SplitControlLine(line, 16);
    if (!FixedEquals(fields[0], TerminationEndpointTag)
        || !IsPublicPipeLeaf(fields[1]) || !IsLowerHex(fields[4], 64)
        || !IsLowerHex(fields[5], 64) || !IsLowerHex(fields[6], 64)
        || !IsLowerHex(fields[8], 64) || !IsLowerHex(fields[9], 32)
        || !IsLowerHex(fields[10], 64) || !IsLowerHex(fields[13], 64)
        || !FixedEquals(fields[1],
            "raldania-memory-v1-" + fields[8].Substring(0, 48))
        || !FixedEquals(fields[15], "END")) throw new NativeFailure(64);
    int serverProcessId;
    ulong creationTime;
    uint sessionId;
    int parentProcessId;
    ulong parentCreationTime;
    // NumberStyles.None accepts digits only, with no sign or whitespace. Process IDs must be at
    // least 1, creation times nonzero, and the parent ID must differ from the server ID.
    if (!int.TryParse(fields[2], NumberStyles.None,
        CultureInfo.InvariantCulture, out serverProcessId)
        || serverProcessId < 1
        || !ulong.TryParse(fields[3], NumberStyles.None,
           CultureInfo.InvariantCulture, out creationTime)
        || creationTime == 0
        || !uint.TryParse(fields[7], NumberStyles.None,
           CultureInfo.InvariantCulture, out sessionId)
        || !int.TryParse(fields[11], NumberStyles.None,
           CultureInfo.InvariantCulture, out parentProcessId)
        || parentProcessId < 1 || parentProcessId == serverProcessId
        || !ulong.TryParse(fields[12], NumberStyles.None,
           CultureInfo.InvariantCulture, out parentCreationTime)
        || parentCreationTime == 0) throw new NativeFailure(64);
    // One parsed timeout is shared by the server endpoint and the termination endpoint.
    int timeout = ParseTimeout(fields[14]);
    var server = new ClientEndpoint {
      PublicPipeLeaf = fields[1], ServerProcessId = serverProcessId,
      ServerCreationFileTime = creationTime, ServerImagePathHash = fields[4],
      OwnerSidHash = fields[5], AuthenticationIdHash = fields[6],
      SessionId = sessionId, BrokerBinding = fields[8], BrokerInstance = fields[9],
      TimeoutMilliseconds = timeout,
    };
    return new TerminationEndpoint {
      Server = server, InstallationRootHash = fields[10],
      ParentProcess = new ProcessProof {
        ProcessId = parentProcessId, CreationFileTime = parentCreationTime,
        ImagePathHash = fields[13],
      },
      TimeoutMilliseconds = timeout,
    };
  }

  /// <summary>
  /// Needs twelve fields, laid out like the first ten of the termination line followed by a timeout
  /// and END; the timeout is validated inside the initializer.
  /// </summary>
  private static ClientEndpoint ParseClientEndpoint(string line) {
    var fields = SplitControlLine(line, 12);
    if (!FixedEquals(fields[0], EndpointTag) || !IsPublicPipeLeaf(fields[1])
        || !IsLowerHex(fields[4], 64) || !IsLowerHex(fields[5], 64)
        || !IsLowerHex(fields[6], 64) || !IsLowerHex(fields[8], 64)
        || !IsLowerHex(fields[9], 32)
        || !FixedEquals(fields[11], "END")) throw new NativeFailure(64);
    int serverProcessId;
    ulong creationTime;
    uint sessionId;
    if (!int.TryParse(fields[2], NumberStyles.None,
        CultureInfo.InvariantCulture, out serverProcessId)
        || serverProcessId < 1
        || !ulong.TryParse(fields[3], NumberStyles.None,
           CultureInfo.InvariantCulture, out creationTime)
        || creationTime == 0
        || !uint.TryParse(fields[7], NumberStyles.None,
           CultureInfo.InvariantCulture, out sessionId)) {
      throw new NativeFailure(64);
    }
    return new ClientEndpoint {
      PublicPipeLeaf = fields[1], ServerProcessId = serverProcessId,
      ServerCreationFileTime = creationTime, ServerImagePathHash = fields[4],
      OwnerSidHash = fields[5], AuthenticationIdHash = fields[6],
      SessionId = sessionId, BrokerBinding = fields[8], BrokerInstance = fields[9],
      TimeoutMilliseconds = ParseTimeout(fields[10]),
    };
  }

  /// <summary>
  /// Both bounds are inclusive, so exactly MinimumTimeoutMilliseconds or MaximumTimeoutMilliseconds
  /// passes.
  /// </summary>
  private static int ParseTimeout(string value) {
    int timeout;
    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture,
        out timeout) || timeout < MinimumTimeoutMilliseconds
        || timeout > MaximumTimeoutMilliseconds) {
      throw new NativeFailure(64);
    }
    return timeout;
  }

  /// <summary>
  /// The length cap compares the character count with MaximumControlLineBytes, and each field must
  /// hold 1 to 256 characters. For example, "A\t\tB" splits into three fields with an empty middle
  /// one and is rejected.
  /// </summary>
  private static string[] SplitControlLine(string line, int expectedFields) {
    if (line == null || line.Length == 0
        || line.Length > MaximumControlLineBytes) throw new NativeFailure(64);
    // Splitting on every tab gives one canonical grammar: any extra or
    // missing field is rejected.
    var fields = line.Split('\t');
    if (fields.Length != expectedFields) throw new NativeFailure(64);
    for (int i = 0; i < fields.Length; i++) {
      if (fields[i].Length == 0 || fields[i].Length > 256) {
        throw new NativeFailure(64);
      }
    }
    return fields;
  }

  private static bool IsPublicPipeLeaf(string value) {
    // The prefix is 19 characters, so a valid leaf is exactly 67 characters. Uppercase hex is
    // rejected.
    return value != null && value.StartsWith("raldania-memory-v1-", StringComparison.Ordinal)
        && IsLowerHex(value.Substring("raldania-memory-v1-".Length), 48);
  }

  private static bool IsPrivatePipeLeaf(string value) {
    // The prefix is 27 characters, so a valid leaf is exactly 75 characters.
    return value != null
        && value.StartsWith("raldania-memory-private-v1-", StringComparison.Ordinal)
        && IsLowerHex(value.Substring("raldania-memory-private-v1-".Length), 48);
  }

  /// <summary>
  /// Only the characters 0-9 and a-f pass, and the length must match exactly; a null value fails.
  /// </summary>
  private static bool IsLowerHex(string value, int exactLength) {
    if (value == null || value.Length != exactLength) return false;
    for (int i = 0; i < value.Length; i++) {
      char c = value[i];
      if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
    }
    return true;
  }

  /// <summary>
  /// Reads the current process token with query access, throws 65 if it cannot be opened, and
  /// closes the token on every path.
  /// </summary>
  private static TokenIdentity ReadCurrentIdentity() {
    IntPtr token;
    if (!OpenProcessToken(GetCurrentProcess(), TokenQuery, out token)) {
      throw new NativeFailure(65);
    }
    try { return ReadTokenIdentity(token); }
    finally { CloseHandle(token); }
  }

  /// <summary>
  /// The WindowsIdentity is disposed before the other token reads, which all use the same raw
  /// handle. The authentication ID becomes 16 lowercase hex digits, high part first: high 0 and low
  /// 0x1a2b give "0000000000001a2b", which is then hashed along with the user SID.
  /// </summary>
  private static TokenIdentity ReadTokenIdentity(IntPtr token) {
    string userSid;
    using (var identity = new WindowsIdentity(token)) {
      if (identity.User == null) throw new NativeFailure(65);
      userSid = identity.User.Value;
    }
    string logonSid = ReadLogonSid(token);
    var statistics = ReadTokenStatistics(token);
    uint sessionId = ReadTokenSessionId(token);
    string authenticationId = ((uint)statistics.AuthenticationId.HighPart)
          .ToString("x8", CultureInfo.InvariantCulture)
        + statistics.AuthenticationId.LowPart.ToString("x8",
            CultureInfo.InvariantCulture);
    return new TokenIdentity {
      UserSid = userSid, UserSidHash = Sha256Hex(userSid), LogonSid = logonSid,
      AuthenticationId = authenticationId,
      AuthenticationIdHash = Sha256Hex(authenticationId), SessionId = sessionId,
      IsElevated = ReadTokenElevation(token),
      IntegritySid = ReadTokenIntegritySid(token),
    };
  }
  }
}
