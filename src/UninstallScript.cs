/*
 * Keeps a PowerShell uninstall script as a C# string constant that other setup code can write out
 * and run.
 */
namespace RalvaLia.Setup;

internal static class UninstallScript
{
    /// <summary>
    /// In this verbatim string each doubled quote becomes one quote, so the relaunch wraps
    /// $PSCommandPath in quotes and a path with spaces stays one argument. The unelevated copy
    /// exits once the elevated one starts. SilentlyContinue lets every later step run even when its
    /// service, entry or folder is already gone. The install folder is deleted last because the
    /// driver marker and install-interception.exe live there and must still exist when the driver
    /// check runs.
    /// </summary>
    public const string Text = @"$ErrorActionPreference = 'SilentlyContinue'

$identity = [Security.Principal.WindowsIdentity]::GetCurrent()
$principal = New-Object Security.Principal.WindowsPrincipal($identity)
if (-not $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) {
    $launch = @('-NoProfile', '-ExecutionPolicy', 'Bypass', '-File', ('""' + $PSCommandPath + '""'))
    Start-Process -FilePath 'powershell.exe' -Verb RunAs -ArgumentList $launch
    exit
}

$serviceName = 'RalvaLiaAgent'
$installDir = Join-Path $env:ProgramFiles 'LanrenorPCRepair'
$dataDir = Join-Path $env:ProgramData 'LanrenorPCRepair'
$userDataDir = Join-Path $env:LOCALAPPDATA 'RalvaLia2026'

Stop-Service $serviceName -Force -ErrorAction SilentlyContinue
& sc.exe delete $serviceName | Out-Null
Get-Process RalvaLia.Agent | Stop-Process -Force

Remove-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -Name 'RalvaLiaAgent' -ErrorAction SilentlyContinue
Remove-Item (Join-Path ([Environment]::GetFolderPath('Startup')) 'RalvaLia Agent.lnk') -Force -ErrorAction SilentlyContinue
Remove-Item (Join-Path ([Environment]::GetFolderPath('CommonPrograms')) 'RalvaLia Agent.lnk') -Force -ErrorAction SilentlyContinue
Remove-Item 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Uninstall\RalvaLiaAgent' -Recurse -Force -ErrorAction SilentlyContinue

# Remove the protected-window filter only if this package installed it.
$driverMarker = Join-Path $installDir 'driver-installed-by-lanrenor.txt'
if (Test-Path $driverMarker) {
    $driverInstaller = Join-Path $installDir 'install-interception.exe'
    if (Test-Path $driverInstaller) {
        & $driverInstaller /uninstall | Out-Null
        Write-Host 'Protected-window input driver removed. Restart Windows to finish.' -ForegroundColor Yellow
    }
}

if (Test-Path $dataDir) { Remove-Item $dataDir -Recurse -Force }
if (Test-Path $userDataDir) { Remove-Item $userDataDir -Recurse -Force }
if (Test-Path $installDir) { Remove-Item $installDir -Recurse -Force }
Write-Host 'RalvaLia Agent removed.' -ForegroundColor Green";
}
