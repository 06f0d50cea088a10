# TalleTor standalone recovery: puts the backed-up files and settings of one installation back on
# the same head unit. RecoveryWriter copies this script into every backup folder, beside
# restore.json, backup.tar, restore.sh and tools/.
#   powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\Restore.ps1 [-Ip 192.168.1.10] [-ValidateOnly]
# Runs on Windows PowerShell 5.1 and PowerShell 7. Exit code 0 on success, 1 on any failure.
param([string]$Ip = '', [switch]$ValidateOnly)

$ErrorActionPreference = 'Stop'
$kit = $PSScriptRoot
$serial = $null

function Say([string]$text) { Write-Host $text }

function Kit-File([string]$name) { Join-Path $kit ($name -replace '/', [IO.Path]::DirectorySeparatorChar) }

function Sha256([string]$path) {
    if (-not (Test-Path -LiteralPath $path -PathType Leaf)) { throw "Не найден файл копии: $path" }
    (Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash.ToLowerInvariant()
}

# The same rules as AdbTransport.ValidateIp: plain dotted IPv4, no loopback, multicast or broadcast.
function Check-Ip([string]$value) {
    $m = [regex]::Match($value, '\A(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\z')
    if (-not $m.Success -or [int]$m.Groups[1].Value -eq 0 -or [int]$m.Groups[1].Value -eq 127 -or [int]$m.Groups[1].Value -ge 224 -or
        @(1..4 | Where-Object { [int]$m.Groups[$_].Value -gt 255 }).Count -gt 0) {
        throw 'Укажите IPv4-адрес ГУ в локальной сети, например -Ip 192.168.1.10.'
    }
    $value
}

# Windows argv quoting (AdbTransport.Arg): backslashes before a quote and at the end are doubled.
function Quote-Arg([string]$value) {
    $result = New-Object Text.StringBuilder '"'
    $slashes = 0
    foreach ($c in $value.ToCharArray()) {
        if ($c -eq [char]'\') { $slashes++; continue }
        $count = if ($c -eq [char]'"') { $slashes * 2 + 1 } else { $slashes }
        [void]$result.Append([char]'\', $count).Append($c)
        $slashes = 0
    }
    [void]$result.Append([char]'\', $slashes * 2).Append([char]'"')
    $result.ToString()
}

function Shell-Quote([string]$value) { "'" + $value.Replace("'", "'""'""'") + "'" }

# Runs the kit's adb.exe (through Mono outside Windows) and returns its exit status and output.
function Invoke-Adb([string[]]$arguments, [int]$seconds) {
    $adb = Kit-File 'tools/adb.exe'
    $line = ($arguments | ForEach-Object { Quote-Arg $_ }) -join ' '
    $start = New-Object Diagnostics.ProcessStartInfo
    if ($PSVersionTable.PSEdition -eq 'Desktop' -or $IsWindows) { $start.FileName = $adb; $start.Arguments = $line }
    else { $start.FileName = 'mono'; $start.Arguments = (Quote-Arg $adb) + ' ' + $line }
    $start.UseShellExecute = $false; $start.CreateNoWindow = $true
    $start.RedirectStandardOutput = $true; $start.RedirectStandardError = $true
    $start.StandardOutputEncoding = [Text.Encoding]::UTF8; $start.StandardErrorEncoding = [Text.Encoding]::UTF8
    $process = [Diagnostics.Process]::Start($start)
    try {
        $out = $process.StandardOutput.ReadToEndAsync(); $err = $process.StandardError.ReadToEndAsync()
        if (-not $process.WaitForExit($seconds * 1000)) {
            try { $process.Kill() } catch { }
            throw ('ADB: истекло время ожидания ГУ (' + $arguments[-1].Split("`n")[0] + ').')
        }
        $process.WaitForExit()
        @{ Status = $process.ExitCode; Out = $out.Result; Err = $err.Result }
    } finally { $process.Dispose() }
}

function Adb([string[]]$arguments, [int]$seconds = 60) {
    $r = Invoke-Adb $arguments $seconds
    if ($r.Status -ne 0) { throw ('ADB: ' + $r.Out + $r.Err) }
    $r.Out + $r.Err
}

# The head unit's shell does not return the exit status, so the command runs in a subshell
# followed by a status line carrying a fresh nonce (as AdbTransport does).
function Shell([string]$command, [int]$seconds = 60) {
    $marker = 'WELT_EXIT_' + [Guid]::NewGuid().ToString('N') + '='
    $r = Invoke-Adb @('-s', $serial, 'shell', "(`n$command`n)`nprintf '\n$marker%s\n' " + '"$?"') $seconds
    $m = [regex]::Match($r.Out, "\r?\n?$marker([0-9]+)\r?\n?\z")
    if ($r.Status -ne 0 -or -not $m.Success) { throw ("ADB: связь с ГУ прервана во время команды.`n" + $r.Out + $r.Err) }
    $out = $r.Out.Substring(0, $m.Index)
    if ($m.Groups[1].Value -ne '0') { throw ('ADB: ' + $out) }
    $out
}

function Wait-Device([int]$seconds) {
    $deadline = [DateTime]::UtcNow.AddSeconds($seconds)
    while ($true) {
        $r = Invoke-Adb @('-s', $serial, 'get-state') 10
        if ($r.Status -eq 0 -and $r.Out.Trim() -eq 'device') { return }
        if ([DateTime]::UtcNow -gt $deadline) { throw "ГУ $serial не готова к работе по ADB." }
        Start-Sleep -Seconds 1
        [void](Invoke-Adb @('connect', $serial) 30)
    }
}

# Serial, model and fingerprint must all equal the ones recorded in restore.json.
function Check-Identity($device) {
    $found = @('ro.serialno', 'ro.product.model', 'ro.build.fingerprint') | ForEach-Object { (Shell "getprop $_").Trim() }
    if ($found[0] -cne $device.serial -or $found[1] -cne $device.model -or $found[2] -cne $device.fingerprint) {
        throw ("По адресу $serial отвечает другая ГУ или другая прошивка (" + ($found -join ', ') + '). Копия сделана для ' +
            $device.model + ', серийный номер ' + $device.serial + ', прошивка ' + $device.fingerprint + '. Восстановление отменено, на ГУ ничего не изменено.')
    }
}

function Ensure-Root {
    if (-not (Adb @('-s', $serial, 'root') 30).Contains('already running as root')) { Wait-Device 60 }
    if ((Shell 'id -u').Trim() -ne '0') { throw 'ГУ не предоставила root-доступ ADB.' }
}

$dir = $null
$restoreStarted = $false
try {
    # 1. The kit itself: restore.json, every listed file and backup.tar.
    Say 'Проверка резервной копии…'
    $jsonPath = Kit-File 'restore.json'
    if (-not (Test-Path -LiteralPath $jsonPath -PathType Leaf) -or (Get-Item -LiteralPath $jsonPath).Length -gt 1MB) { throw 'Нет файла restore.json или он слишком большой.' }
    $saved = [IO.File]::ReadAllText($jsonPath) | ConvertFrom-Json
    if ($saved.schemaVersion -ne 1) { throw 'Неизвестный формат restore.json (ожидается schemaVersion 1).' }
    $device = $saved.device
    if ($null -eq $device -or "$($device.serial)" -notmatch '^[A-Za-z0-9._-]+$' -or [string]::IsNullOrWhiteSpace($device.model) -or
        [string]::IsNullOrWhiteSpace($device.fingerprint)) { throw 'В restore.json нет серийного номера, модели или fingerprint ГУ.' }
    if ("$($saved.largestMutationBytes)" -notmatch '^[0-9]{1,15}$') { throw 'Некорректный largestMutationBytes в restore.json.' }
    $largest = [long]$saved.largestMutationBytes
    $listed = @($saved.files)
    foreach ($name in @('tools/adb.exe', 'tools/AdbWinApi.dll', 'tools/AdbWinUsbApi.dll', 'tools/TalleTorHelper.jar', 'tools/WeltAdbTransfer.dll', 'restore.sh')) {
        if (@($listed | Where-Object { $_.file -ceq $name }).Count -ne 1) { throw "restore.json не описывает файл $name." }
    }
    foreach ($entry in $listed) {
        # Only the kit's own flat names: nothing outside the folder is read.
        if ("$($entry.file)" -cnotmatch '^(tools/)?[A-Za-z0-9][A-Za-z0-9._-]*$' -or "$($entry.sha256)" -notmatch '^[a-fA-F0-9]{64}$') { throw 'Некорректная запись files в restore.json.' }
        if ((Sha256 (Kit-File $entry.file)) -ne $entry.sha256) { throw ('Файл ' + $entry.file + ' повреждён или заменён (SHA-256 не совпадает).') }
    }
    $tar = Kit-File 'backup.tar'
    if ("$($saved.archiveSha256)" -notmatch '^[a-fA-F0-9]{64}$' -or (Sha256 $tar) -ne $saved.archiveSha256) { throw 'backup.tar повреждён или заменён (SHA-256 не совпадает).' }
    Say ('Копия цела: ГУ ' + $device.model + ', серийный номер ' + $device.serial + ', компоненты: ' + (@($saved.selected) -join ', ') + '.')
    # The kit's own transfer library (AdbSyncTransfer, RebootSafety), checked above.
    Add-Type -Path (Kit-File 'tools/WeltAdbTransfer.dll')
    if ($ValidateOnly) { Say 'Проверка без подключения пройдена.'; exit 0 }

    # 2. The same head unit, with root.
    if ($Ip -eq '') {
        if ("$($saved.hostSerial)" -notmatch '^(.+):5555$') { throw 'В restore.json нет адреса ГУ. Укажите -Ip 192.168.1.10.' }
        $Ip = $Matches[1]
    }
    $serial = (Check-Ip $Ip) + ':5555'
    Say "Подключение к ГУ $serial…"
    $connect = Invoke-Adb @('connect', $serial) 30
    if (-not ($connect.Out + $connect.Err).Contains('connected to')) { throw ("ГУ $serial не ответила по ADB: " + ($connect.Out + $connect.Err).Trim()) }
    Wait-Device 30
    Check-Identity $device
    Ensure-Root
    Check-Identity $device

    # 3. A fresh folder of this restore, the helper jar and a free space check before the archive.
    $dir = '/data/local/tmp/talletor-restore-' + [Guid]::NewGuid().ToString('N')
    $jar = "$dir/TalleTorHelper.jar"
    [void](Shell ('umask 077; mkdir ' + (Shell-Quote $dir)))
    $port = 5037
    if ($env:ANDROID_ADB_SERVER_PORT) { $port = [int]$env:ANDROID_ADB_SERVER_PORT }
    $sync = New-Object TalleTor.AdbSyncTransfer -ArgumentList $port, $serial
    $sync.Push((Kit-File 'tools/TalleTorHelper.jar'), $jar, $null)
    $helper = 'CLASSPATH=' + (Shell-Quote $jar) + ' app_process / TalleTorHelper '
    $free = (Shell ($helper + 'space /data')).Trim()
    # The archive is stored twice (pushed and unpacked) besides the largest file put back.
    $required = 2 * (Get-Item -LiteralPath $tar).Length + $largest
    if ($free -notmatch '^[0-9]+$') { throw "ГУ не сообщила свободное место в /data: $free" }
    if ([decimal]$free -lt $required) { throw "Недостаточно места в /data на ГУ: свободно $free байт, нужно $required. Освободите место и повторите." }

    # 4. The archive, checked on the head unit, then its own restore.sh.
    Say 'Передача backup.tar на ГУ…'
    $sync.Push($tar, "$dir/backup.tar", $null)
    if ((Shell ($helper + 'hash ' + (Shell-Quote "$dir/backup.tar"))).Trim().Split(' ')[0] -ne $saved.archiveSha256) { throw 'backup.tar на ГУ не совпал с копией (SHA-256).' }
    [void](Shell ('cd ' + (Shell-Quote $dir) + ' && tar -xf backup.tar restore.sh'))
    Say 'Восстановление на ГУ…'
    $restoreStarted = $true
    $output = Shell ('sh ' + (Shell-Quote "$dir/restore.sh") + ' restore ' + (Shell-Quote $dir)) 900
    Say $output.Trim()
    if (@($output.Replace("`r", '').Split("`n") | Where-Object { $_ -ceq 'WELT_OK restore' }).Count -ne 1) { throw 'ГУ не подтвердила восстановление.' }

    # 5. Restart only when the head unit's partitions are confirmed read-only.
    try { [TalleTor.RebootSafety]::RequireSafe((Shell ([TalleTor.RebootSafety]::Command($dir)))) }
    catch { throw ('WELT_REBOOT_BLOCKED: файлы возвращены, но перезагрузка заблокирована. Перезагрузите ГУ вручную, когда /system снова будет только для чтения. ' + $_.Exception.Message) }
    Say 'Перезагрузка ГУ…'
    [void](Adb @('-s', $serial, 'reboot'))
    # The restore is done; waiting for the restart and removing the folder are a courtesy.
    try { Start-Sleep -Seconds 3; Wait-Device 240; Ensure-Root; [void](Shell ('rm -rf ' + (Shell-Quote $dir))); Say 'Восстановление завершено. ГУ перезагружена.' }
    catch { Say "Восстановление завершено, ГУ перезагружается. Временные файлы можно удалить: $dir" }
    exit 0
} catch {
    [Console]::Error.WriteLine('Ошибка: ' + $_.Exception.Message)
    if ($dir -and $serial) {
        if ($restoreStarted) { [Console]::Error.WriteLine("Файлы восстановления оставлены на ГУ: $dir") }
        else { try { [void](Shell ('rm -rf ' + (Shell-Quote $dir))) } catch { } }
    }
    exit 1
} finally {
    if ($serial) { try { [void](Invoke-Adb @('disconnect', $serial) 15) } catch { } }
}
