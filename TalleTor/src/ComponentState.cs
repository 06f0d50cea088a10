/*
 * Holds the results of checking installable components on a connected device and validates
 * regional values chosen for installation. ComponentState turns a status string into flags and an
 * explanation, and ComponentAuditSnapshot groups those states with the device's time-zone list and
 * current zone. RegionalSettings checks zone names and picks the value to install or preselect.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Linq;

namespace TalleTor {
    public sealed class ComponentState {
        public bool Current { get; private set; }
        public bool Unsupported { get; private set; }
        public string Explanation { get; private set; }
        public string Status { get; private set; }

        /// <summary>
        /// Only "current", "unsupported" and "not-current" are recognised; any other status,
        /// including null, gets the cannot-verify text. For current items, the text depends on
        /// application and then on id "time" or "locale".
        /// </summary>
        public ComponentState(string status, bool application, string id) {
            Status = status;
            Current = status == "current";
            Unsupported = status == "unsupported";
            Explanation = Unsupported ? "Не совместимо с этой версией прошивки или системного файла" :
                Current ? (application ? "Текущая версия уже установлена" : id == "time" ? "Уже применено: автоматическая синхронизация включена" : id == "locale" ? "Уже установлена локаль ru-RU" : "Уже применено") :
                (status == "not-current" ? "Изменение доступно для установки" :
                    "Не удалось достоверно проверить состояние");
        }
    }
    public sealed class ComponentAuditSnapshot {
        public Dictionary<string, ComponentState> States { get; private set; }
        public string[] TimeZones { get; private set; }
        public string CurrentTimeZone { get; private set; }
        public bool Completed { get; private set; }

        internal ComponentAuditSnapshot(Dictionary<string, ComponentState> states,
            string[] zones, string currentZone, bool completed) {
            States = states;
            TimeZones = zones;
            CurrentTimeZone = currentZone;
            Completed = completed;
        }
    }
    internal static class RegionalSettings {
        public const string RussianLocale = "ru-RU";
        public const string DefaultTimeZone = "Europe/Moscow";
        /// <summary>
        /// One or more slash-separated segments of letters, digits, _ . + and -, with no leading,
        /// trailing or doubled slash.
        /// </summary>
        private static readonly Regex TimeZoneId = new Regex(
            @"\A[A-Za-z0-9_.+-]+(?:/[A-Za-z0-9_.+-]+)*\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Also limits length to 91 and rejects "." and ".." segments; "Europe/Moscow" passes,
        /// while "a/../b" and "a//b" fail.
        /// </summary>
        internal static bool IsValidTimeZone(string value) {
            return value != null && value.Length <= 91 &&
                TimeZoneId.IsMatch(value) &&
                !value.Split('/').Any(part => part == "." || part == "..");
        }

        /// <summary>
        /// "locale" always installs ru-RU, "timezone" installs the chosen zone only if it
        /// validates, and any other id gets null.
        /// </summary>
        internal static string InstallationValue(string id, string timeZone) {
            if (id == "locale") {
                return RussianLocale;
            }
            if (id != "timezone") {
                return null;
            }
            if (!IsValidTimeZone(timeZone)) {
                throw new ArgumentException(
                    "Выберите часовой пояс из списка подключённой ГУ.");
            }
            return timeZone;
        }

        /// <summary>
        /// Prefers selected when the list contains it, then Europe/Moscow, then the first listed
        /// zone; an empty list yields null.
        /// </summary>
        internal static string PickerDefault(string[] zones, string selected) {
            if (selected != null &&
                zones.Contains(selected, StringComparer.Ordinal)) {
                return selected;
            }
            if (!zones.Contains(DefaultTimeZone, StringComparer.Ordinal)) {
                return zones.FirstOrDefault();
            }
            return DefaultTimeZone;
        }
    }
}
