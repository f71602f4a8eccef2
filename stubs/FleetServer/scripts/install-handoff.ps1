# Stand-in for the fleet's install-handoff.ps1, served by stubs/FleetServer. It touches no disk,
# partition or boot entry: it answers from its inputs in the script protocol (PROGRESS, INFO,
# NOTICE, USER and STATE lines, and the exit code). A prepare leaves a marker file in the temp
# folder, which the status action reports as "ready".
param(
    [ValidateSet('status', 'check', 'prepare')][string]$Action = 'status',
    [int]$FreezeGB = 0,
    [int]$DiskNumber = -1,
    [int]$AutoMB = 0,
    [string]$IsoPath = '',
    [string]$AutoDir = '',
    [switch]$Rearm,
    [string]$SessionId = '',
    [string]$AppVersion = ''
)

$marker = Join-Path ([IO.Path]::GetTempPath()) 'zalrizo-handoff-stand-in.prepared'

switch ($Action) {
    'status' {
        if (Test-Path -LiteralPath $marker) { 'STATE: ready' } else { 'STATE: none' }
        exit 0
    }
    'check' {
        if ($FreezeGB -lt 64) {
            "USER: ZalriZo needs at least 64 GB next to Windows, and $FreezeGB GB was chosen. Go Back and choose more."
            exit 2
        }
        "INFO: Disk ${DiskNumber}: $FreezeGB GB of free space for ZalriZo and $AutoMB MB for FREEZEINST."
        "INFO: Checked by the stand-in from its arguments (session $SessionId, app $AppVersion)."
        exit 0
    }
    'prepare' {
        if (-not $Rearm -and -not (Test-Path -LiteralPath $IsoPath -PathType Leaf)) {
            "USER: The ZalriZo installer was not found at '$IsoPath'. Go Back to the download step."
            exit 2
        }
        'PROGRESS: 10 Checking the installer'
        if ($AutoDir) {
            $install = Get-Content -Raw -LiteralPath (Join-Path $AutoDir 'install.json') | ConvertFrom-Json
            "INFO: Automatic install prepared for node $($install.node_id)."
        }
        'PROGRESS: 60 Setting up the restart'
        'NOTICE: Stand-in: nothing on this computer was changed.'
        Set-Content -LiteralPath $marker -Value (Get-Date -Format o)
        'PROGRESS: 100 Ready to restart'
        exit 0
    }
}
