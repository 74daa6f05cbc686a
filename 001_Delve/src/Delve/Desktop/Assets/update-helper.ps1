# Installs a downloaded, verified Delve update and starts Delve again. Delve writes this script into
# the update's staging folder and starts it with the installer, its own folder and process id, and
# the file to create once the script runs; Delve then closes.
param(
    [Parameter(Mandatory = $true)][string]$Installer,
    [Parameter(Mandatory = $true)][string]$InstallDirectory,
    [Parameter(Mandatory = $true)][int]$ParentProcessId,
    [Parameter(Mandatory = $true)][string]$ReadyFile
)
$ErrorActionPreference = 'Stop'

# Tells Delve the helper is running, so Delve can close.
New-Item -ItemType File -Path $ReadyFile -Force | Out-Null

# The installer replaces files Delve holds open, so wait (up to two minutes) for Delve to exit.
$parent = Get-Process -Id $ParentProcessId -ErrorAction SilentlyContinue
if ($parent) { $parent.WaitForExit(120000) | Out-Null }

# Installs over the current copy without questions.
$setup = Start-Process -FilePath $Installer -ArgumentList @('/VERYSILENT', '/SUPPRESSMSGBOXES', '/NORESTART', "/DIR=$InstallDirectory") -Wait -PassThru

# Starts the installed Delve; "--updated failed" tells it the install did not succeed.
$arguments = @('--updated')
if ($setup.ExitCode -ne 0) { $arguments += 'failed' }
Start-Process -FilePath (Join-Path $InstallDirectory 'Delve.exe') -ArgumentList $arguments
