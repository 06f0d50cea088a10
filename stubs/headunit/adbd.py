#!/usr/bin/python3
"""Stand-in for the head unit's adbd (Android 6, ADB over TCP port 5555).

Debian's adb server connects to it with `adb connect <ip>:5555`. Like Android 6 it answers CNXN
without AUTH (protocol 0x01000000, no features, so no shell_v2 and sync v1 only) and serves
shell:<cmd> / exec:<cmd> (raw: stdout and stderr merged, no exit status), shell: (sh without a
tty), sync: (STAT LIST SEND RECV QUIT), root: and reboot:.

It runs in a mount namespace of its own: the host's /usr and /etc (and /bin, /lib* as links or
binds, /dev/null and friends) are bound read-only into the device folder, then it chroots there.
Every path it serves and every command it runs (as root, `/bin/sh -c`, cwd /) is the device's own.
A reboot (reboot: service, or a device command writing /data/stub/reboot-request) drops every
connection, kills every process in the device, keeps the port closed for ~3 s, runs the boot hook
/system/bin/stub-boot (if present) and listens again; the hook also runs at start.

usage: adbd.py DEVICE_ROOT [--host 192.168.77.2] [--port 5555]     (root; stops on SIGTERM)
"""
import argparse, ctypes, os, queue, signal, socket, stat, struct, subprocess, sys, threading, time

def _id(name): return struct.unpack('<I', name)[0]
CNXN, OPEN, OKAY, WRTE, CLSE = map(_id, (b'CNXN', b'OPEN', b'OKAY', b'WRTE', b'CLSE'))
VERSION, MAXDATA = 0x01000000, 256 * 1024
ENV = {'PATH': '/system/bin:/system/xbin:/usr/bin:/bin', 'ANDROID_DATA': '/data', 'ANDROID_ROOT': '/system',
       'HOME': '/', 'TMPDIR': '/data/local/tmp'}
REBOOT_REQUEST, BOOT_HOOK = '/data/stub/reboot-request', '/system/bin/stub-boot'

def log(*args): print('adbd:', *args, file=sys.stderr, flush=True)

def enter_device(root):
    """Private mount namespace, read-only host tools inside the device folder, chroot. Returns an fd of the host /proc."""
    libc = ctypes.CDLL(None, use_errno=True)
    def mount(source, target, flags):
        if libc.mount(source and source.encode(), target.encode(), None, flags, None) != 0:
            raise OSError(ctypes.get_errno(), 'mount ' + target)
    if libc.unshare(0x20000) != 0: raise OSError(ctypes.get_errno(), 'unshare')
    mount(None, '/', 0x4000 | 0x40000)  # MS_REC | MS_PRIVATE: nothing leaks back to the host
    for name in ('bin', 'sbin', 'lib', 'lib32', 'lib64', 'libx32', 'usr', 'etc', 'dev/null', 'dev/zero',
                 'dev/full', 'dev/random', 'dev/urandom', 'dev/tty'):
        host, inside = '/' + name, os.path.join(root, name)
        if not os.path.lexists(host) or os.path.islink(inside) or not os.path.realpath(inside).startswith(root + '/'):
            continue  # never bind through a link
        if os.path.islink(host):
            if not os.path.lexists(inside): os.symlink(os.readlink(host), inside)
            continue
        if os.path.isdir(host): os.makedirs(inside, exist_ok=True)
        else: os.makedirs(os.path.dirname(inside), exist_ok=True); open(inside, 'a').close()
        mount(host, inside, 0x1000)  # MS_BIND
        if os.path.isdir(host): mount(None, inside, 0x1000 | 0x20 | 0x1)  # remount read-only
    proc = os.open('/proc', os.O_RDONLY | os.O_DIRECTORY)
    os.chroot(root); os.chdir('/')
    return proc

class Stream:
    """One ADB stream (local id <-> remote id) with ADB's one-write-in-flight flow control."""
    def __init__(self, conn, local, remote):
        self.conn, self.local, self.remote = conn, local, remote
        self.inbox, self.ready, self.closed, self.buf, self.on_close = queue.Queue(), threading.Event(), False, b'', None
        self.ready.set()
    def packet(self, command, data):
        if command == OKAY: self.ready.set()
        elif command == WRTE: self.inbox.put(data)
        elif command == CLSE: self.gone()
    def gone(self):  # the host closed the stream or the connection dropped
        self.closed = True; self.conn.streams.pop(self.local, None)
        self.ready.set(); self.inbox.put(None)
        if self.on_close: self.on_close()
    def chunk(self):  # next WRTE payload (acknowledged once taken), None at end
        data = self.inbox.get()
        if data is None: self.inbox.put(None); return None
        self.conn.send(OKAY, self.local, self.remote)
        return data
    def read(self, n):
        while len(self.buf) < n:
            data = self.chunk()
            if data is None: raise EOFError
            self.buf += data
        data, self.buf = self.buf[:n], self.buf[n:]
        return data
    def write(self, data):
        for i in range(0, len(data), self.conn.maxdata):
            self.ready.wait()
            if self.closed: raise EOFError
            self.ready.clear()
            self.conn.send(WRTE, self.local, self.remote, data[i:i + self.conn.maxdata])
    def close(self):
        if self.closed: return
        self.closed = True; self.conn.streams.pop(self.local, None)
        try: self.conn.send(CLSE, self.local, self.remote)
        except OSError: pass

