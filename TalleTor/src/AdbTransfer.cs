/*
 * Moves single files between this machine and an Android device through a local ADB server reached
 * over IPv4 loopback. Push and Pull each open their own connection with Open. Open connects under
 * the I/O timeout, selects the device by serial with host:transport, and then switches the socket
 * to the SYNC protocol. Host requests carry a four-digit hex length. SYNC traffic uses 8-byte
 * frames of a four-letter ASCII id plus a little-endian 32-bit length, written by Header and
 * parsed by UInt32LE. Refusal text from the server or device surfaces as
 * AdbTransferRejectedException, while framing, size and connection problems raise plain
 * IOException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TalleTor {
    /// <summary>
    /// Derives from IOException, so callers that catch IOException also see refusals; the message
    /// carries the FAIL text prefixed by its source.
    /// </summary>
    public sealed class AdbTransferRejectedException : IOException {
        public AdbTransferRejectedException(string message) : base(message) { }
    }

    public sealed class AdbSyncTransfer {
        /// <summary>
        /// Strict UTF-8 with no byte order mark: the second argument makes a malformed string, such
        /// as one with a lone surrogate, throw before anything is sent.
        /// </summary>
        private static readonly Encoding Utf8 =
            new UTF8Encoding(false, true);
        private static readonly DateTime UnixEpoch =
            new DateTime(1970, 1, 1, 0, 0, 0,
                DateTimeKind.Utc);
        /// <summary>
        /// Largest DATA chunk in either direction: Push reads at most this many bytes per frame,
        /// and Pull rejects any longer incoming frame.
        /// </summary>
        private const int MaxData = 64 * 1024;
        private const int MaxPathBytes = 1024;
        /// <summary>
        /// Caps the FAIL message that SyncRejection reads, so a corrupt length cannot force a huge
        /// allocation.
        /// </summary>
        private const int MaxFailureBytes = 64 * 1024;

        private readonly int serverPort;
        private readonly string serial;
        private readonly int ioTimeoutMs;

        /// <summary>
        /// Checks all inputs up front: a port in 1..65535, a serial of at most 1024 UTF-8 bytes
        /// with no whitespace or control characters, and a positive millisecond timeout used for
        /// connecting, reading and writing. The character-length test runs before the byte count,
        /// so an oversized string is rejected without being encoded.
        /// </summary>
        public AdbSyncTransfer(
            int serverPort, string serial, int ioTimeoutMs = 180000) {
            if (serverPort < 1 || serverPort > 65535) {
                throw new ArgumentOutOfRangeException("serverPort");
            }
            if (string.IsNullOrWhiteSpace(serial) ||
                serial.Length > MaxPathBytes) {
                throw new ArgumentException(
                    "A selected ADB serial is required.", "serial");
            }
            foreach (char character in serial) {
                if (char.IsControl(character) ||
                    char.IsWhiteSpace(character)) {
                    throw new ArgumentException(
                        "Invalid ADB serial.", "serial");
                }
            }
            if (Utf8.GetByteCount(serial) > MaxPathBytes) {
                throw new ArgumentException(
                    "ADB serial is too long.", "serial");
            }
            if (ioTimeoutMs <= 0) {
                throw new ArgumentOutOfRangeException("ioTimeoutMs");
            }
            this.serverPort = serverPort;
            this.serial = serial;
            this.ioTimeoutMs = ioTimeoutMs;
        }

        /// <summary>
        /// The SEND payload is the path followed by ",0644", so the suffix counts toward the
        /// 1024-byte path limit. After each chunk, progress receives (sent, total) when it is not
        /// null.
        /// </summary>
        public void Push(
            string local, string remote, Action<long, long> progress) {
            byte[] remoteBytes = RemotePath(remote, ",0644");
            using (FileStream file = new FileStream(
                       local, FileMode.Open, FileAccess.Read,
                       FileShare.Read, MaxData)) {
                using (TcpClient client = Open()) {
                    NetworkStream stream = client.GetStream();
                    // The length is captured before reading; if the file grows or shrinks during
                    // the upload, the check after the loop throws instead of reporting success.
                    long total = file.Length;
                    long sent = 0;
                    if (progress != null) {
                        progress(0, total);
                    }
                    WriteFrame(stream, "SEND", remoteBytes);
                    // The first 8 bytes are left free so Header can write the DATA id and length
                    // in front of the data just read, and each chunk goes out in one Write.
                    byte[] block = new byte[8 + MaxData];
                    int read;
                    while ((read = file.Read(
                                block, 8, MaxData)) > 0) {
                        Header(block, "DATA", (uint)read);
                        stream.Write(block, 0, read + 8);
                        sent += read;
                        if (progress != null) {
                            progress(sent, total);
                        }
                    }
                    if (sent != total) {
                        throw new IOException(
                            "The local file changed during ADB upload.");
                    }
                    // Seconds since the Unix epoch, clamped to DONE's 32-bit field: a time before
                    // 1970 becomes 0, a time past uint.MaxValue saturates, and the cast drops
                    // fractions.
                    double modified =
                        (File.GetLastWriteTimeUtc(local) -
                         UnixEpoch).TotalSeconds;
                    uint mtime = modified <= 0
                        ? 0u
                        : modified >= uint.MaxValue
                            ? uint.MaxValue
                            : (uint)modified;
                    WriteHeader(stream, "DONE", mtime);
                    // The device answers DONE with one 8-byte frame: FAIL plus a message length,
                    // or OKAY with a zero length; anything else means the stream is out of step.
                    byte[] response = ReadExact(stream, 8);
                    string id = Encoding.ASCII.GetString(response, 0, 4);
                    uint messageLength = UInt32LE(response, 4);
                    if (id == "FAIL") {
                        throw SyncRejection(stream, messageLength);
                    }
                    if (id != "OKAY" || messageLength != 0) {
                        throw new IOException(
                            "ADB upload did not return a valid SYNC OKAY.");
                    }
                    WriteHeader(stream, "QUIT", 0);
                }
            }
        }

        /// <summary>
        /// The local file is created or truncated, and the device must send exactly expectedBytes.
        /// Each DATA frame must hold 1 to 65536 bytes and fit in what is still expected. For
        /// example, with 100000 expected and 65536 received, a 40000-byte frame exceeds the
        /// remaining 34464 and throws before its bytes are read.
        /// </summary>
        public void Pull(
            string remote, string local, long expectedBytes,
            Action<long, long> progress) {
            if (expectedBytes < 0) {
                throw new ArgumentOutOfRangeException("expectedBytes");
            }
            byte[] remoteBytes = RemotePath(remote, "");
            using (TcpClient client = Open()) {
                using (FileStream file = new FileStream(
                           local, FileMode.Create, FileAccess.Write,
                           FileShare.None, MaxData)) {
                    NetworkStream stream = client.GetStream();
                    long received = 0;
                    if (progress != null) {
                        progress(0, expectedBytes);
                    }
                    WriteFrame(stream, "RECV", remoteBytes);
                    while (true) {
                        byte[] header = ReadExact(stream, 8);
                        string id = Encoding.ASCII.GetString(header, 0, 4);
                        uint length = UInt32LE(header, 4);
                        if (id == "FAIL") {
                            throw SyncRejection(stream, length);
                        }
                        if (id == "DONE") {
                            break;
                        }
                        if (id != "DATA" || length == 0 ||
                            length > MaxData) {
                            throw new IOException(
                                "Invalid ADB download DATA frame.");
                        }
                        if (length > expectedBytes - received) {
                            throw new IOException(
                                "ADB download exceeds its expected size.");
                        }
                        byte[] data = ReadExact(stream, (int)length);
                        file.Write(data, 0, data.Length);
                        received += data.Length;
                        if (progress != null) {
                            progress(received, expectedBytes);
                        }
                    }
                    // Catches a short transfer, such as DONE arriving after only 60000 of 100000
                    // expected bytes.
                    if (received != expectedBytes) {
                        throw new IOException(
                            "ADB download size does not match the expected size.");
                    }
                    // Flush(true) asks the OS to write the data through to disk before QUIT and
                    // the successful return.
                    file.Flush(true);
                    WriteHeader(stream, "QUIT", 0);
                }
            }
        }

        /// <summary>
        /// Returns a client already in SYNC mode. On every failure path the client is closed before
        /// the exception leaves, so the caller owns only a successful result. A SocketException is
        /// wrapped in IOException; other exceptions pass through unchanged.
        /// </summary>
        private TcpClient Open() {
            TcpClient client = new TcpClient(
                AddressFamily.InterNetwork);
            try {
                client.NoDelay = true;
                // Waiting on the handle gives the connect attempt the same timeout as reads and
                // writes; EndConnect then rethrows any connection error.
                IAsyncResult connection = client.BeginConnect(
                    IPAddress.Loopback, serverPort, null, null);
                using (WaitHandle ready = connection.AsyncWaitHandle) {
                    if (!ready.WaitOne(ioTimeoutMs)) {
                        throw new IOException(
                            "Timed out connecting to the local ADB server.");
                    }
                    client.EndConnect(connection);
                }
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = ioTimeoutMs;
                stream.WriteTimeout = ioTimeoutMs;
                // host: is a one-time request: after transport followed
                // by sync:, TCP carries raw SYNC frames, not host services.
                HostRequest(stream, "host:transport:" + serial);
                HostRequest(stream, "sync:");
                return client;
            } catch (SocketException error) {
                client.Close();
                throw new IOException(
                    "Cannot connect to the local ADB server." , error);
            } catch {
                client.Close();
                throw;
            }
        }

        /// <summary>
        /// Rejects an empty path, any NUL character, or more than 1024 bytes counting the suffix;
        /// for example, a 1020-byte path plus ",0644" is 1025 bytes and is refused.
        /// </summary>
        private static byte[] RemotePath(string remote, string suffix) {
            if (string.IsNullOrEmpty(remote) ||
                remote.IndexOf('\0') >= 0) {
                throw new ArgumentException(
                    "An ADB file path without NUL is required.", "remote");
            }
            byte[] bytes = Utf8.GetBytes(remote + suffix);
            if (bytes.Length > MaxPathBytes) {
                throw new ArgumentException(
                    "ADB file path is too long.", "remote");
            }
            return bytes;
        }

        /// <summary>
        /// The request is the byte length as four uppercase hex digits followed by the text, so
        /// "sync:" goes out as "0005sync:". The reply is OKAY, or FAIL with a four-hex-digit length
        /// and a message that becomes AdbTransferRejectedException; any other status throws
        /// IOException.
        /// </summary>
        private static void HostRequest(
            NetworkStream stream, string service) {
            byte[] serviceBytes = Utf8.GetBytes(service);
            if (serviceBytes.Length > 65535) {
                throw new ArgumentException("ADB service request is too long.");
            }
            byte[] length = Encoding.ASCII.GetBytes(
                serviceBytes.Length.ToString(
                    "X4", CultureInfo.InvariantCulture));
            byte[] request = new byte[serviceBytes.Length + 4];
            Buffer.BlockCopy(length, 0, request, 0, 4);
            Buffer.BlockCopy(
                serviceBytes, 0, request, 4, serviceBytes.Length);
            stream.Write(request, 0, request.Length);
            string status = Encoding.ASCII.GetString(ReadExact(stream, 4));
            if (status == "OKAY") {
                return;
            }
            if (status == "FAIL") {
                string rawLength = Encoding.ASCII.GetString(
                    ReadExact(stream, 4));
                ushort messageLength;
                // Parsing into ushort accepts at most FFFF, so the message read is bounded to
                // 65535 bytes.
                if (!ushort.TryParse(
                        rawLength, NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out messageLength)) {
                    throw new IOException(
                        "Invalid ADB server failure length.");
                }
                byte[] message = ReadExact(stream, messageLength);
                throw new AdbTransferRejectedException(
                    "ADB server: " + Encoding.UTF8.GetString(message));
            }
            throw new IOException("Invalid ADB server response.");
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so call sites read as throw
        /// SyncRejection(...). The text is decoded with the lenient Encoding.UTF8, so bad bytes
        /// become replacement characters instead of a decode error.
        /// </summary>
        private static AdbTransferRejectedException SyncRejection(
            NetworkStream stream, uint size) {
            if (size > MaxFailureBytes) {
                throw new IOException(
                    "ADB SYNC failure message is too large.");
            }
            byte[] message = ReadExact(stream, (int)size);
            return new AdbTransferRejectedException(
                "ADB SYNC: " + Encoding.UTF8.GetString(message));
        }

        private static void WriteFrame(
            NetworkStream stream, string id, byte[] payload) {
            byte[] frame = new byte[8 + payload.Length];
            Header(frame, id, (uint)payload.Length);
            Buffer.BlockCopy(payload, 0, frame, 8, payload.Length);
            stream.Write(frame, 0, frame.Length);
        }

        private static void WriteHeader(
            NetworkStream stream, string id, uint size) {
            byte[] frame = new byte[8];
            Header(frame, id, size);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Writes each of the four id characters as one byte, then value in little-endian order;
        /// 65536 becomes 00 00 01 00.
        /// </summary>
        private static void Header(
            byte[] destination, string id, uint value) {
            for (int byteIndex = 0; byteIndex < 4; byteIndex += 1) {
                destination[byteIndex] = (byte)id[byteIndex];
                destination[4 + byteIndex] =
                    (byte)(value >> (8 * byteIndex));
            }
        }

        private static uint UInt32LE(byte[] source, int offset) {
            return (uint)source[offset] |
                   ((uint)source[offset + 1] << 8) |
                   ((uint)source[offset + 2] << 16) |
                   ((uint)source[offset + 3] << 24);
        }

        /// <summary>
        /// NetworkStream.Read may return fewer bytes than asked, so this loops until count bytes
        /// arrive; a read of 0 means the server closed the connection. A count of 0 returns an
        /// empty array.
        /// </summary>
        private static byte[] ReadExact(
            NetworkStream stream, int count) {
            byte[] buffer = new byte[count];
            int received = 0;
            while (received < count) {
                int read = stream.Read(
                    buffer, received, count - received);
                if (read == 0) {
                    throw new EndOfStreamException(
                        "ADB transfer connection closed before completion.");
                }
                received += read;
            }
            return buffer;
        }
    }
}
