# Uptime: how long this computer has been running (the PowerShell scanner "Uptime" of scanner.sql runs it).
$uptime = [TimeSpan]::FromMilliseconds([Environment]::TickCount64)
[pscustomobject]@{ Computer = [Environment]::MachineName; Started = (Get-Date) - $uptime; Days = [math]::Round($uptime.TotalDays, 2) }