class Conn(threading.Thread):
    """One TCP connection from the adb server: reads packets, opens services."""
    def __init__(self, device, sock):
        super().__init__(daemon=True)
        self.device, self.sock, self.lock, self.streams, self.ids, self.maxdata = device, sock, threading.Lock(), {}, 0, MAXDATA
    def send(self, command, arg0, arg1, data=b''):
        head = struct.pack('<6I', command, arg0, arg1, len(data), sum(data) & 0xffffffff, command ^ 0xffffffff)
        with self.lock: self.sock.sendall(head + data)
    def recv(self, n):
        data = b''
        while len(data) < n:
            part = self.sock.recv(n - len(data))
            if not part: raise EOFError
            data += part
        return data
    def run(self):
        self.device.conns.add(self)
        try:
            while True:
                command, arg0, arg1, length = struct.unpack('<6I', self.recv(24))[:4]
                data = self.recv(length)
                if command == CNXN:
                    self.maxdata = min(MAXDATA, arg1)
                    self.send(CNXN, VERSION, MAXDATA, banner())
                elif command == OPEN: self.open(arg0, data.rstrip(b'\0').decode('utf-8', 'surrogateescape'))
                elif command in (OKAY, WRTE, CLSE) and arg1 in self.streams: self.streams[arg1].packet(command, data)
        except (OSError, EOFError, struct.error): pass
        finally:
            self.device.conns.discard(self)
            for s in list(self.streams.values()): s.gone()
            self.sock.close()
    def open(self, remote, service):
        handler = next((h for prefix, h in SERVICES if service.startswith(prefix)), None)
        if handler is None:
            log('refused service', repr(service[:60])); self.send(CLSE, 0, remote); return
        self.ids += 1
        s = self.streams[self.ids] = Stream(self, self.ids, remote)
        self.send(OKAY, s.local, remote)
        threading.Thread(target=serve, args=(s, handler, service.split(':', 1)[1]), daemon=True).start()

def serve(s, handler, arg):
    try: handler(s, arg)
    except (OSError, EOFError, struct.error): pass
    finally: s.close()

def banner():
    keys = ('ro.product.name', 'ro.product.model', 'ro.product.device')
    script = ''.join('echo "$(getprop %s 2>/dev/null)";' % k for k in keys)
    try: values = subprocess.run(['/bin/sh', '-c', script], env=ENV, cwd='/', capture_output=True, timeout=10).stdout.decode().split('\n')
    except (OSError, subprocess.SubprocessError): values = []
    return ('device::' + ''.join('%s=%s;' % (k, v) for k, v in zip(keys, values))).encode()

def shell(s, command):
    p = subprocess.Popen(['/bin/sh', '-c', command] if command else ['/bin/sh'], cwd='/', env=ENV, stdin=subprocess.PIPE,
                         stdout=subprocess.PIPE, stderr=subprocess.STDOUT, start_new_session=True)
    def kill():  # the client went away: hang up the command's process group, then make sure
        for sig, delay in ((signal.SIGHUP, 0), (signal.SIGKILL, 2)):
            threading.Timer(delay, killpg, (p.pid, sig)).start()
    s.on_close = kill
    if s.closed: kill()
    threading.Thread(target=feed, args=(s, p.stdin), daemon=True).start()
    try:
        while True:
            data = os.read(p.stdout.fileno(), s.conn.maxdata)
            if not data: break
            s.write(data)
    finally:
        p.stdout.close(); s.close(); p.wait()

def killpg(pid, sig):
    try: os.killpg(pid, sig)
    except OSError: pass

def feed(s, pipe):  # host input -> command's stdin
    try:
        while (data := s.chunk()) is not None: os.write(pipe.fileno(), data)
    except OSError: pass
    finally:
        try: pipe.close()
        except OSError: pass

def sync(s, _):
    while True:
        request, n = struct.unpack('<4sI', s.read(8))
        if request == b'QUIT': return
        path = s.read(n).decode('utf-8', 'surrogateescape')
        if request == b'STAT': s.write(b'STAT' + pack_stat(path))
        elif request == b'LIST':
            try: names = ['.', '..'] + sorted(os.listdir(path or '/'))
            except OSError: names = []
            for name in names:
                raw = name.encode('utf-8', 'surrogateescape')
                s.write(b'DENT' + pack_stat(os.path.join(path, name)) + struct.pack('<I', len(raw)) + raw)
            s.write(b'DONE' + bytes(16))
        elif request == b'RECV':
            if not send_file(s, path): return
        elif request == b'SEND':
            if not receive_file(s, path): return
        else: return fail(s, 'unknown sync request')

