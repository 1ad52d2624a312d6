# Stand-in for the bot's start script: starts the stand-in admin server (stubs/bot/server.py) on ADMIN_PORT from
# .env (default 8001), with its data in IGBOT_DATA_DIR or data\, unless something answers there already.
param([switch]$Background, [switch]$NoBrowser, [switch]$IfNeeded)
$root = Split-Path -Parent $PSScriptRoot
$port = 8001
$data = Join-Path $root 'data'
$envFile = Join-Path $root '.env'
if (Test-Path $envFile) {
    foreach ($line in Get-Content $envFile) {
        if ($line -match '^\s*ADMIN_PORT\s*=\s*"?(\d+)"?') { $port = [int]$Matches[1] }
        if ($line -match '^\s*IGBOT_DATA_DIR\s*=\s*"?([^"]+)"?') { $data = $Matches[1] }
    }
}
if ($env:ADMIN_PORT) { $port = [int]$env:ADMIN_PORT }
if ($env:IGBOT_DATA_DIR) { $data = $env:IGBOT_DATA_DIR }
if ($IfNeeded) {
    try { Invoke-WebRequest "http://127.0.0.1:$port/api/auth/state" -TimeoutSec 3 -SkipHttpErrorCheck | Out-Null; exit 0 } catch { }
}
New-Item -ItemType Directory -Force -Path $data | Out-Null
$p = Start-Process python3 -ArgumentList @((Join-Path $root '../bot/server.py'), $port, $data) -PassThru
Set-Content -Path (Join-Path $data 'bot.pid') -Value $p.Id
