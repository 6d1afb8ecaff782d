# Stand-in for the Connect package's installer (install-standalone.ps1 in the payload).
# Reads the invitation {"code","secret"} from stdin; enrols with it at the Connect service stand-in
# (the folder in ZALNONIA_SERVICE), or reuses the saved pairing when both are empty; installs the
# package for the current user and confirms the connection.
# Exit codes: 0 connected, 20 installed but not confirmed, 21 invitation refused, 1 failed.
param([switch]$ReadInvitationFromStdin)
$ErrorActionPreference = 'Stop'
$service = $env:ZALNONIA_SERVICE
if (-not $service -or -not (Test-Path -LiteralPath $service -PathType Container)) { exit 1 }
$invitation = if ($ReadInvitationFromStdin) { [Console]::In.ReadLine() | ConvertFrom-Json } else { [pscustomobject]@{ code = ''; secret = '' } }
$pairing = Join-Path $HOME '.zalnonia-remote/device.json'
if ($invitation.code -or $invitation.secret) {
    # An invitation is valid for five minutes from its file's modification time, and used up by enrolment.
    $issued = Join-Path $service "invitations/$($invitation.code)"
    if (-not $invitation.code -or -not (Test-Path -LiteralPath $issued -PathType Leaf)) { exit 21 }
    $file = Get-Item -LiteralPath $issued
    if ((Get-Content -Raw -LiteralPath $issued).Trim() -cne $invitation.secret -or $file.LastWriteTimeUtc -lt [DateTime]::UtcNow.AddMinutes(-5)) { exit 21 }
    Remove-Item -LiteralPath $issued
    $device = [Guid]::NewGuid().ToString('N')
    New-Item -ItemType Directory -Force (Join-Path $service 'devices'), (Split-Path $pairing) | Out-Null
    Set-Content -NoNewline -LiteralPath (Join-Path $service "devices/$device") 'online'
    Set-Content -LiteralPath $pairing (@{ device = $device } | ConvertTo-Json -Compress)
}
elseif (Test-Path -LiteralPath $pairing -PathType Leaf) { $device = (Get-Content -Raw -LiteralPath $pairing | ConvertFrom-Json).device }
else { exit 1 }
# Installs for the current user only; startup settings are not touched, so existing ones stay.
$app = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'ZalnoniaConnect/app'
New-Item -ItemType Directory -Force $app | Out-Null
Copy-Item -Recurse -Force (Join-Path $PSScriptRoot '*') $app
$record = Join-Path $service "devices/$device"
if ((Test-Path -LiteralPath $record -PathType Leaf) -and (Get-Content -Raw -LiteralPath $record).Trim() -eq 'online') { exit 0 }
exit 20
