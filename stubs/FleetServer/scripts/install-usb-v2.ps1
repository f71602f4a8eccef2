# Stand-in for the fleet's install-usb-v2.ps1, served by stubs/FleetServer. It touches no disk: it
# answers from its inputs in the script protocol (PROGRESS, INFO and USER lines, and the exit code).
param(
    [int]$DiskNumber = -1,
    [string]$IsoPath = '',
    [string]$PresetFile = '',
    [string]$SessionId = '',
    [string]$AppVersion = ''
)

if (-not (Test-Path -LiteralPath $IsoPath -PathType Leaf)) {
    "USER: The ZalriZo installer was not found at '$IsoPath'. Go Back to the download step."
    exit 2
}
"PROGRESS: 10 Preparing Disk $DiskNumber"
if ($PresetFile) {
    $preset = Get-Content -Raw -LiteralPath $PresetFile | ConvertFrom-Json
    if ($preset.wifi.ssid) { "INFO: Wi-Fi '$($preset.wifi.ssid)' is pre-set on the stick." }
}
'PROGRESS: 50 Copying the installer files'
'PROGRESS: 100 USB installer ready'
exit 0
