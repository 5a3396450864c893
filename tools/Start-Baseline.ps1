# Starts the built game from its install folder, with the mod folder and the disabled package
# names unless -Vanilla. Returns once the game has started, or with -WaitForExit when it ends,
# with its exit code.
param(
    [Parameter(Mandatory = $true)][string]$InstallDirectory,
    [switch]$Vanilla,
    [string]$ModDirectory,
    [string]$DisabledMods,
    [switch]$WaitForExit
)
$ErrorActionPreference = 'Stop'
$game = Join-Path $InstallDirectory 'xcde.exe'
if (-not (Test-Path -LiteralPath $game -PathType Leaf)) { Write-Output "The game is not built: $game is missing. Build the game under Installation first."; exit 1 }
# launch.env holds KEY=VALUE lines; the game inherits them from this process.
$environment = Join-Path $InstallDirectory 'launch.env'
if (Test-Path -LiteralPath $environment) {
    foreach ($line in Get-Content -LiteralPath $environment) {
        $index = $line.IndexOf('=')
        if ($index -gt 0) { [Environment]::SetEnvironmentVariable($line.Substring(0, $index).Trim(), $line.Substring($index + 1).Trim()) }
    }
}
$arguments = @()
if (-not $Vanilla -and $ModDirectory) { $arguments += '--mods', $ModDirectory, '--disabled', $DisabledMods }
# Start-Process joins its arguments with spaces, so each one is quoted as the game's command line
# parser expects: backslashes before a quote or the end are doubled, and quotes are escaped.
$quoted = @($arguments | ForEach-Object { '"' + ($_ -replace '(\\*)"', '$1$1\"' -replace '(\\+)$', '$1$1') + '"' }) -join ' '
$start = @{ FilePath = $game; WorkingDirectory = $InstallDirectory; PassThru = $true; Wait = [bool]$WaitForExit }
if ($quoted) { $start.ArgumentList = $quoted }
$process = Start-Process @start
if ($WaitForExit) { exit $process.ExitCode }
Write-Output "The game started (process $($process.Id))."
