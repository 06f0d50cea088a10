using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TalleTor {
    /// <summary>
    /// Runs one experimental patch kind through the device script. Apply backs up on the device,
    /// downloads and SHA-256-checks the copy, then applies and verifies. Restore re-checks a local
    /// copy, pushes it and runs restore.
    /// </summary>
    internal sealed class ExperimentalPatch {
        private const string ScriptPath = "scripts/experimental-patches.sh";
        /// <summary>
        /// The backup must hold exactly these names plus the index. FileRecord rejects any other
        /// name, so announced paths cannot point outside these entries.
        /// </summary>
        private static readonly string[] BackupNames = {
            "experimental/kind.txt","experimental/identity.txt","experimental/backup/identity.txt",
            "experimental/backup/hashes.txt","experimental/backup/rootfs.before.img",
            "experimental/backup/rootfsb.before.img","experimental/backup/reserved.before.img",
            "experimental/rootfs.patch.bin","experimental/rootfs.original.bin",
            "experimental/rootfsb.patch.bin","experimental/rootfsb.original.bin",
            "experimental/reserved.patch.bin","experimental/plan.txt"
        };
        private static readonly string[] StagedFiles = {"TalleTorHelper.jar",ScriptPath,"scripts/payload-rules.sh"};
        private const string IndexPath = "experimental/backup-index.txt";
        private static readonly Regex Sha256 = new Regex("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant);
        private const long MiB = 1024L * 1024L;
        private const string BuildFingerprint = "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/";
        private readonly string kind;
        private readonly AdbTransport adb;
        private readonly Bundle bundle;
        private readonly Action<string> log;
        private readonly Action<string> progress;
        /// <summary>
        /// Written only after a complete verified download. Restore reads the index hash from it,
        /// so a copy without this file cannot be restored.
        /// </summary>
        private string ReadyReceipt { get { return kind + "-verified.sha256"; } }
        private string Title { get { return kind == "recovery" ? "recovery" : "Bootmonitor"; } }
        public string BackupDirectory { get; private set; }
        public bool LocalBackupVerified { get; private set; }

        /// <summary>
        /// Kind is passed unquoted in the script command and used in paths, so only these two
        /// literals are accepted.
        /// </summary>
        internal static void RequireKindName(string kind) {
            if (kind != "recovery" && kind != "bootmonitor") throw new ArgumentException("Неизвестный экспериментальный патч.");
        }

        public ExperimentalPatch(AdbTransport adb, Bundle bundle, Action<string> log, Action<string> progress, string kind) {
            RequireKindName(kind);
            this.kind=kind; this.adb=adb; this.bundle=bundle; this.log=log; this.progress=progress;
        }

        public static string BackupRoot(string kind) {
            RequireKindName(kind);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "TalleTorBackups","Experimental",kind);
        }
        public static bool CanStage(Bundle bundle) {
            return bundle != null && StagedFiles.All(bundle.Entries.Contains);
        }
        public static bool Supports(DeviceIdentity identity) {
            return identity != null && (identity.model == "CQ1301" || identity.model == "CQ1301-AA") &&
                (identity.fingerprint == BuildFingerprint + "29:user/dev-keys" ||
                 identity.fingerprint == BuildFingerprint + "66:user/dev-keys");
        }
        public void Apply(bool sendTelemetry) {
            RequireTarget();
            // A timestamp plus 8 hex digits of a GUID. Run still refuses a folder that already
            // exists.
            BackupDirectory = Path.Combine(BackupRoot(kind), DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0,8));
            var report = sendTelemetry ? new TelemetryReport(new[]{kind + "-experimental"},log,null,false,false) : null;
            Run("apply", report);
        }
        public void Restore(string backupDirectory) { RequireTarget(); BackupDirectory=Path.GetFullPath(backupDirectory); Run("restore", null); }
        private void RequireTarget() { if (adb.Serial == null || !Supports(adb.Identity) || !CanStage(bundle)) throw new IOException("Подключитесь к совместимой ГУ. Проверены профили CQ1301 и CQ1301-AA с прошивками 29 и 66."); }

        private void Run(string action, TelemetryReport report) {
            // The stage is captured to tell afterwards whether a new device staging folder
            // appeared. deviceMutationStarted flips just before the apply or restore script runs.
            var step="Проверка ГУ и локального места"; string error=null; string stage=adb.Stage; bool deviceMutationStarted=false;
            log(Title + ": " + action + ", ГУ " + adb.Serial + ", папка копии " + BackupDirectory);
            try {
                progress(step);
                FileRecord[] backup = null; string acknowledgement = null;
                if (action == "apply") {
                    LocalStorage.RequireSpace(BackupDirectory,300L * MiB,"резервная копия " + Title,log);
                    if (Directory.Exists(BackupDirectory)) throw new IOException("Папка текущей копии уже существует.");
                    Bundle.SafeDirectory(BackupDirectory);
                    SessionLog.AttachBackup(BackupDirectory);
                } else {
                    RequireDirectory(BackupDirectory);
                    string receiptPath=LocalPath(ReadyReceipt);
                    // A valid receipt is 64 hex digits and a newline. The size is capped before
                    // reading it.
                    if (new FileInfo(receiptPath).Length > 80) throw InvalidBackup();
                    acknowledgement = File.ReadAllText(receiptPath).TrimEnd('\r','\n');
                    // The index is checked against the receipt hash, then every file is rehashed
                    // before anything is sent to the device.
                    backup = ReadLocalIndex(acknowledgement);
                    foreach (FileRecord entry in backup) VerifyLocal(entry);
                    RequireKind();
                    LocalBackupVerified = true;
                }
                progress(step="Подготовка проверенных файлов " + Title);
                adb.StageExperimentalBundle(bundle);
                if (report != null) report.Capture(adb,bundle);

                if (action == "apply") {
                    progress(step="Проверка прошивки и резервное копирование на ГУ");
                    backup = ParsePrepare(Invoke("prepare",null),kind,out acknowledgement);
                    progress(step="Скачивание и проверка резервной копии на компьютере");
                    // checked makes an overflowing sum throw instead of wrapping. 16 MiB is added
                    // as a margin.
                    LocalStorage.RequireSpace(BackupDirectory,checked(backup.Sum(entry => entry.Size) + LocalStorage.ReserveBytes),"скачивание копии " + Title,log);
                    // The index comes first, and its entries must agree with the announced sizes
                    // and hashes before the large images are pulled.
                    Download(backup.First(entry => entry.Name==IndexPath));
                    FileRecord[] records = ReadLocalIndex(acknowledgement);
                    // ReadLocalIndex appends the index record itself, so it is skipped here.
                    foreach (FileRecord entry in records.Where(entry => entry.Name != IndexPath)) {
                        // This cannot fail: RequireComplete gave both lists the same set of names.
                        FileRecord expected=backup.First(file => file.Name == entry.Name);
                        if (entry.Size != expected.Size || entry.Hash != expected.Hash) throw InvalidBackup();
                    }
                    foreach (FileRecord entry in records.Where(entry => entry.Name != IndexPath)) Download(entry);
                    RequireKind();
                    // CreateNew fails if a receipt already exists. Flush(true) reaches the disk
                    // before the copy is reported as verified.
                    using (var receipt = new FileStream(LocalPath(ReadyReceipt),FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
                        byte[] value=Encoding.ASCII.GetBytes(acknowledgement + "\n"); receipt.Write(value,0,value.Length); receipt.Flush(true);
                    }
                    LocalBackupVerified = true;
                    log("Копия " + Title + " проверена по SHA-256 и сохранена. Индекс " + acknowledgement);
                } else {
                    progress(step="Передача проверенной копии на ГУ " + Title);
                    RequireRemoteSpace(checked(backup.Sum(entry => entry.Size) + 16 * MiB));
                    foreach (FileRecord entry in backup) {
                        string file=adb.Stage + "/" + entry.Name;
                        // Names always contain a slash, since each starts with "experimental/".
                        adb.Shell("mkdir -p " + AdbTransport.ShellQuote(file.Substring(0,file.LastIndexOf('/'))),10000);
                        adb.Push(LocalPath(entry.Name),file);
                        if (!string.Equals(adb.RemoteHash(file),entry.Hash,StringComparison.OrdinalIgnoreCase)) throw InvalidBackup();
                    }
                }
                // The device identity is rechecked right before changes, after the long transfer.
                adb.VerifyIdentity();
                progress(step=(action=="apply"?"Применение патча ":"Возврат исходного ")+Title); deviceMutationStarted=true;
                RequireSuccess(Invoke(action,acknowledgement),action,kind);
                if (action=="apply") { progress(step="Проверка результата и режима чтения " + Title); RequireSuccess(Invoke("verify",acknowledgement),"verify",kind); }
                log(Title+": проверка завершилась успешно. ГУ не перезагружалось.");
                progress(step="Удаление временных файлов " + Title);
                // Cleanup failures are only logged, because the patch result was already
                // confirmed.
                try { RequireSuccess(Invoke("cleanup",acknowledgement),"cleanup",kind); adb.RemoveOwnedExperimentalStage(); }
                catch (Exception e) { log("Не удалось подтвердить очистку временных файлов " + Title + ": " + e.Message); }
            } catch (Exception e) {
                // This marker means the script stopped before the backup or any change started.
                if (e.Message.Contains("WELT_EXPERIMENTAL_PRECHECK result=failed action=prepare backup_started=0 changes_started=0"))
                    log("Проверка совместимости остановлена. Резервное копирование и изменения не начинались.");
                error=e.Message; log(Title+": операция остановлена. "+e);
                adb.CaptureCrashLog(e);
                if (stage != adb.Stage) log("Временные файлы экспериментального патча сохранены на ГУ: " + adb.Stage);
                if (deviceMutationStarted) log("Результат экспериментального патча не подтверждён. Каталог на ГУ сохранён. Не перезагружайте ГУ до проверки.");
                // Rethrows the original exception. finally still reports the step that was
                // reached.
                throw;
            } finally { if (report != null) report.Finish(error==null?"success":"failed",error,step); }
        }
        private string Invoke(string action,string acknowledgement) {
            string command="sh "+AdbTransport.ShellQuote(adb.Stage+"/"+ScriptPath)+" "+action+" "+AdbTransport.ShellQuote(adb.Stage)+" "+kind;
            if (acknowledgement != null) command += " " + AdbTransport.ShellQuote(acknowledgement);
            // Allows up to 600000 ms (10 minutes) per script action.
            string output=adb.Shell(command,600000);
            if (!string.IsNullOrWhiteSpace(output)) log(output);
            return output;
        }
        private void RequireRemoteSpace(long needed) {
            string quotedStage=AdbTransport.ShellQuote(adb.Stage);
            string value=adb.Shell("CLASSPATH="+AdbTransport.ShellQuote(adb.Stage+"/TalleTorHelper.jar")+" app_process / TalleTorHelper space "+quotedStage,15000).Trim();
            long free;
            // NumberStyles.None accepts digits only, so any sign, separator or text fails.
            if (!long.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out free)) throw new IOException("Не удалось определить свободное место на ГУ для возврата " + Title + ".");
            log("Возврат " + Title + ": на ГУ доступно " + free + " байт, требуется " + needed + " байт.");
            if (free < needed) throw new IOException("На ГУ недостаточно свободного места для передачи копии " + Title + ".");
        }

        internal static void RequireSuccess(string output,string action,string kind) {
            RequireKindName(kind);
            string expected="WELT_EXPERIMENTAL_OK action="+action+" patch="+kind;
            // Exactly one OK line is allowed, and it must name this action and kind. A repeated
            // identical line also fails.
            string[] matches=Lines(output).Where(line => line.StartsWith("WELT_EXPERIMENTAL_OK",StringComparison.Ordinal)).ToArray();
            if (matches.Length != 1 || matches[0] != expected) throw new IOException("ГУ не подтвердила результат экспериментальной операции.");
        }
        internal static FileRecord[] ParsePrepare(string output,string kind,out string acknowledgement) {
            RequireKindName(kind);
            string[] lines=Lines(output);
            string[] ready=lines.Where(line => line.StartsWith("WELT_EXPERIMENTAL_READY",StringComparison.Ordinal)).ToArray();
            // A marker line without the following space is counted here, then rejected.
            if (ready.Length != 1 || !ready[0].StartsWith("WELT_EXPERIMENTAL_READY ",StringComparison.Ordinal))
                throw InvalidBackup();
            acknowledgement=ready[0].Substring("WELT_EXPERIMENTAL_READY ".Length);
            if (!Sha256.IsMatch(acknowledgement)) throw InvalidBackup();
            var records=new List<FileRecord>();
            foreach (string line in lines.Where(value => value.StartsWith("WELT_EXPERIMENTAL_FILE",StringComparison.Ordinal))) {
                // Splitting on single spaces means a doubled space yields an extra field and is
                // rejected.
                string[] fields=line.Split(' ');
                if (fields.Length != 4 || fields[0] != "WELT_EXPERIMENTAL_FILE") throw InvalidBackup();
                records.Add(new FileRecord(fields[1],fields[2],fields[3],kind));
            }
            RequireComplete(records,true);
            // Ties the READY hash to the announced index entry.
            if (records.Single(record => record.Name == IndexPath).Hash != acknowledgement) throw InvalidBackup();
            return records.ToArray();
        }
        private FileRecord[] ReadLocalIndex(string acknowledgement) {
            if (!Sha256.IsMatch(acknowledgement)) throw InvalidBackup();
            string indexPath=LocalPath(IndexPath);
            // The size comes from the file itself, so only the hash check constrains the index.
            var indexRecord=new FileRecord(IndexPath,new FileInfo(indexPath).Length.ToString(CultureInfo.InvariantCulture),acknowledgement,kind);
            VerifyLocal(indexRecord);
            var records=new List<FileRecord>();
            foreach (string line in Lines(File.ReadAllText(indexPath))) {
                // Index lines have the form hash|size|name. The index does not list itself.
                string[] fields=line.Split('|');
                if (fields.Length != 3) throw InvalidBackup();
                records.Add(new FileRecord(fields[2],fields[1],fields[0],kind));
            }
            RequireComplete(records,false);
            records.Add(indexRecord);
            return records.ToArray();
        }
        private static void RequireComplete(List<FileRecord> records,bool includesIndex) {
            var names=new HashSet<string>(BackupNames,StringComparer.Ordinal);
            if (includesIndex) names.Add(IndexPath);
            // Remove returns false for a duplicate or unknown name. Any name left over is missing.
            if (records.Any(record => !names.Remove(record.Name)) || names.Count != 0) throw InvalidBackup();
        }
        /// <summary>
        /// RemoveEmptyEntries drops blank lines and the empty pieces between CR and LF.
        /// </summary>
        private static string[] Lines(string value) {
            return value.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
        }
        private static IOException InvalidBackup() { return new IOException("Резервная копия или её индекс экспериментального патча повреждены. Запись на ГУ остановлена."); }

        private void Download(FileRecord entry) {
            string local=LocalPath(entry.Name);
            Bundle.SafeDirectory(Path.GetDirectoryName(local));
            adb.Pull(adb.Stage+"/"+entry.Name,local,entry.Hash,entry.Size);
        }
        private void RequireKind() {
            if (File.ReadAllText(LocalPath("experimental/kind.txt")).TrimEnd('\r','\n') != kind) throw InvalidBackup();
        }
        private void VerifyLocal(FileRecord entry) {
            string path=LocalPath(entry.Name);
            if (new FileInfo(path).Length != entry.Size || Bundle.HashFile(path) != entry.Hash) throw InvalidBackup();
        }
        /// <summary>
        /// Rejects a reparse point on the file or on any parent folder up to the root, so a link
        /// cannot redirect reads or writes.
        /// </summary>
        private string LocalPath(string name) {
            string destination=Bundle.SafeDestination(BackupDirectory,name);
            if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
                throw InvalidBackup();
            for (DirectoryInfo current=new DirectoryInfo(Path.GetDirectoryName(destination)); current != null; current=current.Parent) {
                if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) throw InvalidBackup();
            }
            return destination;
        }
        /// <summary>
        /// Unlike LocalPath, the folder must exist, and the folder itself is checked too.
        /// </summary>
        private static void RequireDirectory(string path) {
            if (!Directory.Exists(path)) throw InvalidBackup();
            for (DirectoryInfo current=new DirectoryInfo(path); current != null; current=current.Parent) {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw InvalidBackup();
            }
        }

        internal sealed class FileRecord {
            public readonly string Name; public readonly string Hash; public readonly long Size;
            public FileRecord(string name,string size,string hash,string kind) {
                RequireKindName(kind);
                if (name != IndexPath && !BackupNames.Contains(name)) throw InvalidBackup();
                // Upper limits are 14 MiB for the recovery reserved patch, 64 MiB for images, 2
                // MiB for other .bin files and 64 KiB for the rest. Zero and negative sizes fail.
                long limit = name == "experimental/reserved.patch.bin" && kind == "recovery" ? 14L * MiB :
                             name.EndsWith(".img",StringComparison.Ordinal) ? 64L * MiB :
                             name.EndsWith(".bin",StringComparison.Ordinal) ? 2L * MiB : 64L * 1024L;
                if (!long.TryParse(size,NumberStyles.None,CultureInfo.InvariantCulture,out Size) ||
                    Size <= 0 || Size > limit || !Sha256.IsMatch(hash)) throw InvalidBackup();
                // Partition backups must be full-size: 14 MiB for reserved, 64 MiB for the rootfs
                // images.
                if (name.EndsWith(".before.img",StringComparison.Ordinal)) {
                    long expected = name.EndsWith("reserved.before.img",StringComparison.Ordinal) ? 14L * MiB : 64L * MiB;
                    if (Size != expected) throw InvalidBackup();
                }
                if (name == "experimental/reserved.patch.bin") {
                    long expected = kind=="recovery" ? 14L * MiB : 1L;
                    if (Size != expected) throw InvalidBackup();
                }
                if (name == "experimental/rootfs.patch.bin" || name == "experimental/rootfs.original.bin" ||
                    name == "experimental/rootfsb.patch.bin" || name == "experimental/rootfsb.original.bin") {
                    // Each of these is 4 bytes for recovery and 2296 bytes for bootmonitor.
                    if (Size != (kind=="recovery" ? 4 : 2296)) throw InvalidBackup();
                }
                Name = name; Hash = hash;
            }
        }
    }
}
