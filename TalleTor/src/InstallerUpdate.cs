/*
 * Immutable record of one offered installer release: the offered and current version, download
 * URL, expected SHA-256 and byte size, all set once through the internal constructor.
 */
using System;
using System.Web.Script.Serialization;

namespace TalleTor {
	public sealed class InstallerUpdate {
		public string Version { get; private set; }
		public string CurrentVersion { get; private set; }
		public string Url { get; private set; }
		public string Sha256 { get; private set; }
		public long Bytes { get; private set; }
		internal InstallerUpdate(string version, string current, string url, string hash, long bytes) {
			Version = version;
			CurrentVersion = current;
			Url = url;
			Sha256 = hash;
			Bytes = bytes;
		}
		/// <summary>
		/// Prompt text shown to the user; it names both Version and CurrentVersion.
		/// </summary>
		public string Question { get { return "Доступна версия " + Version + ". Сейчас " + CurrentVersion + ". Скачать?"; } }
	}
}