def pack_stat(path):
    try: st = os.lstat(path); values = (st.st_mode, st.st_size, int(st.st_mtime))
    except OSError: values = (0, 0, 0)
    return struct.pack('<3I', *(v & 0xffffffff for v in values))

def fail(s, message):
    data = message.encode('utf-8', 'replace')
    s.write(b'FAIL' + struct.pack('<I', len(data)) + data)
    return False

def send_file(s, path):
    try: f = open(path, 'rb')
    except OSError as e: return fail(s, e.strerror)
    with f:
        while data := f.read(65536): s.write(b'DATA' + struct.pack('<I', len(data)) + data)
    s.write(b'DONE' + bytes(4))
    return True

def receive_file(s, spec):
    path, comma, mode = spec.rpartition(',')
    try: mode = int(mode) if comma else 0o100644
    except ValueError: path, mode = spec, 0o100644
    link, f, error, target = stat.S_ISLNK(mode), None, None, b''
    try:  # like Android 6: replace regular files and links, write into anything else (block devices)
        if not os.path.lexists(path) or os.path.islink(path) or os.path.isfile(path):
            if os.path.lexists(path): os.unlink(path)
            os.makedirs(os.path.dirname(path) or '/', exist_ok=True)
        if not link:
            f = open(path, 'wb'); os.fchmod(f.fileno(), mode & 0o777)
    except OSError as e: error = "couldn't create file: " + e.strerror
    while True:
        request, n = struct.unpack('<4sI', s.read(8))
        if request == b'DONE': break
        if request != b'DATA': error = error or 'invalid data message'; break
        data = s.read(n)
        if link: target += data
        elif not error:
            try: f.write(data)
            except OSError as e: error = 'write failed: ' + e.strerror
    try:
        if f: f.close()
        if link and not error: os.symlink(target.rstrip(b'\0'), path)
        if not error: os.utime(path, (n, n), follow_symlinks=False)
    except OSError as e: error = error or e.strerror
    if error:
        if f:
            try: os.unlink(path)
            except OSError: pass
        return fail(s, error)
    s.write(b'OKAY' + bytes(4))
    return True

def root(s, _): s.write(b'adbd is already running as root\n')

def reboot(s, _): DEVICE.reboot_asked.set(); DEVICE.halt()  # drops at once; the main loop closes the port

SERVICES = (('shell:', shell), ('exec:', shell), ('sync:', sync), ('root:', root), ('reboot:', reboot))

class Device:
    def __init__(self, address, proc):
        self.address, self.proc, self.conns, self.reboot_asked = address, proc, set(), threading.Event()
    def run(self):
        self.boot()
        while True:
            with socket.create_server(self.address) as listener:
                listener.settimeout(0.3)
                log('listening on %s:%d' % self.address)
                while not self.reboot_asked.is_set() and not os.path.exists(REBOOT_REQUEST):
                    try: sock, _ = listener.accept()
                    except socket.timeout: continue
                    sock.settimeout(None); Conn(self, sock).start()
            log('rebooting')
            self.reboot_asked.clear()
            try: os.remove(REBOOT_REQUEST)
            except OSError: pass
            self.halt()
            time.sleep(3)
            self.boot()
    def halt(self):
        """Drops every connection and kills every process whose root is the device."""
        for conn in list(self.conns):
            try: conn.sock.shutdown(socket.SHUT_RDWR)
            except OSError: pass
        me = os.stat('/')
        for pid in os.listdir(self.proc):
            if not pid.isdigit() or int(pid) == os.getpid(): continue
            try:
                st = os.stat(pid + '/root', dir_fd=self.proc)
                if (st.st_dev, st.st_ino) == (me.st_dev, me.st_ino): os.kill(int(pid), signal.SIGKILL)
            except OSError: pass
    def boot(self):
        if os.path.exists(BOOT_HOOK):
            r = subprocess.run(['/bin/sh', '-c', BOOT_HOOK], env=ENV, cwd='/', stdin=subprocess.DEVNULL, stdout=sys.stderr)
            log('boot hook exited with', r.returncode)

if __name__ == '__main__':
    ap = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    ap.add_argument('root'); ap.add_argument('--host', default='192.168.77.2'); ap.add_argument('--port', type=int, default=5555)
    a = ap.parse_args()
    os.umask(0o022)
    DEVICE = Device((a.host, a.port), enter_device(os.path.realpath(a.root)))
    def stop(*_): DEVICE.halt(); os._exit(0)
    signal.signal(signal.SIGTERM, stop)
    if signal.getsignal(signal.SIGINT) != signal.SIG_IGN: signal.signal(signal.SIGINT, stop)
    DEVICE.run()
