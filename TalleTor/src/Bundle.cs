/*
 * Extracts a ZIP resource embedded in the executable into a fresh per-session directory under the
 * user's local application data, verifies it, and removes exactly what it created on Dispose. The
 * constructor checks the resource's SHA-256, creates the session directory and an owner marker
 * holding a random token, and records every file and directory it writes. It then loads
 * manifest.json and rehashes each listed payload. Dispose refuses to delete outside the expected
 * session directory, through a reparse point, or without the matching token, and it leaves
 * unexpected entries in place. BackupStatus separately tracks the stages of a backup for a status
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TalleTor {
    /// <summary>
    /// Tracks one backup attempt as BeginRemote, ConfirmRemote, BeginLocal, ConfirmLocal. Each
    /// Begin step throws InvalidOperationException if called out of order or a second time; the
    /// Confirm steps may repeat once their prerequisite holds.
    /// </summary>
    public sealed class BackupStatus {
        private readonly string localPlace;
        private readonly bool skipped;
        private readonly bool cleanupOnly;
        public bool RemoteStarted { get; private set; }
        public bool RemoteComplete { get; private set; }
        public bool LocalStarted { get; private set; }
        public bool LocalVerified { get; private set; }
        public string RemoteDirectory { get; private set; }
        public string LocalDirectory { get; private set; }

        public BackupStatus(string place) {
            localPlace = place;
        }
        internal BackupStatus(string place, bool skipped, bool cleanupOnly) : this(place) {
            this.skipped = skipped;
            this.cleanupOnly = cleanupOnly;
        }
        public void BeginRemote(string directory) {
            if (RemoteStarted || string.IsNullOrWhiteSpace(directory)) {
                throw new InvalidOperationException("Неверное начало резервного копирования.");
            }
            RemoteDirectory = directory;
            RemoteStarted = true;
        }
        public void ConfirmRemote() {
            if (!RemoteStarted) {
                throw new InvalidOperationException("Резервное копирование на ГУ не запускалось.");
            }
            RemoteComplete = true;
        }
        public void BeginLocal(string directory) {
            // Requires ConfirmRemote first, so a local copy can never be recorded against an
            // unconfirmed remote one.
            if (!RemoteComplete || LocalStarted || string.IsNullOrWhiteSpace(directory)) {
                throw new InvalidOperationException("Копия ГУ не подтверждена.");
            }
            LocalDirectory = directory;
            LocalStarted = true;
        }
        public void ConfirmLocal() {
            if (!RemoteComplete || !LocalStarted) {
                throw new InvalidOperationException("Локальная копия не подготовлена.");
            }
            LocalVerified = true;
        }
        /// <summary>
        /// The skipped and cleanup-only flags win first; the stages are then checked from most to
        /// least complete, so the message reflects the furthest stage reached.
        /// </summary>
        public string Describe() {
            if (cleanupOnly) {
                return "Резервная копия для очистки /data/local/tmp не создаётся.";
            }
            if (skipped) {
                return "Резервная копия отключена для этой установки. Сценарий отката не создан.";
            }
            if (LocalVerified) {
                return "Резервная копия " + localPlace + " сохранена и проверена: " + LocalDirectory + ".";
            }
            if (LocalStarted) {
                return "Локальный комплект возврата " + localPlace + " не прошёл полную проверку. Каталог подготовки: " + LocalDirectory + ". Исходная копия на ГУ: " + RemoteDirectory + ".";
            }
            if (RemoteComplete) {
                return "Резервная копия создана на ГУ: " + RemoteDirectory + ". Проверенная копия " + localPlace + " ещё не готова.";
            }
            if (RemoteStarted) {
                return "Создание резервной копии на ГУ не подтверждено. Рабочий каталог: " + RemoteDirectory + ". Проверенная копия " + localPlace + " отсутствует.";
            }
            return "В этой попытке резервная копия ещё не создавалась; системные изменения не начинались.";
        }
    }
    /// <summary>
    /// Filled from manifest.json by JavaScriptSerializer. Bundle's constructor requires id to be
    /// non-empty and unique, and sha256 to be 64 characters matching the extracted file.
    /// </summary>
    public sealed class Payload {
        public string id { get; set; }
        public string file { get; set; }
        public string sha256 { get; set; }
        public string package { get; set; }
        public string target { get; set; }
        public string[] originalHashes { get; set; }
        public string blockedReason { get; set; }
        public string warning { get; set; }
        public bool signatureMismatch { get; set; }
        public string version { get; set; }
        public string displayVersion { get; set; }
        public int versionCode { get; set; }
    }
    public sealed class PayloadManifest { public List<Payload> files { get; set; } }
    public sealed class Bundle : IDisposable {
        public readonly string Root;
        public readonly PayloadManifest Manifest;
        public readonly string[] Entries;
        private bool disposed;
        /// <summary>
        /// Set only after the marker is written; until then Dispose does nothing, so a failure that
        /// early deletes nothing.
        /// </summary>
        private bool ownsRoot;
        /// <summary>
        /// Relative paths, added before each copy starts so that a partly written file is still
        /// removed.
        /// </summary>
        private readonly List<string> ownedFiles = new List<string>();
        private readonly HashSet<string> ownedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Dispose deletes only while the .welt-owner marker still holds this exact token.
        /// </summary>
        private readonly string ownerToken = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Any exception triggers Dispose and is then rethrown; a cleanup error is only logged, so
        /// the caller sees the original exception.
        /// </summary>
        public Bundle(Action<string> progress = null) {
            try {
            string roots = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleTor");
            SafeDirectory(roots);
            using (Stream source = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("PayloadBundle")) {
                if (source == null) {
                    throw new InvalidDataException("В EXE отсутствует набор ресурсов.");
                }
                // Hash reads the resource to its end. The same fixed value names the store
                // directory below TalleTor.
                if (!string.Equals(Hash(source), "613fd6164a25aa8b8a6ad341d86066d201744e6e9ea035e226a5285855a1cc9d", StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Контрольная сумма встроенных ресурсов не совпала.");
                }
                // A random session name keeps runs apart, and the existence check refuses to reuse
                // anything already at that path.
                Root = Path.Combine(roots, "613fd6164a25aa8b8a6ad341d86066d201744e6e9ea035e226a5285855a1cc9d", "session-" + Guid.NewGuid().ToString("N"));
                if (Directory.Exists(Root) || File.Exists(Root)) {
                    throw new IOException("Временный каталог ресурсов уже существует: " + Root);
                }
                SafeDirectory(Root);
                using (FileStream owner = new FileStream(
                           Path.Combine(Root, ".welt-owner"), FileMode.CreateNew,
                           FileAccess.Write, FileShare.None)) {
                    byte[] token = Encoding.ASCII.GetBytes(ownerToken);
                    owner.Write(token, 0, token.Length);
                }
                ownsRoot = true;
                // Rewinds after hashing so the ZIP reader starts at the beginning; leaveOpen true
                // leaves the stream to the outer using.
                source.Position = 0;
                List<string> entries = new List<string>();
                using (System.IO.Compression.ZipArchive archive =
                           new System.IO.Compression.ZipArchive(
                               source, System.IO.Compression.ZipArchiveMode.Read, true)) {
                    // Sums uncompressed sizes with checked arithmetic, so an overflowing total
                    // throws instead of wrapping. That total plus LocalStorage.ReserveBytes goes
                    // to LocalStorage.RequireSpace before any entry is written.
                    long outputBytes = 0;
                    foreach (System.IO.Compression.ZipArchiveEntry item in
                             archive.Entries) {
                        outputBytes = checked(outputBytes + item.Length);
                    }
                    LocalStorage.RequireSpace(
                        Root, checked(outputBytes + LocalStorage.ReserveBytes),
                        "распаковка встроенных ресурсов", progress);
                    foreach (System.IO.Compression.ZipArchiveEntry item in archive.Entries) {
                        string entry = item.FullName.Replace('\\', '/');
                        // SafeDestination throws on rooted, colon-bearing, "." or ".." names and
                        // anything outside Root; names ending in "/" only create directories.
                        string target = SafeDestination(Root, entry);
                        if (entry.EndsWith("/", StringComparison.Ordinal)) {
                            EnsureOwnedDirectory(target);
                            continue;
                        }
                        EnsureOwnedDirectory(Path.GetDirectoryName(target));
                        if (File.Exists(target)) {
                            throw new InvalidDataException("Повтор имени в наборе: " + entry);
                        }
                        using (Stream input = item.Open()) {
                            using (FileStream output = new FileStream(
                                       target, FileMode.CreateNew, FileAccess.Write,
                                       FileShare.None)) {
                                // Recorded before copying, so Dispose deletes the file even if
                                // CopyTo fails midway.
                                ownedFiles.Add(entry);
                                input.CopyTo(output);
                            }
                        }
                        entries.Add(entry);
                        if (progress != null) {
                            progress("Распаковка: " + entry);
                        }
                    }
                }
                Entries = entries.ToArray();
            }
            string manifestPath = SafeDestination(Root, "manifest.json");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Manifest = serializer.Deserialize<PayloadManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
            if (Manifest == null || Manifest.files == null || Manifest.files.Count == 0) {
                throw new InvalidDataException("Пустой manifest.json.");
            }
            // Ids are compared ordinally, so ids that differ only in case are distinct; every
            // payload file is rehashed from disk.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (Payload p in Manifest.files) {
                if (string.IsNullOrEmpty(p.id) || !ids.Add(p.id)) {
                    throw new InvalidDataException("Повтор/пустой id в manifest.json.");
                }
                if (string.IsNullOrEmpty(p.sha256) || p.sha256.Length != 64) {
                    throw new InvalidDataException("Не задан SHA-256: " + p.id);
                }
                string file = SafeDestination(Root, p.file);
                if (!File.Exists(file) || !string.Equals(HashFile(file), p.sha256, StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidDataException("Поврежден ресурс: " + p.file);
                }
            }
            } catch {
                try { Dispose(); } catch (Exception cleanupError) {
                    try { SessionLog.Write("Очистка неполной распаковки: " + cleanupError.Message); } catch { }
                }
                throw;
            }
        }
        /// <summary>
        /// Confirms path is Root or below it, creates it, then records it and each parent up to but
        /// excluding Root; for Root\a\b, both Root\a\b and Root\a are recorded.
        /// </summary>
        private void EnsureOwnedDirectory(string path) {
            string full = Path.GetFullPath(path);
            string rootPrefix = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full != Path.GetFullPath(Root) &&
                !full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("Каталог ресурса вне временной сессии.");
            }
            SafeDirectory(full);
            for (DirectoryInfo item = new DirectoryInfo(full);
                 item != null && !string.Equals(item.FullName, Root, StringComparison.OrdinalIgnoreCase);
                 item = item.Parent) {
                ownedDirectories.Add(item.FullName);
            }
        }
        /// <summary>
        /// Walks from path up to the volume root and throws if any existing level is a reparse
        /// point; levels that do not exist are skipped.
        /// </summary>
        private static void RejectReparse(string path) {
            string full = Path.GetFullPath(path);
            for (string item = full; !string.IsNullOrEmpty(item);
                 item = Path.GetDirectoryName(item)) {
                if (Directory.Exists(item) || File.Exists(item)) {
                    if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) {
                        throw new IOException(
                            "Очистка остановлена: обнаружена ссылка/reparse point: " + item);
                    }
                }
            }
        }
        /// <summary>
        /// Every check runs before the first deletion: the session folder must match session-&lt;32
        /// hex&gt; directly under the store directory, the marker must hold ownerToken, and no
        /// recorded path may be a reparse point. A violation throws with disposed still false, so a
        /// later call can retry; a Root that is already gone counts as done.
        /// </summary>
        public void Dispose() {
            if (disposed || !ownsRoot || string.IsNullOrEmpty(Root)) {
                return;
            }
            string storeRoot = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "TalleTor", "613fd6164a25aa8b8a6ad341d86066d201744e6e9ea035e226a5285855a1cc9d"));
            DirectoryInfo sessionInfo = new DirectoryInfo(Path.GetFullPath(Root));
            if (sessionInfo.Parent == null ||
                !string.Equals(sessionInfo.Parent.FullName, storeRoot,
                               StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(sessionInfo.Name,
                               @"^session-[a-f0-9]{32}$")) {
                throw new IOException("Очистка остановлена: неверные границы временной сессии.");
            }
            if (!sessionInfo.Exists) {
                disposed = true;
                return;
            }
            RejectReparse(Root);
            string marker = Path.Combine(Root, ".welt-owner");
            RejectReparse(marker);
            if (!File.Exists(marker) ||
                File.ReadAllText(marker, Encoding.ASCII) != ownerToken) {
                throw new IOException(
                    "Очистка остановлена: временный каталог не принадлежит этой сессии.");
            }
            foreach (string relative in ownedFiles) {
                RejectReparse(SafeDestination(Root, relative));
            }
            foreach (string directory in ownedDirectories) {
                RejectReparse(directory);
            }
            foreach (string relative in ownedFiles) {
                string file = SafeDestination(Root, relative);
                RejectReparse(file);
                if (File.Exists(file)) {
                    File.Delete(file);
                }
            }
            // Longest paths first puts children before parents, and the non-recursive delete
            // throws rather than remove a directory that still has content.
            foreach (string directory in ownedDirectories.OrderByDescending(
                         p => p.Length)) {
                RejectReparse(directory);
                if (Directory.Exists(directory)) {
                    Directory.Delete(directory, false);
                }
            }
            // Anything besides the marker was not created here, so the session is kept and an
            // exception is thrown.
            string[] unexpected = Directory.GetFileSystemEntries(Root)
                .Where(p => !string.Equals(p, marker,
                                           StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (unexpected.Length != 0) {
                throw new IOException(
                    "Временная сессия содержит посторонние файлы; они сохранены: " + Root);
            }
            File.Delete(marker);
            Directory.Delete(Root, false);
            disposed = true;
        }

        public string FilePath(string relative) {
            return SafeDestination(Root, relative);
        }
        /// <summary>
        /// Returns the first ordinal id match or throws InvalidDataException.
        /// </summary>
        public Payload Get(string id) {
            Payload p = Manifest.files.Find(x => x.id == id);
            if (p == null) {
                throw new InvalidDataException("В ресурсах отсутствует компонент " + id);
            }
            return p;
        }
        public static string HashFile(string path) {
            using (FileStream s = File.OpenRead(path)) {
                return Hash(s);
            }
        }
        /// <summary>
        /// Hashes from the stream's current position to its end and returns 64 lowercase hex
        /// characters.
        /// </summary>
        public static string Hash(Stream stream) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(stream);
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Rejects empty, rooted and colon-containing input and any "." or ".." segment in either
        /// slash style, then requires the full result to start with root plus a separator. For
        /// example, "a/../b" and "C:x" are refused, while "a/b" gives root\a\b.
        /// </summary>
        public static string SafeDestination(string root, string relative) {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) {
                throw new InvalidDataException("Недопустимый путь ресурса.");
            }
            string normalized = relative.Replace('\\', '/');
            foreach (string part in normalized.Split('/')) {
                if (part == ".." || part == ".") {
                    throw new InvalidDataException("Недопустимый путь ресурса.");
                }
            }
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Путь ресурса выходит за каталог.");
            }
            return full;
        }
        /// <summary>
        /// Creates missing parents first through recursion, then throws if path or any ancestor is
        /// a reparse point; the walk runs after creation, so it also covers directories that
        /// already existed.
        /// </summary>
        public static void SafeDirectory(string path) {
            DirectoryInfo info = new DirectoryInfo(path);
            if (info.Parent != null && !info.Parent.Exists) {
                SafeDirectory(info.Parent.FullName);
            }
            if (!info.Exists) {
                info.Create();
            }
            for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent) {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) {
                    throw new IOException("Каталог ресурсов не может быть ссылкой: " + current.FullName);
                }
            }
        }
    }
}
