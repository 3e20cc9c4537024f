-- The scan database as the ZALVOTO server prepares it: settings, the scanners to run, and their own settings.
-- VelleLix adds a table for what each scanner finds and records a failing scanner's error in Scanners.Error.
create table Settings (Name text primary key, Value text);
insert into Settings (Name, Value) values
    ('DisableStepFiles', 'false'),
    ('WMI.Timeout', '60'),
    ('Mode', 'LDAP'),
    ('UseCustomPort', 'false'),
    ('CustomPort', '389'),
    ('DefaultPortLDAP', '389'),
    ('DefaultPortLDAPS', '636'),
    ('ProductLicense.Mode', 'None');

create table Scanners (ScannerId integer primary key, Type text not null, Name text, Error text);
create table PowerShellScanners (ScannerId integer primary key, Name text, FileName text, Parameters text, RowLimit integer);
create table RegistryScanners (ScannerId integer primary key, Hive text, IncludePattern text, ExcludePattern text, RowLimit integer);

insert into Scanners (ScannerId, Type, Name) values
    (1, 'Computer', 'Computer Details'),
    (2, 'HardwareDevices', 'Hardware Devices'),
    (3, 'Disks', 'Disks'),
    (4, 'Applications', 'Applications'),
    (5, 'HotFixes', 'Hot Fixes'),
    (6, 'Services', 'Services'),
    (7, 'Shares', 'Shares'),
    (8, 'Printers', 'Printers'),
    (9, 'NetworkAdapters', 'Network Adapters'),
    (10, 'MemoryModules', 'Memory Modules'),
    (11, 'Displays', 'Displays'),
    (12, 'EnvironmentVariables', 'Environment Variables'),
    (13, 'UsersAndGroups', 'Local Users & Groups'),
    (14, 'WindowsFeatures', 'Windows Features'),
    (15, 'WindowsTaskSchedules', 'Windows Task Schedule'),
    (16, 'ActiveDirectory', 'Active Directory'),
    (17, 'Registry', 'Windows Version'),
    (18, 'PowerShell', 'Uptime');

insert into RegistryScanners (ScannerId, Hive, IncludePattern, ExcludePattern, RowLimit) values
    (17, 'HKEY_LOCAL_MACHINE', 'SOFTWARE\Microsoft\Windows NT\CurrentVersion\*', '', 100);
insert into PowerShellScanners (ScannerId, Name, FileName, Parameters, RowLimit) values
    (18, 'Uptime', 'Uptime.ps1', '', 10);
