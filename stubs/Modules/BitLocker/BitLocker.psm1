# Stand-in for Windows' BitLocker PowerShell module: Get-BitLockerVolume answers, as the real module does, from the
# Win32_EncryptableVolume instances (root\cimv2\Security\MicrosoftVolumeEncryption) of the machine folder's wmi.json
# ($env:WINDOWS_HOST), with EncryptionPercentage from their GetConversionStatus result.
function Get-BitLockerVolume
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]] $MountPoint)

    $wmi = Get-Content -Raw -LiteralPath (Join-Path $env:WINDOWS_HOST 'wmi.json') -ErrorAction SilentlyContinue | ConvertFrom-Json
    $class = ($wmi.PSObject.Properties | Where-Object { ($_.Name -replace '/', '\').Trim('\') -eq 'root\cimv2\Security\MicrosoftVolumeEncryption' }).Value.Win32_EncryptableVolume
    $volumes = @($class.instances | Where-Object { $_ })
    if (-not $MountPoint)
    {
        $MountPoint = $volumes.DriveLetter
    }
    foreach ($point in $MountPoint)
    {
        $volume = $volumes | Where-Object { $_.DriveLetter -eq $point.TrimEnd('\') } | Select-Object -First 1
        if (-not $volume)
        {
            Write-Error -Message "Cannot find a volume for the mount point '$point'." -Category ObjectNotFound -TargetObject $point
            continue
        }
        $status = if ($volume.__methods.GetConversionStatus) { $volume.__methods.GetConversionStatus } else { $class.methods.GetConversionStatus }
        if ($status -is [array])
        {
            $status = $status[0].out
        }
        [pscustomobject]@{ MountPoint = $volume.DriveLetter; EncryptionPercentage = [single]$status.EncryptionPercentage }
    }
}
