/*
 * Validates the tab-separated ASCII headers of one broker request and of the phase records that
 * answer it. Read parses the request header into an envelope whose Tuple, header fields 1 to 7,
 * every later phase record must repeat. Accept checks each phase record in turn against the
 * envelope's stage, sequence, server and counters, and updates them only after every check passes.
 * Once a terminal record is accepted, or RefuseArrival emits its own terminal refusal and audit
 * record, the envelope is sealed and any further record throws. Every rejection is
 * NativeFailure(70).
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

internal static partial class RaldaniaWindowsBrokerNative {
  private sealed class PhaseEnvelope {
    /// <summary>
    /// Read sets these once, from the request header.
    /// </summary>
    internal string Tuple, RequestId, Operation, Instance;
    internal ulong Deadline;
    /// <summary>
    /// "sent" is the stage before any record is accepted, so an admitted or started record cannot
    /// come first.
    /// </summary>
    private string stage = "sent";
    /// <summary>
    /// Null until the first record is accepted; after that, every record must name the same server.
    /// </summary>
    private string server;
    private ulong sequence;
    private ulong account;
    private ulong memory;
    private bool sealedTerminal;
    /// <summary>
    /// Accepts only canonical decimal: no sign, spaces or leading zeros, since the value must
    /// round-trip to the same text, and zero only when allowed.
    /// </summary>
    private static ulong Number(string value, bool allowZero = false) {
      ulong result;
      // A ulong has at most 20 decimal digits. The round-trip rejects forms such as "007", which
      // parses to 7 but prints as "7".
      if (string.IsNullOrEmpty(value) || value.Length > 20 ||
          !ulong.TryParse(value, NumberStyles.None,
              CultureInfo.InvariantCulture, out result) ||
          (!allowZero && result == 0) ||
          result.ToString(CultureInfo.InvariantCulture) != value) {
        throw new NativeFailure(70);
      }
      return result;
    }
    /// <summary>
    /// The header is the first line, up to 1024 bytes, of printable ASCII and tabs; fields are
    /// tab-separated.
    /// </summary>
    private static string[] Header(byte[] bytes) {
      // Bytes after the first newline are not examined here.
      int end = Array.IndexOf(bytes, (byte)'\n');
      if (end < 0 || end > 1024) {
        throw new NativeFailure(70);
      }
      for (int index = 0; index < end; index++) {
        if (bytes[index] != (byte)'\t' &&
            (bytes[index] < 32 || bytes[index] > 126)) {
          throw new NativeFailure(70);
        }
      }
      // Adjacent tabs give empty fields, which the callers' field checks then reject.
      return Encoding.ASCII.GetString(bytes, 0, end).Split('\t');
    }
    internal static PhaseEnvelope Read(
        byte[] bytes, HostConfiguration configuration) {
      string[] header = Header(bytes);
      Guid guid;
      // A request header has exactly 8 fields; field 2 must be a GUID in its canonical lower-case
      // "D" form.
      if (header.Length != 8 || header[0] != "RALDANIA_REQUEST_V2" ||
          !IsLowerHex(header[1], 64) ||
          !Guid.TryParseExact(header[2], "D", out guid) ||
          guid.ToString("D") != header[2] ||
          header[6] != configuration.BrokerInstance ||
          header[4] != RuntimeProfileChild.Generation ||
          !IsLowerHex(header[6], 32)) {
          throw new NativeFailure(70);
      }
      // These calls only validate: fields 3 and 4 must be positive canonical decimals.
      Number(header[3]);
      Number(header[4]);
      ulong arrivalTick = Number(header[7]);
      // A request stamped more than 1000 ticks ahead of the local clock is rejected.
      if (arrivalTick > PhaseTicks() + 1000UL) {
        throw new NativeFailure(70);
      }
      if (header[5] != "recall" && header[5] != "capture" &&
          header[5] != "turn_prompt" && header[5] != "hello" &&
          header[5] != "status" && header[5] != "shutdown") {
        throw new NativeFailure(70);
      }
      // Tuple joins fields 1 to 7 with tabs, leaving out the tag, so phase records can be matched
      // against it as a single string.
      return new PhaseEnvelope {
        Tuple = string.Join("\t", header, 1, 7), RequestId = header[2],
        Operation = header[5], Instance = header[6], Deadline = arrivalTick
      };
    }
    internal static bool Terminal(byte[] bytes) {
      string[] header = Header(bytes);
      // A phase record has exactly 16 fields, and its last field is the terminal flag, "0" or "1".
      if (header.Length != 16 || header[0] != "RALDANIA_PHASE_V2" ||
          (header[15] != "0" && header[15] != "1")) {
        throw new NativeFailure(70);
      }
      return header[15] == "1";
    }
    internal void Accept(byte[] bytes) {
      string[] header = Header(bytes);
      // Terminal runs first, so the header is known to have 16 fields before fields 8 to 15 are
      // read.
      bool terminal = Terminal(bytes);
      if (sealedTerminal ||
          string.Join("\t", header, 1, 7) != Tuple ||
          Number(header[9]) != sequence + 1 || sequence >= 32) {
        throw new NativeFailure(70);
      }
      Number(header[8]);
      if (server != null && server != header[8]) {
        throw new NativeFailure(70);
      }
      // Zero is allowed here, unlike in the other numeric fields.
      ulong receivedAccount = Number(header[12], true);
      ulong receivedMemory = Number(header[13], true);
      // Account and memory counters never decrease and stay within 0 to 8.
      if (receivedAccount < account || receivedMemory < memory ||
          receivedAccount > 8 || receivedMemory > 8) {
        throw new NativeFailure(70);
      }
      // The reason is 1 to 80 characters long, using only lower-case letters, digits and
      // underscores.
      if (header[11].Length < 1 || header[11].Length > 80) {
        throw new NativeFailure(70);
      }
      foreach (char character in header[11]) {
        if ((character < 'a' || character > 'z') &&
            (character < '0' || character > '9') &&
            character != '_') {
          throw new NativeFailure(70);
        }
      }
      // Non-terminal stages run received, admitted, then started, and each started record must
      // raise account plus memory.
      if (!terminal) {
        if (header[11] != "none") {
          throw new NativeFailure(70);
        }
        if (header[10] == "received") {
          if (sequence != 0 || receivedAccount != 0 || receivedMemory != 0) {
            throw new NativeFailure(70);
          }
        } else if (header[10] == "admitted") {
          if (stage != "received" || receivedAccount != 0 ||
              receivedMemory != 0) {
            throw new NativeFailure(70);
          }
        } else if (header[10] == "started") {
          // For example, after admitted at 0/0, started at 1/0 passes; a later started record then
          // needs account plus memory above 1.
          if ((stage != "admitted" && stage != "started") ||
              receivedAccount + receivedMemory <= account + memory) {
            throw new NativeFailure(70);
          }
        } else {
          throw new NativeFailure(70);
        }
      } else {
        if (header[10] != "terminal" && header[10] != "refused_queue") {
          throw new NativeFailure(70);
        }
        // A queue refusal is only valid straight after received, with zero counters and the
        // deadline reason.
        if (header[10] == "refused_queue" &&
            (stage != "received" || receivedAccount != 0 || receivedMemory != 0 ||
             header[11] != "broker_deadline_refused")) {
          throw new NativeFailure(70);
        }
        // A terminal record with reason none is accepted only after admission; with any other
        // reason, it may end the exchange at any stage.
        if (header[11] == "none" &&
            stage != "admitted" && stage != "started") {
          throw new NativeFailure(70);
        }
      }
      // State changes only here, after every check has passed, so a rejected record leaves the
      // envelope unchanged.
      server = header[8];
      stage = header[10];
      sequence++;
      account = receivedAccount;
      memory = receivedMemory;
      sealedTerminal = terminal;
    }
    internal byte[] RefuseArrival() {
      if (sealedTerminal) {
        throw new NativeFailure(70);
      }
      // Sealed before building the record so a second refusal throws instead of emitting twice.
      sealedTerminal = true;
      // The record has 16 fields: the tag, the 7 Tuple fields, then server "-", sequence 1, the
      // stage, the reason, two zero counters, none, and the terminal flag 1.
      string record = "RALDANIA_PHASE_V2\t" + Tuple +
          "\t-\t1\trefused_arrival" +
          "\tbroker_deadline_refused\t0\t0\t" +
          "none\t1\n";
      SealIngressAudit(
          "RALDANIA_AUDIT_V3\tserver\t" + Tuple + "\tnull\t1\t" +
          "refused_arrival\tbroker_deadline_refused\tnone" +
          "\t1\t1\t0\t0\n");
      // The JSON is built by concatenation. Read has already limited RequestId to a canonical
      // GUID, Instance to lower-case hex and Operation to six fixed words, so none of them needs
      // escaping.
      string response = "{\"broker_instance\":\"" + Instance +
          "\",\"error_code\":\"broker_deadline_refused" +
          "\",\"failure_reason\":\"broker_deadline_refused" +
          "\",\"ok\":false,\"operation\":\"" + Operation +
          "\",\"request_id\":\"" + RequestId +
          "\",\"schema_version\":\"raldania.windows-memory-broker.v1\"}";
      // The phase record line and the JSON response are returned together, as one UTF-8 buffer.
      return Encoding.UTF8.GetBytes(record + response);
    }
    private void SealIngressAudit(string header) {
      RuntimeSerialization.SealPhaseAudit(RuntimeProfileChild.Home, Tuple, header);
    }
  }
}
