/*
 * Describes shell steps on the unit that were cut off, usually by a signal, and decides what may
 * follow. ProcessInterruptedException records the operation, the effective exit status, the output
 * and whether the step may have changed state. Its message starts with Marker, so later code can
 * recognize it from text alone. ProcessFailure reads a helper-reported status over the process
 * status, allows retries only for listed read-only steps killed by SIGKILL or SIGTERM, and
 * MustPreserve searches an exception chain for any interruption marker.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace TalleTor {
	public sealed class ProcessInterruptedException : IOException {
		public readonly string Operation, Output;
		public readonly int ExitStatus;
		public readonly bool MayHaveChanged;
		public readonly bool HelperRetriesExhausted;
		/// <summary>
		/// SignalStatus is evaluated once for the base message and once for the field; both calls
		/// get the same inputs and so the same value.
		/// </summary>
		public ProcessInterruptedException(string operation, int status,
		string output, bool mayHaveChanged, Exception inner = null) : base(
		MessageFor(operation, ProcessFailure.SignalStatus(status, output),
		mayHaveChanged), inner) {
			Operation = operation;
			ExitStatus = ProcessFailure.SignalStatus(status, output);
			Output = output ?? "";
			MayHaveChanged = mayHaveChanged;
			// True whenever the helper printed the interruption marker itself, meaning it already
			// ran its own bounded repair.
			HelperRetriesExhausted =
				Output.Contains(ProcessFailure.Marker);
		}
		/// <summary>
		/// For example, 137 gives the SIGKILL suffix, 143 the SIGTERM suffix, 150 the generic
		/// signal suffix, and 1 no suffix at all. The closing sentence depends only on whether the
		/// step may have changed state.
		/// </summary>
		static string MessageFor(string operation, int status, bool changed) {
			return ProcessFailure.Marker + ": операция «" + operation + "» прервана на ГУ" +
				((status == 137 ? " (SIGKILL, код 137)" :
				status == 143 ? " (SIGTERM, код 143)" :
				status >= 129 && status <= 192 ? " (сигнал, код " + status + ")" : "")) +
				". " + (changed ?
				"Результат изменения не подтверждён. Автоповтор, автовозврат и перезагрузка остановлены; рабочий каталог ГУ сохранён для проверки." :
				"Проверка не завершена. Автовозврат и перезагрузка остановлены; рабочий каталог ГУ сохранён для проверки.");
		}
	}
	public static class ProcessFailure {
		public const string Marker = "WELT_PROCESS_INTERRUPTED";
		public const string PostBootMarker = "WELT_POSTBOOT_CHECK_FAILED";
		public const string HomeUnconfirmedMarker = "WELT_HOME_UNCONFIRMED";
		internal static string Summary(Exception error) {
			string text = error.Message;
			// Keeps only the first line of the message, for short summaries.
			int newline = text.IndexOfAny(new[] { '\r', '\n' });
			return newline < 0 ? text : text.Substring(0, newline);
		}
		public static int SignalStatus(int status, string output) {
			// A helper's interruption marker carries the exact signal status,
			// which takes precedence over the process exit status.
			Match marked = Regex.Match(output ?? "",
				@"(?m)^WELT_PROCESS_INTERRUPTED\b[^\r\n]*\bstatus=(1[3-8][0-9]|12[9]|19[0-2])\b");
			if(!marked.Success) return status;
			return int.Parse(marked.Groups[1].Value);
		}
		public static bool Interrupted(int status, string output) {
			// 129 to 192 is the shell's 128-plus-signal range for signals 1 to 64.
			return ((status >= 129 && status <= 192) ||
				(output ?? "").Contains(Marker));
		}
		public static bool HasCrashLog(string output) {
			return Regex.IsMatch(output ?? "",
				"(?m)^WELT_LOGCAT_BEGIN(?: [^\r\n]*)?\r?$");
		}
		// Mutation markers are not retried after SIGKILL because the result can be
		// uncertain; only read-only steps are eligible for a retry.
		public static bool ReadOnlyStep(string step) {
			switch(step) {
				case "whitelist-check":
				case "reboot-check":
				case "plan-space":
				case "carservice-verify":
				case "mic-gain-verify":
				case "assistant-verify":
				case "open-headunit-verify":
				case "hide-apps-verify":
				case "hide-activation-verify":
				case "adb-autostart-verify":
					return true;
			}
			return false;
		}
		// A helper's own bounded repair already covers its timeout duration.
		// Retrying a terminal helper marker would double that duration.
		public static bool Retry(ProcessInterruptedException failure, string step,
		int attempt) {
			// Requires all four conditions: a listed read-only step, no helper marker, an attempt
			// number below 3, and an effective status of exactly 137 or 143.
			return ReadOnlyStep(step) && !failure.HelperRetriesExhausted &&
				attempt < 3 && (failure.ExitStatus == 137 ||
				failure.ExitStatus == 143);
		}
		public static bool MustPreserve(Exception failure) {
			// Follows at most 32 InnerException levels and stops at null; any one matching level
			// is enough.
			for(int i = 0; failure != null && i < 32; i++, failure = failure.InnerException)
				if(failure is ProcessInterruptedException ||
				(failure.Message ?? "").Contains(Marker) ||
				(failure.Message ?? "").Contains(PostBootMarker) ||
				(failure.Message ?? "").Contains(HomeUnconfirmedMarker)) return true;
			return false;
		}
	}
}
