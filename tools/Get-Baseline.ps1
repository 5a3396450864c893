# Fetches the pinned runtime release into <root>/.local/xcde-baseline. It brings the bundled
# Python and the build entry that Build-Game.ps1 and local_data.py run under.
$ErrorActionPreference = 'Stop'
$tag = 'v0.1.0'
$baseline = [IO.Path]::Combine((Split-Path -Parent $PSScriptRoot), '.local', 'xcde-baseline')
if (Test-Path -LiteralPath ([IO.Path]::Combine($baseline, 'tools', 'python', 'python.exe'))) { exit 0 }
# Windows PowerShell 5.1 does not offer TLS 1.2 by default.
[Net.ServicePointManager]::SecurityProtocol = [Net.SecurityProtocolType]::Tls12
$headers = @{ 'User-Agent' = 'Monado-Next' }
$release = Invoke-RestMethod -Headers $headers -Uri "https://api.github.com/repos/Ralrenor/xcde-ns2-recomp/releases/tags/$tag"
$asset = @($release.assets | Where-Object { $_.name -like '*.zip' })[0]
if (-not $asset) { throw "The runtime release $tag has no zip archive." }
$archive = Join-Path ([IO.Path]::GetTempPath()) $asset.name
Write-Output "Downloading the runtime release $tag..."
Invoke-WebRequest -UseBasicParsing -Headers $headers -Uri $asset.browser_download_url -OutFile $archive
# Extracted beside the target first, so an interrupted run never leaves half a release behind.
$partial = "$baseline.partial"
if (Test-Path -LiteralPath $partial) { Remove-Item -LiteralPath $partial -Recurse -Force }
Expand-Archive -LiteralPath $archive -DestinationPath $partial
Remove-Item -LiteralPath $archive
Move-Item -LiteralPath $partial -Destination $baseline
Write-Output "Runtime release $tag is ready."
