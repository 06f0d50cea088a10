#!/system/bin/sh
# TalleTor component audit on the head unit: sh audit-status.sh <runDir>
# <runDir> holds TalleTorHelper.jar and scripts/. Prints, in ComponentAudit's order,
# WELT_AUDIT_PROGRESS bootstrap, timezones and one per component; one WELT_STATUS <id> <state> per
# component read from the head unit's own files, packages, settings and props; WELT_STATUS_COMPLETE;
# every offered zone as WELT_TIMEZONE, WELT_TIMEZONES_COMPLETE and WELT_CURRENT_TIMEZONE.
dir=$1
[ -n "$dir" ] && [ -f "$dir/scripts/payload-rules.sh" ] || { echo "usage: audit-status.sh <runDir>"; exit 2; }
jar="$dir/TalleTorHelper.jar"
. "$dir/scripts/payload-rules.sh"
out="$dir/last-check.txt"
emit() { say "$1"; say "$1" >> "$out"; }
say "WELT_AUDIT_PROGRESS bootstrap"
: > "$out"
# Without a working hash helper or package manager no state can be confirmed.
ready=1
sha "$dir/scripts/payload-rules.sh" >/dev/null && pm path android >/dev/null 2>&1 || ready=0
[ -n "$WELT_MANIFEST" ] || ready=0
say "WELT_AUDIT_PROGRESS timezones"
list=$(zones); current=$(getprop persist.sys.timezone)
for id in $WELT_IDS; do
  say "WELT_AUDIT_PROGRESS $id"
  s=unknown; [ $ready = 0 ] || s=$(status "$id")
  case "$s" in current|not-current|unsupported) ;; *) s=unknown;; esac
  emit "WELT_STATUS $id $s"
done
emit WELT_STATUS_COMPLETE
for z in $list; do emit "WELT_TIMEZONE $z"; done
emit WELT_TIMEZONES_COMPLETE
[ -z "$current" ] || emit "WELT_CURRENT_TIMEZONE $current"
exit 0
