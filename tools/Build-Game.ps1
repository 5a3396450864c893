# Builds the game into the install folder from the user's NUP with the runtime release's build
# entry. -CheckOnly reads the NUP and prints the build it would install, writing no game files.
param(
    [Parameter(Mandatory = $true)][string]$InstallDirectory,
    [Parameter(Mandatory = $true)][string]$Nup,
    [switch]$CheckOnly,
    [switch]$NoStreamline
)
$ErrorActionPreference = 'Stop'
$log = [IO.Path]::Combine($InstallDirectory, 'setup', 'setup.log')
New-Item -ItemType Directory -Force -Path (Split-Path -Parent $log) | Out-Null
"== $(Get-Date -Format s) $Nup" | Out-File -LiteralPath $log -Append
function Fail([string]$reason) {
    "Preflight failed. $reason" | Tee-Object -FilePath $log -Append
    exit 1
}
$nupFile = Get-Item -LiteralPath $Nup -Force -ErrorAction SilentlyContinue
if (-not $nupFile -or $nupFile.PSIsContainer) { Fail "The NUP file $Nup does not exist." }
if ($nupFile.Length -eq 0) { Fail "The NUP file $Nup is empty." }
& (Join-Path $PSScriptRoot 'Get-Baseline.ps1') | Tee-Object -FilePath $log -Append
$baseline = [IO.Path]::Combine((Split-Path -Parent $PSScriptRoot), '.local', 'xcde-baseline')
$arguments = @([IO.Path]::Combine($baseline, 'build.py'), '--install', $InstallDirectory, '--nup', $nupFile.FullName)
if ($CheckOnly) { $arguments += '--check-only' }
if ($NoStreamline) { $arguments += '--no-streamline' }
# Windows PowerShell 5.1 turns the build's error output into errors, which Stop would end on.
$ErrorActionPreference = 'Continue'
& ([IO.Path]::Combine($baseline, 'tools', 'python', 'python.exe')) @arguments 2>&1 | ForEach-Object { "$_" } | Tee-Object -FilePath $log -Append
exit $LASTEXITCODE
