/*
 * Finishes a launcher installation that an earlier run left unfinished, working from the recovery
 * directory saved on the PC. Complete reads restore.json, restore.sh and backup.tar through
 * CheckedFile, then checks the schema, the selection, the stage path and both SHA-256 hashes, and
 * takes the backup index from restore.sh with RestoreIndex. Device work starts only after the
 * connected unit matches the saved identity. It then gains root, stages the resume script, and
 * runs its check mode and then its finish mode, with a reboot between them if the script asks for
 * one. Each phase needs an exact marker line in the shell output, and any mismatch throws
 * IOException before the next device step.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TalleTor {
public static class PendingLauncher {
	/// <summary>
	/// Resolves the name with Bundle.SafeDestination, then walks from the file through every parent
	/// directory up to the root. The path is rejected if any level carries the ReparsePoint
	/// attribute, so a link anywhere in the chain is refused, not only on the file itself.
	/// </summary>
	static string CheckedFile(string directory, string relative) {
		string p = Bundle.SafeDestination(directory, relative);
		// A FileInfo steps to its Directory and a DirectoryInfo to its Parent. The loop ends when
		// Parent returns null at the root.
		for(FileSystemInfo item = new FileInfo(p); item != null;
		item = item is FileInfo ? ((FileInfo)item).Directory :
		((DirectoryInfo)item).Parent) {
			if((item.Attributes & FileAttributes.ReparsePoint) != 0)
				throw new IOException("Файл резервной копии является ссылкой.");
		}
		return p;
	}
	// Recovery evidence can remain if resume fails and the operator closes the
	// application. Identify the original backup before every new operation.
	public static string RestoreIndex(string script) {
		// The index must be exactly 64 lowercase hex characters in single quotes after
		// verify-restore "$b". Both zero matches and several matches are rejected, so a script
		// holding the line twice counts as ambiguous.
		MatchCollection matches = Regex.Matches(script,
			"verify-restore \"\\$b\" '([a-f0-9]{64})'");
		if(matches.Count != 1)
			throw new IOException("Не найден единственный индекс исходной резервной копии.");
		return matches[0].Groups[1].Value;
	}
	public static void Complete(AdbTransport adb, Bundle bundle, string directory,
		Action<string> log) {
		string paramsPath = CheckedFile(directory, "restore.json");
		// Caps the parameters file at 1 MiB before it is read and deserialized.
		if(new FileInfo(paramsPath).Length > 1024 * 1024)
			throw new IOException("Слишком большой файл параметров копии.");
		Saved saved = new JavaScriptSerializer().Deserialize<Saved>(
			File.ReadAllText(paramsPath));
		if(saved == null || saved.schemaVersion != 1 || saved.device == null ||
		saved.selected == null || !saved.selected.Contains("launcher"))
			throw new IOException("Выберите исходную резервную копию установки лаунчера.");
		saved.device.RequireComplete();
		// A null stage is tested as an empty string and fails. The value must be this exact
		// directory shape before it is shell-quoted, used as the reboot target and used to build
		// the postboot-cleanup path.
		if(!Regex.IsMatch(saved.originalStage ?? "",
			"^/data/local/tmp/talletor-[a-f0-9]{32}$"))
			throw new IOException("Некорректный каталог прежней установки.");
		string restorePath = CheckedFile(directory, "restore.sh");
		string backupPath = CheckedFile(directory, "backup.tar");
		string expectedRestoreSha = saved.restoreSha256;
		// Older parameter files may lack restoreSha256; the hash is then taken from the files
		// record for restore.sh. SingleOrDefault throws if more than one record names that file.
		if(string.IsNullOrEmpty(expectedRestoreSha) && saved.files != null) {
			FileRecord record = saved.files.SingleOrDefault(f => f.file == "restore.sh");
			if(record != null) expectedRestoreSha = record.sha256;
		}
		if(Bundle.HashFile(backupPath) != saved.archiveSha256 ||
		Bundle.HashFile(restorePath) != expectedRestoreSha)
			throw new IOException("Исходная резервная копия не прошла проверку SHA-256.");
		string originalIndex = RestoreIndex(File.ReadAllText(restorePath));
		// A replacement USB port or network route may have the same IPv4 address.
		// Verify and pin the exact serial/fingerprint before every destructive step.
		adb.VerifyIdentity();
		if(!saved.device.SameAs(adb.Identity))
			throw new IOException("Резервная копия принадлежит другой ГУ или прошивке.");
		adb.EnsureRoot();
		// Bootstrap a verified resume tool and the current launcher first.
		adb.StageLauncherCompletion(bundle);
		string stage = adb.Stage;
		// Five positional arguments in a fixed order: new stage, original stage, archive hash,
		// restore-script hash and backup index. The same string is passed to both check and
		// finish.
		string arguments = AdbTransport.ShellQuote(stage) + " " +
			AdbTransport.ShellQuote(saved.originalStage) + " " +
			AdbTransport.ShellQuote(saved.archiveSha256) + " " +
			AdbTransport.ShellQuote(expectedRestoreSha) + " " +
			AdbTransport.ShellQuote(originalIndex);
		string command = "sh " + AdbTransport.ShellQuote(
			stage + "/scripts/launcher-resume.sh");
		string checkOutput = adb.Shell(command + " check " + arguments, 300000);
		log(checkOutput);
		// Only two check results are accepted. REBOOT_REQUIRED reboots into the original stage and
		// runs that stage's restore.sh postboot-cleanup. ALREADY_REGISTERED goes straight to
		// finish. Any other output aborts. (?m) with \r? matches the marker as a whole line even
		// with CRLF endings.
		if(Regex.IsMatch(checkOutput, @"(?m)^WELT_LAUNCHER_RESUME_REBOOT_REQUIRED\r?$")) {
			adb.RebootAndWait(true, saved.originalStage);
			string cleanupOutput = adb.Shell("sh " + AdbTransport.ShellQuote(
				saved.originalStage + "/backups/restore.sh") + " postboot-cleanup", 300000);
			log(cleanupOutput);
		} else if(!Regex.IsMatch(checkOutput,
			@"(?m)^WELT_LAUNCHER_RESUME_ALREADY_REGISTERED\r?$")) {
			throw new IOException("Предыдущая установка не подтвердила состояние лаунчера.");
		}
		string finishOutput = adb.Shell(command + " finish " + arguments, 300000);
		log(finishOutput);
		if(!Regex.IsMatch(finishOutput, @"(?m)^WELT_LAUNCHER_RESUME_OK\r?$"))
			throw new IOException("Проверка лаунчера после загрузки не завершена.");
		log("Предыдущая установка лаунчера завершена. Исходная резервная копия: " + directory);
		// Reached only after finish printed WELT_LAUNCHER_RESUME_OK.
		adb.CleanupBeforeBackup();
	}
	public sealed class FileRecord {
		public string file, sha256;
	}
	/// <summary>
	/// The lowercase field names must match the keys in restore.json, because JavaScriptSerializer
	/// maps them by name.
	/// </summary>
	public sealed class Saved {
		public int schemaVersion;
		public DeviceIdentity device;
		public string[] selected;
		public string archiveSha256, restoreSha256, originalStage;
		public FileRecord[] files;
	}
}
}
