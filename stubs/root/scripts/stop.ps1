# Stand-in for the bot's stop script: stops the stand-in admin server that start.ps1 started.
$root = Split-Path -Parent $PSScriptRoot
$data = if ($env:IGBOT_DATA_DIR) { $env:IGBOT_DATA_DIR } else { Join-Path $root 'data' }
$pidFile = Join-Path $data 'bot.pid'
if (Test-Path $pidFile) {
    Stop-Process -Id ([int](Get-Content $pidFile)) -ErrorAction SilentlyContinue
    Remove-Item $pidFile
}
