/*
 * Two helpers for preparing and removing a staging directory on the head unit over a shell.
 * InstallSpaceFailure searches an exception chain for one well-formed SPACE_DEFICIT line and turns
 * it into a Russian message that explains free space per partition. EarlyStageCleanup validates
 * its inputs in C# and then builds POSIX shell text for the device. That text checks root, a
 * canonical owned stage directory, device identity and the absence of recovery evidence. If a
 * check fails, the script prints a WELT_STAGE_PRESERVED reason; otherwise it deletes only files
 * whose hashes it has verified. Header is always placed first, because it defines the variables
 * and functions that every later fragment calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TalleTor {
 public static class InstallSpaceFailure {
  /// <summary>
  /// Multiline anchors make the whole line match, with an optional trailing CR, so a deficit line
  /// embedded inside other text is ignored.
  /// </summary>
  const string Pattern=@"(?m)^SPACE_DEFICIT data=([0-9]+) system=([0-9]+) data_free=([0-9]+) data_required=([0-9]+) system_free=([0-9]+) system_required=([0-9]+)\r?$";
  /// <summary>
  /// The first pass returns null if any message in the chain, up to 32 exceptions deep, carries a
  /// process, post-boot or reboot-blocked marker, so those failures keep their own reporting. The
  /// second pass uses the first exception that has any match.
  /// </summary>
  public static string Description(Exception error){
   int depth=0;
   for(Exception e=error;e!=null&&depth++<32;e=e.InnerException){
    string message=e.Message??"";
    if(message.Contains(ProcessFailure.Marker)||message.Contains(ProcessFailure.PostBootMarker)||message.Contains(RebootSafety.BlockedMarker))return null;
   }
   depth=0;
   for(Exception e=error;e!=null&&depth++<32;e=e.InnerException){
    var matches=Regex.Matches(e.Message??"",Pattern);
    if(matches.Count==0)continue;
    // Two or more deficit lines in one message are ambiguous, so no space message is produced.
    if(matches.Count!=1)return null;
    var figures=new long[6];
    // TryParse fails on values beyond the range of long, which also yields null.
    for(int j=0;j<6;j++)if(!Int64.TryParse(matches[0].Groups[j+1].Value,out figures[j]))return null;
    long data=figures[0],system=figures[1],dataFree=figures[2],dataRequired=figures[3],systemFree=figures[4],systemRequired=figures[5];
    // Each deficit must equal required minus free, floored at zero. For example, data_free=100 and
    // data_required=350 require data=250. If both deficits are zero, there is no shortage to
    // report.
    if(data!=Math.Max(0,dataRequired-dataFree)||system!=Math.Max(0,systemRequired-systemFree)||(data==0&&system==0))return null;
    return "На ГУ недостаточно свободного места.\n"+Partition("/data",dataFree,dataRequired,data)+"\n"+Partition("/system",systemFree,systemRequired,system)+"\n\nУменьшите число выбранных компонентов или освободите место на ГУ. Изменения системы не начинались.";
   }
   return null;
  }
  static string Partition(string name,long free,long required,long deficit){
   // Bytes are converted to MiB with one decimal in ru-RU format, so 262144000 bytes prints as
   // 250,0.
   return String.Format(CultureInfo.GetCultureInfo("ru-RU"),"{0}: свободно {1:F1} МиБ; требуется {2:F1} МиБ; не хватает {3:F1} МиБ.",name,free/1048576.0,required/1048576.0,deficit/1048576.0);
  }
 }
 public static class EarlyStageCleanup {
  /// <summary>
  /// preserve exits with status 0 after printing its reason, so the caller must read the marker
  /// instead of the exit code. context refuses to act if any listed recovery or backup evidence
  /// exists, even as a dangling symlink.
  /// </summary>
  const string Context=@"preserve() { printf 'WELT_STAGE_PRESERVED %s\n' ""$1""; exit 0; }
context() {
  [ ""$(id -u)"" = 0 ] || preserve uid
  [ -d ""$stage"" ] && [ ! -L ""$stage"" ] || preserve directory
  [ ""$(readlink -f ""$stage"")"" = ""$stage"" ] || preserve canonical
  [ -f ""$stage/.client-owner"" ] && [ ! -L ""$stage/.client-owner"" ] || preserve owner-file
  [ ""$(cat ""$stage/.client-owner"")"" = ""$owner"" ] || preserve owner
  [ ""$(getprop ro.product.model)"" = ""$expected_model"" ] && [ ""$(getprop ro.build.fingerprint)"" = ""$expected_fingerprint"" ] || preserve identity
  [ ""$(getprop ro.build.version.sdk)"" = 23 ] && [ ""$(getprop ro.product.cpu.abi)"" = armeabi-v7a ] || preserve profile
  for evidence in backups backup-job holds reboot.blocked rootfs.reboot-check adb-transaction adb-autostart.restore.manual-boot; do
    [ ! -e ""$stage/$evidence"" ] && [ ! -L ""$stage/$evidence"" ] || preserve recovery-context
  done
}
";
  const string HelperFile="\"$stage/TalleTorHelper.jar\"";
  const string CheckHelper="[ -f \"$stage/TalleTorHelper.jar\" ] && [ ! -L \"$stage/TalleTorHelper.jar\" ] || preserve helper-type\n";
  /// <summary>
  /// The helper jar is run through app_process to hash the file, and only the text before the first
  /// space is compared. A nonzero exit from the helper is passed through as the script's own exit
  /// status.
  /// </summary>
  const string Verify=@"verified() {
  [ -f ""$1"" ] && [ ! -L ""$1"" ] || preserve resource-type
  if value=$(CLASSPATH=""$stage/TalleTorHelper.jar"" app_process / TalleTorHelper hash ""$1""); then :; else exit ""$?""; fi
  value=${value%% *}
  [ ""$value"" = ""$2"" ] || preserve resource-hash
}
";
  /// <summary>
  /// Command fills the three @…@ placeholders. shape uses three globs to cover dotfiles; an
  /// unmatched glob stays literal, which is why each entry is tested with -e or -L before allowed
  /// runs. After the release step, exactly one WELT_OK line and no hold or reboot-blocked line must
  /// appear. context and shape then run again before anything is deleted.
  /// </summary>
  const string Script=@"allowed() {
  case ""$1"" in
    ""$stage/.client-owner"") [ -f ""$1"" ] && [ ! -L ""$1"" ] || preserve owner-file;;
    ""$stage/scripts"") [ -d ""$1"" ] && [ ! -L ""$1"" ] || preserve script-directory;;
    ""$stage/space-input.tsv"") [ -f ""$1"" ] && [ ! -L ""$1"" ] || preserve scratch-type;;
@ALLOW_CASES@
    *) preserve unknown-entry;;
  esac
}
shape() {
  for entry in ""$stage""/* ""$stage""/.[!.]* ""$stage""/..?*; do
    if [ -e ""$entry"" ] || [ -L ""$entry"" ]; then allowed ""$entry""; fi
  done
  for entry in ""$stage/scripts/""* ""$stage/scripts/"".[!.]* ""$stage/scripts/""..?*; do
    if [ -e ""$entry"" ] || [ -L ""$entry"" ]; then allowed ""$entry""; fi
  done
@REQUIRED@
}
context
[ -f ""$stage/TalleTorHelper.jar"" ] && [ ! -L ""$stage/TalleTorHelper.jar"" ] || preserve helper-type
shape
# The pinned release command is permitted only after proving no recovery state exists.
if released=$(sh ""$stage/scripts/run-step.sh"" release-upload ""$stage""); then :; else exit ""$?""; fi
printf '%s\n' ""$released""
printf '%s\n' ""$released"" | (
  complete=0
  while IFS= read -r line; do
    case ""$line"" in
      'WELT_OK release-upload') complete=$((complete + 1));;
      *HOLD_RETAINED*|*WELT_REBOOT_BLOCKED*) exit 1;;
    esac
  done
  [ ""$complete"" = 1 ]
) || preserve release-unconfirmed
context
shape
@DELETE@
rm -f ""$stage/space-input.tsv"" ""$stage/.client-owner""
rmdir ""$stage/scripts""
rmdir ""$stage""
printf '%s\n' WELT_EARLY_STAGE_REMOVED
";
  /// <summary>
  /// This wraps the value in single quotes and rewrites each embedded quote, so a'b becomes
  /// 'a'"'"'b'.
  /// </summary>
  static string Q(string value){return "'"+value.Replace("'","'\"'\"'")+"'";}
  static string Header(string stage,string owner,string fingerprint,string model){
   // The owner must be the stage's 32-hex suffix, so a command can only target a directory that
   // carries its own owner token.
   if(stage==null||!Regex.IsMatch(stage,"^/data/local/tmp/talletor-[a-f0-9]{32}$")||owner==null||!Regex.IsMatch(owner,"^[a-f0-9]{32}$")||!stage.EndsWith("-"+owner,StringComparison.Ordinal))throw new IOException("Не подтверждён собственный каталог подготовки");
   if(String.IsNullOrEmpty(fingerprint)||String.IsNullOrEmpty(model)||!model.StartsWith("CQ1301",StringComparison.Ordinal))throw new IOException("Не подтверждён профиль ГУ");
   // set -eu makes any failing unguarded command or unset variable abort the script.
   return "set -eu\nstage="+Q(stage)+"\nowner="+Q(owner)+"\nexpected_fingerprint="+Q(fingerprint)+"\nexpected_model="+Q(model)+"\n"+Context;
  }
  static string ScriptPath(string entry){
   // Only .early-cleanup-<32 hex>.sh is accepted, so the name needs no further quoting inside the
   // double quotes.
   if(entry==null||!Regex.IsMatch(entry,@"\A\.early-cleanup-[a-f0-9]{32}\.sh\z"))throw new IOException("Некорректное имя сценария очистки.");
   return "\"$stage/"+entry+"\"";
  }
  static string ShortCommand(string command){
   // The command is capped at 3500 UTF-8 bytes. The parentheses make preserve's exit end only the
   // subshell.
   if(Encoding.UTF8.GetByteCount(command)>3500)throw new IOException("Команда проверки каталога подготовки слишком длинная.");
   return "(\n"+command+"\n)";
  }
  public static string PrepareCommand(string stage,string owner,string fingerprint,string model,string entry){
   string scriptPath=ScriptPath(entry);
   // This confirms the cleanup script name is still free before the caller uploads it, then prints
   // a ready marker.
   return ShortCommand(Header(stage,owner,fingerprint,model)+"context\n"+CheckHelper+"[ ! -e "+scriptPath+" ] && [ ! -L "+scriptPath+" ] || preserve cleanup-script-exists\nprintf '%s\\n' WELT_EARLY_CLEANUP_READY");
  }
  public static string RunCommand(string stage,string owner,string fingerprint,string model,string entry,string scriptHash,string helperHash){
   if(scriptHash==null||!Regex.IsMatch(scriptHash,@"\A[a-f0-9]{64}\z")||helperHash==null||!Regex.IsMatch(helperHash,@"\A[a-f0-9]{64}\z"))throw new IOException("Не подтверждена контрольная сумма сценария очистки.");
   string scriptPath=ScriptPath(entry);
   // The helper hash is checked before the script hash because verified uses the helper to compute
   // hashes.
   return ShortCommand(Header(stage,owner,fingerprint,model)+Verify+"context\n"+CheckHelper+"verified "+HelperFile+" "+Q(helperHash)+"\nverified "+scriptPath+" "+Q(scriptHash)+"\nsh "+scriptPath);
  }
  public static string Command(string stage,string owner,string fingerprint,string model,IDictionary<string,string> required,IDictionary<string,string> optional,string cleanupScript=null){
   string header=Header(stage,owner,fingerprint,model);
   // The map is sorted ordinally, so the generated text is deterministic. A required entry
   // overwrites an optional entry with the same key.
   var optionalAll=new SortedDictionary<string,string>(optional,StringComparer.Ordinal);
   foreach(var entry in required)optionalAll[entry.Key]=entry.Value;
   bool hasHelper=required.ContainsKey("TalleTorHelper.jar");
   bool hasRunner=required.ContainsKey("scripts/run-step.sh");
   if(!hasHelper||!hasRunner)throw new IOException("Служебные файлы не подтверждены");
   var allow=new StringBuilder();var requiredChecks=new StringBuilder();var deletes=new StringBuilder();
   foreach(var resource in optionalAll){
    // Names may sit at top level or one level under scripts/ and must start with a letter or
    // digit. Hashes must be 64 lowercase hex characters.
    if(!Regex.IsMatch(resource.Key,"^(?:scripts/)?[A-Za-z0-9][A-Za-z0-9._-]*$")||!Regex.IsMatch(resource.Value,"^[a-f0-9]{64}$"))throw new IOException("Некорректный список файлов подготовки");
    allow.Append("    \"$stage/").Append(resource.Key).Append("\") verified \"$1\" ").Append(Q(resource.Value)).Append(";;\n");
    // Only required names get an unconditional check, so a missing required file fails verified
    // with resource-type.
    if(required.ContainsKey(resource.Key))requiredChecks.Append("  verified \"$stage/").Append(resource.Key).Append("\" ").Append(Q(resource.Value)).Append("\n");
    deletes.Append("rm -f \"$stage/").Append(resource.Key).Append("\"\n");
   }
   // The cleanup script is only type-checked, not hashed, before it is allowed and deleted.
   if(cleanupScript!=null){string script=ScriptPath(cleanupScript);allow.Append("    ").Append(script).Append(") [ -f \"$1\" ] && [ ! -L \"$1\" ] || preserve cleanup-script-type;;\n");deletes.Append("rm -f ").Append(script).Append("\n");}
   return header+Verify+Script.Replace("@ALLOW_CASES@",allow.ToString()).Replace("@REQUIRED@",requiredChecks.ToString()).Replace("@DELETE@",deletes.ToString());
  }
 }
}
