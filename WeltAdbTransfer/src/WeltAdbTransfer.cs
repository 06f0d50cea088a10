/*
 * Moves single files between this host and one device through the local ADB server, and checks a
 * device's reboot safety from the text a shell script prints. Push and Pull each open a fresh
 * loopback connection through Open, which selects the device by serial and then switches to the
 * SYNC service. Both then exchange 8-byte frames, a four-letter id plus a little-endian length,
 * reporting progress through an optional callback. A refusal from the server or device becomes
 * AdbTransferRejectedException, while malformed, oversized or truncated replies and timeouts
 * become other IOExceptions. RebootSafety builds a root script that checks read-only ext4 mounts
 * in three mount namespaces, and RequireSafe accepts its output only when every expected marker
 * line appears exactly once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TalleTor {
// Some external protocols respond with a valid transfer-specific failure that
// does not demonstrate adb device disconnect. Keep these distinct from
// transport exceptions in host, installation and boot-monitoring paths.
public sealed class AdbTransferRejectedException : IOException {
public AdbTransferRejectedException(string message) : base(message) {}
}

// Uses the local ADB server's SYNC service for bounded file transfers. This is
// intended for fixed internal payloads, never for a user-selected arbitrary path.
public sealed class AdbSyncTransfer {
/// <summary>
/// Largest payload of a single DATA frame: Push reads the file in chunks of this size and Pull
/// rejects any larger incoming frame before allocating for it.
/// </summary>
private const int MaxData = 64 * 1024;
/// <summary>
/// Limit in UTF-8 bytes for the serial and for a remote path, including any suffix appended to the
/// path.
/// </summary>
private const int MaxPathBytes = 1024;
/// <summary>
/// Cap checked before reading a SYNC FAIL message, so a hostile length cannot force a huge
/// allocation.
/// </summary>
private const int MaxFailureBytes = 64 * 1024;
/// <summary>
/// No byte-order mark, and throws on invalid input, so a string with a lone surrogate is rejected
/// instead of being silently replaced.
/// </summary>
private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
private readonly int serverPort;
private readonly string serial;
private readonly int ioTimeoutMs;

/// <summary>
/// The serial is concatenated into a host request, so whitespace and control characters are
/// refused. The timeout applies separately to the connect and to each socket read or write; the
/// default is three minutes.
/// </summary>
public AdbSyncTransfer(int serverPort, string serial, int ioTimeoutMs = 180000) {
    if (serverPort < 1 || serverPort > 65535) throw new ArgumentOutOfRangeException("serverPort");
    // Checking the character count first is a cheap rejection: more than 1024 characters always
    // encodes to more than 1024 UTF-8 bytes.
    if (string.IsNullOrWhiteSpace(serial) || serial.Length > MaxPathBytes) throw new ArgumentException("A selected ADB serial is required.", "serial");
    foreach (char c in serial) if (char.IsControl(c) || char.IsWhiteSpace(c)) throw new ArgumentException("Invalid ADB serial.", "serial");
    if (Utf8.GetByteCount(serial) > MaxPathBytes) throw new ArgumentException("ADB serial is too long.", "serial");
    if (ioTimeoutMs <= 0) throw new ArgumentOutOfRangeException("ioTimeoutMs");
    this.serverPort = serverPort;
    this.serial = serial;
    this.ioTimeoutMs = ioTimeoutMs;
}

/// <summary>
/// The remote path carries a ",0644" suffix giving the file mode. The order is SEND, the DATA
/// frames, DONE with the modification time, one 8-byte reply, then QUIT. Progress is reported as
/// (0, total) first and then after each chunk.
/// </summary>
public void Push(string local, string remote, Action<long, long> progress) {
    byte[] destination = RemotePath(remote, ",0644");
    using (FileStream source = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read, MaxData))
    using (TcpClient client = Open()) {
        NetworkStream stream = client.GetStream();
        long total = source.Length, sent = 0;
        if (progress != null) progress(0, total);
        WriteFrame(stream, "SEND", destination);
        // Eight spare bytes at the front let each chunk's header be written in place, so a header
        // and its payload go out in a single Write.
        byte[] outgoing = new byte[8 + MaxData];
        int count;
        while ((count = source.Read(outgoing, 8, MaxData)) > 0) {
            Header(outgoing, "DATA", (uint)count);
            stream.Write(outgoing, 0, 8 + count);
            // A checked addition throws OverflowException rather than wrapping the byte count.
            sent = checked(sent + count);
            if (progress != null) progress(sent, total);
        }
        // The total comes from Length when the copy began, so a file that grew or shrank fails
        // here, before DONE is sent.
        if (sent != total) throw new IOException("The local file changed during ADB upload.");
        double seconds = (File.GetLastWriteTimeUtc(local) - UnixEpoch).TotalSeconds;
        // Seconds are truncated and clamped to the uint range: 1700000000.7 becomes 1700000000,
        // and a time before the epoch becomes 0.
        uint modified = seconds <= 0 ? 0 : seconds >= uint.MaxValue ? uint.MaxValue : (uint)seconds;
        WriteHeader(stream, "DONE", modified);
        byte[] acknowledgement = ReadExact(stream, 8);
        string id = Encoding.ASCII.GetString(acknowledgement, 0, 4);
        uint size = UInt32LE(acknowledgement, 4);
        // For FAIL the length field counts the message bytes that follow it, which SyncRejection
        // then reads.
        if (id == "FAIL") throw SyncRejection(stream, size);
        // A valid acknowledgement is OKAY with a zero length field.
        if (id != "OKAY" || size != 0) throw new IOException("ADB upload did not return a valid SYNC OKAY.");
        // Ends the SYNC session; no reply is read.
        WriteHeader(stream, "QUIT", 0);
    }
}

/// <summary>
/// The size must be known in advance: every frame is checked against the bytes still expected, so
/// more than expectedBytes is never written locally.
/// </summary>
public void Pull(string remote, string local, long expectedBytes, Action<long, long> progress) {
    if (expectedBytes < 0) throw new ArgumentOutOfRangeException("expectedBytes");
    byte[] source = RemotePath(remote, "");
    // The connection is opened before the local file, so a failed connect or host request leaves
    // any existing local file untouched. FileMode.Create then truncates it.
    using (TcpClient client = Open())
    using (FileStream destination = new FileStream(local, FileMode.Create, FileAccess.Write, FileShare.None, MaxData)) {
        NetworkStream stream = client.GetStream();
        long received = 0;
        if (progress != null) progress(0, expectedBytes);
        WriteFrame(stream, "RECV", source);
        for (;;) {
            byte[] header = ReadExact(stream, 8);
            string id = Encoding.ASCII.GetString(header, 0, 4);
            uint size = UInt32LE(header, 4);
            if (id == "FAIL") throw SyncRejection(stream, size);
            if (id == "DONE") break;
            // A zero-length DATA frame is rejected as well, and so is one over 64 KiB.
            if (id != "DATA" || size == 0 || size > MaxData) throw new IOException("Invalid ADB download DATA frame.");
            // Example: expected 100, received 90 and a frame of 20 gives 20 > 10, which throws.
            // The difference is never negative, because received never passes expectedBytes.
            if (size > (ulong)(expectedBytes - received)) throw new IOException("ADB download exceeds its expected size.");
            byte[] data = ReadExact(stream, (int)size);
            destination.Write(data, 0, data.Length);
            received += data.Length;
            if (progress != null) progress(received, expectedBytes);
        }
        // Catches a DONE that arrives early, for example after 60 of 100 bytes.
        if (received != expectedBytes) throw new IOException("ADB download size does not match the expected size.");
        // Flushing with true pushes the operating-system buffers to disk before the session is
        // closed.
        destination.Flush(true);
        WriteHeader(stream, "QUIT", 0);
    }
}

/// <summary>
/// Connects over IPv4 loopback only. BeginConnect plus WaitOne gives the connect a timeout, and the
/// two host requests must run in this order: transport selects the device, then sync switches that
/// connection to file transfer. On failure the client is closed; a SocketException is wrapped as
/// IOException and any other exception is rethrown.
/// </summary>
private TcpClient Open() {
    TcpClient client = new TcpClient(AddressFamily.InterNetwork);
    try {
        // Turns off Nagle's algorithm so small header frames are sent at once instead of waiting
        // to be batched.
        client.NoDelay = true;
        IAsyncResult connect = client.BeginConnect(IPAddress.Loopback, serverPort, null, null);
        using (WaitHandle wait = connect.AsyncWaitHandle) {
            // This IOException reaches the general catch below, which closes the client.
            if (!wait.WaitOne(ioTimeoutMs)) throw new IOException("Timed out connecting to the local ADB server.");
            client.EndConnect(connect);
        }
        NetworkStream stream = client.GetStream();
        stream.ReadTimeout = ioTimeoutMs;
        stream.WriteTimeout = ioTimeoutMs;
        HostRequest(stream, "host:transport:" + serial);
        HostRequest(stream, "sync:");
        return client;
    } catch (SocketException error) {
        client.Close();
        throw new IOException("Cannot connect to the local ADB server.", error);
    } catch {
        client.Close();
        throw;
    }
}

/// <summary>
/// Example: a 1020-byte path plus ",0644" is 1025 bytes and is rejected. A NUL is refused before
/// encoding.
/// </summary>
private static byte[] RemotePath(string remote, string suffix) {
    if (string.IsNullOrEmpty(remote) || remote.IndexOf('\0') >= 0) throw new ArgumentException("An ADB file path without NUL is required.", "remote");
    byte[] result = Utf8.GetBytes(remote + suffix);
    if (result.Length > MaxPathBytes) throw new ArgumentException("ADB file path is too long.", "remote");
    return result;
}

/// <summary>
/// A request is four uppercase hex digits giving the byte length, then the service text; "sync:"
/// goes out as "0005sync:". The reply is OKAY, or FAIL followed by a four-hex-digit length and a
/// message, which is thrown as a rejection.
/// </summary>
private static void HostRequest(NetworkStream stream, string service) {
    byte[] serviceBytes = Utf8.GetBytes(service);
    // Four hex digits can express at most 0xffff.
    if (serviceBytes.Length > 0xffff) throw new ArgumentException("ADB service request is too long.");
    byte[] request = new byte[4 + serviceBytes.Length];
    Buffer.BlockCopy(Encoding.ASCII.GetBytes(serviceBytes.Length.ToString("X4", CultureInfo.InvariantCulture)), 0, request, 0, 4);
    Buffer.BlockCopy(serviceBytes, 0, request, 4, serviceBytes.Length);
    stream.Write(request, 0, request.Length);
    string status = Encoding.ASCII.GetString(ReadExact(stream, 4));
    if (status == "OKAY") return;
    if (status != "FAIL") throw new IOException("Invalid ADB server response.");
    string hex = Encoding.ASCII.GetString(ReadExact(stream, 4));
    ushort length;
    // Parsing into ushort bounds the message at 65535 bytes.
    if (!ushort.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out length)) throw new IOException("Invalid ADB server failure length.");
    throw new AdbTransferRejectedException("ADB server: " + Encoding.UTF8.GetString(ReadExact(stream, length)));
}

/// <summary>
/// Returns the exception so the caller can throw it, but throws IOException itself when the
/// announced length exceeds the cap.
/// </summary>
private static AdbTransferRejectedException SyncRejection(NetworkStream stream, uint size) {
    if (size > MaxFailureBytes) throw new IOException("ADB SYNC failure message is too large.");
    return new AdbTransferRejectedException("ADB SYNC: " + Encoding.UTF8.GetString(ReadExact(stream, (int)size)));
}

/// <summary>
/// Writes the header, carrying the payload length, and then the payload in one buffer.
/// </summary>
private static void WriteFrame(NetworkStream stream, string id, byte[] payload) {
    byte[] frame = new byte[8 + payload.Length];
    Header(frame, id, (uint)payload.Length);
    Buffer.BlockCopy(payload, 0, frame, 8, payload.Length);
    stream.Write(frame, 0, frame.Length);
}

private static void WriteHeader(NetworkStream stream, string id, uint size) {
    byte[] header = new byte[8];
    Header(header, id, size);
    stream.Write(header, 0, header.Length);
}

/// <summary>
/// Writes the four id characters as single bytes, then value least significant byte first; 65536
/// becomes 00 00 01 00.
/// </summary>
private static void Header(byte[] destination, string id, uint value) {
    for (int i = 0; i < 4; i++) {
        destination[i] = (byte)id[i];
        destination[4 + i] = (byte)(value >> (8 * i));
    }
}

/// <summary>
/// The inverse of Header's length encoding: bytes 00 00 01 00 read back as 65536.
/// </summary>
private static uint UInt32LE(byte[] source, int offset) {
    return (uint)(source[offset] | (source[offset + 1] << 8) | (source[offset + 2] << 16) | (source[offset + 3] << 24));
}

/// <summary>
/// NetworkStream.Read may return fewer bytes than requested, so it loops. A zero read means the
/// peer closed the connection, reported as EndOfStreamException, a kind of IOException.
/// </summary>
private static byte[] ReadExact(NetworkStream stream, int count) {
    byte[] result = new byte[count];
    int offset = 0;
    while (offset < count) {
        int read = stream.Read(result, offset, count - offset);
        if (read == 0) throw new EndOfStreamException("ADB transfer connection closed before completion.");
        offset += read;
    }
    return result;
}
}

/// <summary>
/// Command produces the device-side script and RequireSafe parses its output; the line formats in
/// both must stay identical.
/// </summary>
public static class RebootSafety {
public const string BlockedMarker = "WELT_REBOOT_BLOCKED";
public const string SafeMarker = "WELT_REBOOT_SAFE";
public const string CleanupFeature = "# WELT_POSTBOOT_CLEANUP_V1";
private const string RootfsRequired = "WELT_ROOTFS_CHECK_REQUIRED";
/// <summary>
/// Must match character for character what the script's awk prints after the namespace name.
/// </summary>
private const string MountDetails = " count=1 fs=ext4 mount=ro super=ro";
/// <summary>
/// The script accepts only partition 10 or 11, so one of those two numbers completes this prefix.
/// </summary>
private const string RootfsDevicePrefix = " device=/dev/block/mmcblk0p";

private static bool HasMarkerLine(string result, string marker) {
    // Matches the marker at the start of any line, optionally followed by a colon and text, with
    // an optional CR before the line end. "WELT_REBOOT_BLOCKED: persistent reboot block" matches,
    // but "WELT_REBOOT_BLOCKEDX" does not.
    return result != null && System.Text.RegularExpressions.Regex.IsMatch(result, "(?m)^" + System.Text.RegularExpressions.Regex.Escape(marker) + "(?::[^\\r\\n]*)?\\r?$");
}

public static bool IsBlocked(string result) {
    if (HasMarkerLine(result, BlockedMarker)) return true;
    // adb shell exits 0 while its remote command fails, and host capture returns
    // that remote exit status as ordinary output. Accept only the first line of
    // an ADB: output; its transport prefix has no newline of its own.
    return result != null && result.StartsWith("ADB: ", StringComparison.Ordinal) && HasMarkerLine(result.Substring(5), BlockedMarker);
}

public static bool IsBlockedFailure(Exception error) {
    // Walks the InnerException chain to at most 32 levels, so a wrapped failure is still
    // recognised.
    for (int depth = 0; error != null && depth < 32; depth++, error = error.InnerException) if (IsBlocked(error.Message)) return true;
    return false;
}

/// <summary>
/// Requires exactly one abort line and no blocked marker; two copies of the line give false.
/// </summary>
public static bool RootfsAbortedBeforeWrite(string result) {
    return result != null && !IsBlocked(result) &&
        System.Text.RegularExpressions.Regex.Matches(result, @"(?m)^WELT_ROOTFS_ABORTED_BEFORE_WRITE ro=verified originals=verified\r?$").Count == 1;
}

/// <summary>
/// After the first gate passes, only lines starting with WELT_SYSTEM_RO or WELT_ROOTFS_ are
/// examined, and each must equal an expected form exactly. Each namespace needs exactly one /system
/// line, and as many root lines as there were requirement markers (zero or one).
/// </summary>
public static void RequireSafe(string result) {
    if (IsBlocked(result) || result == null || HasMarkerLine(result, "WELT_ERROR") || System.Text.RegularExpressions.Regex.Matches(result, @"(?m)^WELT_REBOOT_SAFE\r?$").Count != 1)
        throw new IOException(BlockedMarker + ": безопасное состояние /system не подтверждено. Автоперезагрузка заблокирована.");
    int[] systemChecks = new int[Namespaces.Length];
    int[] rootfsChecks = new int[Namespaces.Length];
    int rootfsRequired = 0;
    string rootfsDevice = null;
    // CRs are stripped so that CRLF output compares equal.
    foreach (string line in result.Replace("\r", "").Split('\n')) {
        // The requirement marker also starts with WELT_ROOTFS_, so it must be handled before the
        // prefix test or it would count as an unmatched line.
        if (line == RootfsRequired) { rootfsRequired++; continue; }
        bool rootfsLine = line.StartsWith("WELT_ROOTFS_", StringComparison.Ordinal);
        bool systemLine = line.StartsWith("WELT_SYSTEM_RO", StringComparison.Ordinal);
        if (!rootfsLine && !systemLine) continue;
        bool matched = false;
        for (int i = 0; i < Namespaces.Length; i++) {
            if (line == "WELT_SYSTEM_RO " + Namespaces[i] + MountDetails) {
                systemChecks[i]++;
                matched = true;
                break;
            }
            string rootPrefix = "WELT_ROOTFS_RO " + Namespaces[i] + MountDetails + RootfsDevicePrefix;
            if (line == rootPrefix + "10" || line == rootPrefix + "11") {
                string suffix = line.Substring(rootPrefix.Length);
                // Every namespace must report the same partition: 10 from current and 11 from init
                // throws.
                if (rootfsDevice != null && rootfsDevice != suffix) throw new IOException(BlockedMarker + ": корневые разделы в проверках не совпадают.");
                rootfsDevice = suffix;
                rootfsChecks[i]++;
                matched = true;
                break;
            }
        }
        if (!matched) throw new IOException(BlockedMarker + ": неподтверждённое состояние раздела: " + line);
    }
    // Two requirement markers would otherwise let the count check demand two root lines per
    // namespace.
    if (rootfsRequired > 1) throw new IOException(BlockedMarker + ": повторное требование проверки корневого раздела.");
    for (int i = 0; i < Namespaces.Length; i++) {
        if (systemChecks[i] != 1) throw new IOException(BlockedMarker + ": отсутствует однозначная проверка /system для " + Namespaces[i] + ".");
        // Without the requirement marker, any root line makes the count 1 against 0 and throws;
        // with the marker, each namespace needs exactly one.
        if (rootfsChecks[i] != rootfsRequired) throw new IOException(BlockedMarker + ": отсутствует однозначная проверка корневого раздела для " + Namespaces[i] + ".");
    }
}

/// <summary>
/// The stage must match the pattern before it is placed inside single quotes, and the allowed
/// characters cannot include a quote. The script runs as root in a subshell with set -eu. Any
/// failure prints the blocked marker to stderr and exits 1. It refuses when reboot.blocked exists,
/// checking both before and after the mount checks.
/// </summary>
public static string Command(string stage) {
    if (stage == null || !System.Text.RegularExpressions.Regex.IsMatch(stage, "^/data/local/tmp/talletor-[A-Za-z0-9-]+$")) throw new IOException(BlockedMarker + ": неизвестен каталог проверяемой сессии.");
    // When rootfs.reboot-check exists, the script resolves the root device from mountinfo,
    // confirms it through sysfs and compares it with any saved identity. It then checks /system,
    // and / when required, in each namespace for one ext4 mount that is read-only at both mount
    // and superblock.
    return @"(
set -eu
fail_ro() { echo ""WELT_REBOOT_BLOCKED: ${1:-read-only state is not confirmed}"" >&2; exit 1; }
[ ""$(id -u)"" = 0 ] || fail_ro
if command -v awk >/dev/null 2>&1; then
  ro_awk() { awk ""$@""; }
elif [ -x /yf/bin/busybox ]; then
  ro_awk() { /yf/bin/busybox awk ""$@""; }
else fail_ro; fi
stage='" + stage + @"'
[ ! -e ""$stage/reboot.blocked"" ] && [ ! -L ""$stage/reboot.blocked"" ] || fail_ro 'persistent reboot block'
root_device=''
root_block=''
if [ -e ""$stage/rootfs.reboot-check"" ] || [ -L ""$stage/rootfs.reboot-check"" ]; then
  printf '%s\n' WELT_ROOTFS_CHECK_REQUIRED
  root_device=$(ro_awk '$5==""/"" {n++; if($4!=""/"")bad=1; dev=$3} END {if(n!=1 || bad || (dev!=""179:10"" && dev!=""179:11""))exit 1; print dev}' /proc/self/mountinfo) ||
    fail_ro 'cannot identify the root filesystem device'
  case ""$root_device"" in
    179:10) root_partition=rootfs; root_block=mmcblk0p10;;
    179:11) root_partition=rootfsb; root_block=mmcblk0p11;;
    *) fail_ro 'unexpected root filesystem device';;
  esac
  root_sysfs=$(cat ""/sys/class/block/$root_block/dev"") || fail_ro 'cannot read active root block identity'
  [ ""$root_sysfs"" = ""$root_device"" ] || fail_ro 'active root block identity mismatch'
  root_identity=""$root_partition $root_block $root_device""
  root_recorded=0
  for identity_file in ""$stage/adb-rootfs.identity"" ""$stage/backups/adb-autostart.rootfs.identity""; do
    if [ -e ""$identity_file"" ] || [ -L ""$identity_file"" ]; then
      [ -f ""$identity_file"" ] && [ ! -L ""$identity_file"" ] || fail_ro 'invalid saved root identity'
      [ ""$(cat ""$identity_file"")"" = ""$root_identity"" ] || fail_ro 'active root partition changed since backup'
      root_recorded=1
    fi
  done
  [ ""$root_recorded"" = 1 ] || [ ""$root_device"" = 179:10 ] || fail_ro 'legacy session has no rootfsb identity'
fi
ps_output=$(ps) || fail_ro
pid=$(printf '%s\n' ""$ps_output"" | ro_awk '$NF == ""system_server"" {print $2}')
case ""$pid"" in ''|*[!0-9]*) fail_ro;; esac
mount_ro() {
  ro_awk -v ns=""$namespace"" -v target=""$1"" -v dev=""$root_device"" -v block=""$root_block"" -v partition=""${root_partition:-}"" '
    target == ""/"" && ($5 == ""/init.j6headunitboard.rc"" || $5 == ""/init.welt-adb.rc"") { bad=1 }
    $5 == target {
      count++
      if($4 != ""/"") bad=1
      if(target == ""/"" && $3 != dev) bad=1
      split($6,v,"","")
      for(i in v) {if(v[i]==""ro"") mount_ro++; if(v[i]==""rw"") bad=1}
      for(i=7;i<=NF;i++) if($i==""-"") {
        separators++
        if($(i+1)!=""ext4"") bad=1
        if(target == ""/"" && $(i+2)!=""/dev/root"" && $(i+2)!=(""/dev/block/"" block) && $(i+2)!=(""/dev/"" block) && $(i+2)!=(""/dev/block/by-name/"" partition)) bad=1
        split($(i+3),s,"","")
        for(j in s) {if(s[j]==""ro"") super_ro++; if(s[j]==""rw"") bad=1}
      }
    }
    END {
      if(count!=1 || separators!=1 || mount_ro!=1 || super_ro!=1 || bad) exit 1
      if(target == ""/"") print ""WELT_ROOTFS_RO "" ns "" count=1 fs=ext4 mount=ro super=ro device=/dev/block/"" block
      else print ""WELT_SYSTEM_RO "" ns "" count=1 fs=ext4 mount=ro super=ro""
    }
  ' ""$info"" || fail_ro ""unsafe $1: $namespace""
}
for namespace in current init system_server; do
  case ""$namespace"" in current) info=/proc/self/mountinfo;; init) info=/proc/1/mountinfo;; system_server) info=""/proc/$pid/mountinfo"";; esac
  [ -r ""$info"" ] || fail_ro
  mount_ro /system
  if [ -n ""$root_device"" ]; then mount_ro /; fi
done
[ ! -e ""$stage/reboot.blocked"" ] && [ ! -L ""$stage/reboot.blocked"" ] || fail_ro 'persistent reboot block'
printf '%s\n' WELT_REBOOT_SAFE
)";
}
/// <summary>
/// The order matches the script's namespace loop, and the index selects the count slots used by
/// RequireSafe.
/// </summary>
private static readonly string[] Namespaces = new[] { "current", "init", "system_server" };
}
}
