/*
 * Builds the local account inventory and identifies the interactive user, writing everything to
 * SQLite tables. Scan runs its steps in a fixed order. It creates the tables, then stores users
 * and groups. The group step fills _allGroups, which the member step reads, and the current-user
 * step runs last. The current user is the WMI-reported name checked against live sessions. Those
 * sessions come from LSA logon sessions that are matched by session id to WTS sessions and by
 * LogonId to Win32_LogonSession rows. The chosen user is cached in a static field, with directory
 * names taken either from Settings rows or from a domain lookup.
 */
namespace QuabeNix.GalmeVia
{
    using QuabeNix.ActiveDirectory;
    using QuabeNix.Data;
    using QuabeNix.Data.SQLite;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    [TargetScanner("UsersAndGroups", "Local Users & Groups")]
    internal sealed class UserAndGroupTargetScanner : TargetScanner
    {
        /// <summary>
        /// Static, so the first resolved user is shared by every instance for the life of the
        /// process. A result that carries a lookup error is cached too and is not retried.
        /// </summary>
        private static CurrentLoggedOnUser _currentLoggedOnUser;

        public CurrentLoggedOnUser GetCurrentUser()
        {
            // The first call does the full session and directory work. Later calls return the same
            // object.
            return _currentLoggedOnUser ?? (_currentLoggedOnUser = GetCurrentUserInternal());
        }

        /// <summary>
        /// Picks a user name, then tries the Settings cache, then a domain lookup. When both fail
        /// to apply, the name is returned with empty first, last and display names.
        /// </summary>
        private CurrentLoggedOnUser GetCurrentUserInternal()
        {
            WriteLog("select UserName from Win32_ComputerSystem");
            var currentUser = Wmi.QueryOne("select UserName from Win32_ComputerSystem")["UserName"].AsString();
            // Accounts under NT AUTHORITY are treated as no user. The empty name then falls back
            // to the session list below.
            if (currentUser.StartsWithIgnoreCase("NT AUTHORITY"))
            {
                currentUser = string.Empty;
            }

            WriteLog("currentUser: " + currentUser);
            var loggedOnUsers = GetLoggedOnUsers();

            WriteLog("loggedOnUsers: " + loggedOnUsers.Count);

            // Session keys carry " (locked)" or " (disconnected)" suffixes, so a locked "CORP\bob"
            // does not match his WMI name. The sort uses CurrentUser.CompareTo, which puts the
            // lowest priority first and then the earliest start. For example, an active session
            // beats a locked one, and the chosen key keeps its suffix.
            if (!loggedOnUsers.ContainsKey(currentUser) && loggedOnUsers.IsNotEmpty())
            {
                currentUser = loggedOnUsers.OrderBy(item => item.Value).First().Key;
            }

            WriteLog("currentUser: " + currentUser);

            using (var db = DatabaseManager.Current.Connect())
            {
                try
                {
                    // Any exception from these Settings queries is swallowed, and the live lookup
                    // below runs instead.
                    var cachedName = db.QueryString("select Value from Settings where Name = 'CurrentUser'");
                    // The non-empty check stops an empty current user from matching an empty
                    // cached value.
                    if (cachedName.IsNotEmpty() && currentUser.EqualsIgnoreCase(cachedName))
                    {
                        var cachedFirstName = db.QueryString("select Value from Settings where Name = 'ADFirstName'");
                        var cachedLastName = db.QueryString("select Value from Settings where Name = 'ADLastName'");
                        var cachedDisplayName = db.QueryString("select Value from Settings where Name = 'ADDisplayName'");
                        WriteLog("Using cached current users: " + cachedName + " - " + cachedFirstName + " - " + cachedLastName + " - " + cachedDisplayName);
                        return new CurrentLoggedOnUser(cachedName, cachedFirstName, cachedLastName, cachedDisplayName);
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // Only names found among live sessions get a directory lookup. A WMI name with no
            // matching session returns with empty names and no error.
            if (loggedOnUsers.ContainsKey(currentUser))
            {
                try
                {
                    var user = loggedOnUsers[currentUser];
                    using (var context = PrincipalContextFactory.Create(ContextType.Domain, user.DomainName))
                    {
                        // If FindByIdentity returns null, the constructor receives null and the
                        // names stay empty without an error.
                        using (var userPrincipal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, user.DomainName + "\\" + user.UserName))
                        {
                            return new CurrentLoggedOnUser(currentUser, userPrincipal, Error.Empty);
                        }
                    }
                }
                catch (Exception exception)
                {
                    var errorMessage = "Failed to get display name for " + currentUser + " on " + Environment.MachineName;
                    WriteLog(errorMessage);
                    WriteLog(exception);
                    // On any lookup failure the user is still returned, with empty names and the
                    // wrapped exception as DisplayNameError.
                    return new CurrentLoggedOnUser(currentUser, null, Error.Create(new Exception(errorMessage, exception)));
                }
            }

            return new CurrentLoggedOnUser(currentUser, null, Error.Empty);
        }

        private Dictionary<string, CurrentUser> GetLoggedOnUsers()
        {
            WriteLog("GetLoggedOnUsers");

            var loggedOnUsers = new Dictionary<string, CurrentUser>(StringComparer.CurrentCultureIgnoreCase);
            var processes = Process.GetProcesses();
            // A session running a LogonUI process is marked as locked.
            var lockedSessionIds = processes.Where(item => item.ProcessName.StartsWithIgnoreCase("LogonUI")).ToHashSet(item => item.SessionId);
            WriteLog("\tlockedSessionIds {0}", lockedSessionIds.Count);

            var sessions = GetSessions().ToList();
            var wmiSessions = GetWmiSessions();
            WriteLog("\tsessions {0}", sessions.Count);

            foreach (var session in sessions)
            {
                if (session.DomainName.EqualsIgnoreCaseOrdinal("NT AUTHORITY") || session.DomainName.EqualsIgnoreCase("Window Manager"))
                {
                    WriteLog("\tDomainName not user - {0}".FormatWith(session.DomainName));
                    continue;
                }

                // A session with no running process is treated as ended.
                if (!processes.Any(item => item.SessionId == session.SessionId))
                {
                    WriteLog($"\tSession {session.SessionId} is dead");
                    continue;
                }

                if (!wmiSessions.TryGetValue(session.LogonId, out var logon))
                {
                    WriteLog("\tLogonType query returned null with logonId {0}".FormatWith(session.LogonId));
                    continue;
                }

                WriteLog($"\tLogonType={logon.GetValue("LogonType").Reflect().AsInt()}, LogonId={session.LogonId}, StartTime={logon.GetValue("StartTime")}");

                // Keeps only Win32_LogonSession types 2 (interactive) and 10 (remote interactive).
                // Service, network and batch logons are dropped.
                if (logon.GetValue("LogonType").Reflect().AsInt().IsNotOneOf(2, 10))
                {
                    continue;
                }

                var user = new CurrentUser(session, logon, lockedSessionIds.Contains(session.SessionId));
                loggedOnUsers[user.Name] = user;
            }

            return loggedOnUsers;
        }

        private IReadOnlyDictionary<long, DataRow> GetWmiSessions()
        {
            // The LogonId is read as a long so it matches Session.LogonId, which is built from the
            // LSA LUID.
            return Wmi.Query("select * from Win32_LogonSession").ToDictionary(item => item["LogonId"].Reflect().AsLong());
        }

        /// <summary>
        /// Priority is 1 for active, 2 for locked and 3 for disconnected. Sorting puts the lower
        /// value first and the earlier StartTime first within the same priority.
        /// </summary>
        private sealed class CurrentUser : IComparable<CurrentUser>
        {
            public readonly string DomainName;
            public readonly string Name;
            private readonly int Priority;
            private readonly DateTime StartTime;
            public readonly string UserName;

            public CurrentUser(Session session, DataRow logon, bool isLocked)
            {
                DomainName = session.DomainName;
                UserName = session.UserName;
                Name = "{0}\\{1}".FormatWith(session.DomainName, session.UserName);
                StartTime = logon["StartTime"].Reflect().AsDateTime();
                Priority = 1;

                // The disconnected state wins over locked. The early return skips the locked
                // check, so a name never carries both suffixes.
                if (session.IsDisconnected) 
                {
                    Name += " (disconnected)";
                    Priority = 3;
                    return;
                }

                if (isLocked)
                {
                    Name += " (locked)";
                    Priority = 2;
                }
            }

            public int CompareTo(CurrentUser other)
            {
                if (Priority == other.Priority)
                {
                    return StartTime.CompareTo(other.StartTime);
                }

                // Priorities are 1 to 3, so the difference stays within -2 to 2. For example,
                // active (1) against locked (2) gives -1, and the active user sorts first.
                return Priority - other.Priority;
            }
        }

        /// <summary>
        /// Returns null for session 0, which is never queried, and when the WTS query fails. The
        /// converter must copy the data out, because the buffer is freed right after it runs.
        /// </summary>
        public static object GetSessionData(uint sessionId, Win32.WTS_INFO_CLASS wtsField, Func<IntPtr, object> converter)
        {
            if (sessionId <= 0)
            {
                return null;
            }

            if (!Win32.WTSQuerySessionInformation(Win32.WTS_CURRENT_SERVER_HANDLE, sessionId, wtsField, out var ptr, out _))
            {
                return null;
            }

            var value = converter(ptr);
            Win32.WTSFreeMemory(ptr);
           
            return value;
        }

        private IEnumerable<Session> GetSessions()
        {
            WriteLog("GetSessions");
            var sessions = new List<Session>();
            var wtsSessions = GetWTSSessions();

            if (Win32.LsaEnumerateLogonSessions(out var count, out var ptr) == Win32.NtStatus.Success)
            {
                WriteLog("\tEnumerate sessions - count={0}".FormatWith(count));
                var iter = ptr;
                
                for (ulong index = 0; index < count; index++)
                {
                    var pBuf = new IntPtr();

                    if (Win32.LsaGetLogonSessionData(iter, ref pBuf) == Win32.NtStatus.Success)
                    {
                        var sessionData = (Win32.SECURITY_LOGON_SESSION_DATA)Marshal.PtrToStructure(pBuf, typeof(Win32.SECURITY_LOGON_SESSION_DATA));
                        // The structure is marshalled into a managed copy first, so the LSA buffer
                        // can be freed at once.
                        Win32.LsaFreeReturnBuffer(pBuf);
                        WriteLog("\tSession Data - SessionId={2} LoginDomain='{0}' UserName='{1}'".FormatWith(sessionData.LoginDomain.Buffer, sessionData.Username.Buffer, sessionData.Session));

                        if (wtsSessions.ContainsKey(sessionData.Session) && wtsSessions[sessionData.Session].EqualsIgnoreCaseInvariant("{0}\\{1}".FormatWith(sessionData.LoginDomain.Buffer, sessionData.Username.Buffer)))
                        {
                            // A null result, from session 0 or a failed query, maps to WTSDown.
                            // That state is then rejected by the Active/Disconnected check.
                            var state = (Win32.WTS_CONNECTSTATE_CLASS)(GetSessionData(sessionData.Session, Win32.WTS_INFO_CLASS.WTSConnectState, item => Marshal.ReadInt32(item)) ?? Win32.WTS_CONNECTSTATE_CLASS.WTSDown);

                            WriteLog("\tSession Data - WTSConnectState={0}, PSid={1}".FormatWith(state, sessionData.PSiD));

                            if (sessionData.PSiD != IntPtr.Zero && state.IsOneOf(Win32.WTS_CONNECTSTATE_CLASS.WTSActive, Win32.WTS_CONNECTSTATE_CLASS.WTSDisconnected))
                            {
                                sessions.Add(new Session(sessionData, state == Win32.WTS_CONNECTSTATE_CLASS.WTSDisconnected));
                            }
                        }
                    }
                    
                    // The LSA result is an array of LUIDs. The pointer advances even when the data
                    // call fails, so later entries stay aligned.
                    iter += Marshal.SizeOf(typeof(Win32.LUID));
                }

                // Frees the LUID array itself, after every element has been read.
                Win32.LsaFreeReturnBuffer(ptr);
            }

            return sessions;
        }

        private Dictionary<uint, string> GetWTSSessions()
        {
            WriteLog("GetWTSSessions");
            var sessions = new Dictionary<uint, string>();

            var dataSize = Marshal.SizeOf(typeof(Win32.WTS_SESSION_INFO));

            if (Win32.WTSEnumerateSessions(out var pSessionInfo, out var sessionCount))
            {
                WriteLog("\tEnumerate WTSSessions - count={0}".FormatWith(sessionCount));
                var iter = pSessionInfo;

                for (ulong index = 0; index < sessionCount; index++)
                {
                    var sessionInfo = (Win32.WTS_SESSION_INFO)Marshal.PtrToStructure(iter, typeof(Win32.WTS_SESSION_INFO));
                    // Steps to the next WTS_SESSION_INFO entry by the marshalled struct size.
                    iter += dataSize;

                    var name = GetSessionData(sessionInfo.SessionId, Win32.WTS_INFO_CLASS.WTSUserName, item => Marshal.PtrToStringUni(item)) as string;
                    var domain = GetSessionData(sessionInfo.SessionId, Win32.WTS_INFO_CLASS.WTSDomainName, item => Marshal.PtrToStringUni(item)) as string;

                    WriteLog("\tSession Data sessionId={2} domainName='{0}' username='{1}'".FormatWith(domain, name, sessionInfo.SessionId));

                    if (name.IsEmpty() && domain.IsEmpty())
                    {
                        continue;
                    }

                    // For example, domain "CORP" and name "bob" give "CORP\bob", while an empty
                    // domain gives just "bob".
                    sessions[sessionInfo.SessionId] = domain.IsEmpty() ? name : "{0}\\{1}".FormatWith(domain, name);
                }

                Win32.WTSFreeMemory(pSessionInfo);
            }

            return sessions;
        }

        private sealed class Session
        {
            public readonly string DomainName;
            public readonly bool IsDisconnected;
            public readonly long LogonId;
            public readonly int SessionId;
            public readonly string UserName;

            public Session(Win32.SECURITY_LOGON_SESSION_DATA data, bool isDisconnected)
            {
                // Joins the two LUID halves into one 64-bit id. For example, high 1 and low 5 give
                // 4294967301, which is the form looked up in GetWmiSessions.
                LogonId = data.LoginID.lowPart + ((long)data.LoginID.highPart << 32);
                SessionId = data.Session.AsInt();
                UserName = data.Username.Buffer;
                DomainName = data.LoginDomain.Buffer;
                IsDisconnected = isDisconnected;
            }
        }

        /// <summary>
        /// ScanLocalGroups must run before ScanLocalGroupMembers, because it fills _allGroups, the
        /// only source of groups whose members are read.
        /// </summary>
        public override void Scan()
        {
            Schema();
            ScanLocalUsers();
            ScanLocalGroups();
            ScanLocalGroupMembers();
            ScanCurrentUser();
        }

        private void ScanCurrentUser()
        {
            var currentUser = GetCurrentUser();

            using (var db = DatabaseManager.Current.Connect())
            {
                // Writes one row per scan with the cached or freshly resolved user.
                db.Insert("CurrentUser", "CurrentUser, ADFirstName, ADLastName, ADDisplayName, ADDisplayNameError", currentUser.UserName, currentUser.FirstName, currentUser.LastName, currentUser.DisplayName, currentUser.DisplayNameError);
            }
        }

        /// <summary>
        /// Maps a group's WMI path to its name. Only groups inserted during this run are added, so
        /// groups already in the table get no member scan.
        /// </summary>
        private readonly Dictionary<string, string> _allGroups = new Dictionary<string, string>();

        private void ScanLocalGroupMembers()
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                foreach (var pair in _allGroups)
                {
                    // The path is escaped before it goes into the WQL string literal.
                    foreach (var row in Wmi.Query("select * from Win32_GroupUser where GroupComponent = '{0}'".FormatWith(Wmi.Escape(pair.Key))))
                    {
                        // For a PartComponent ending in .Domain="HOST",Name="bob", group 1 is
                        // "HOST" and group 2 is "bob". Rows that don't match are ignored.
                        var match = Regex.Match(row["PartComponent"].AsString(), "\\.Domain=\"(.+)\",Name=\"(.+)\"");
                        if (match.Success)
                        {
                            var domain = match.Groups[1].Value;
                            var name = match.Groups[2].Value;
                            // A member counts as local when its domain equals the machine name,
                            // ignoring case.
                            var isLocal = domain.EqualsIgnoreCaseOrdinal(Environment.MachineName);
                            // Skips a group, user and domain triple that is already stored.
                            if (!db.QueryBoolean("select 1 from LocalGroupMembers where GroupName = @0 and UserName = @1 and UserDomain = @2", pair.Value, name, domain))
                            {
                                db.Insert("LocalGroupMembers", "GroupName, UserDomain, UserName, IsLocal", pair.Value, domain, name, isLocal);
                            }
                        }
                    }
                }
            }
        }

        private void ScanLocalGroups()
        {
            // WMI reports local groups under the machine name as their domain, so this filter
            // excludes domain groups.
            foreach (var row in Wmi.Query("select * from Win32_Group where domain = '{0}'".FormatWith(Environment.MachineName)))
            {
                using (var db = DatabaseManager.Current.Connect())
                {
                    if (!db.QueryBoolean("select 1 from LocalGroups where GroupName = @0", row["Name"]))
                    {
                        db.Insert("LocalGroups", "GroupName, Description, SID", row["Name"].AsString(), row["Description"].AsString(), row["SID"].AsString());
                        // The "wmi-path" value later becomes the GroupComponent filter in
                        // ScanLocalGroupMembers.
                        _allGroups[row["wmi-path"].AsString()] = row["Name"].AsString();
                    }
                }
            }
        }

        private static void ScanLocalUsers()
        {
            // As with groups, filtering by the machine name keeps only local accounts. A user name
            // already in the table is not inserted again.
            foreach (var row in Wmi.Query("select * from Win32_UserAccount where domain = '{0}'".FormatWith(Environment.MachineName)))
            {
                using (var db = DatabaseManager.Current.Connect())
                {
                    if (!db.QueryBoolean("select 1 from LocalUsers where UserName = @0", row["Name"]))
                    {
                        db.Insert("LocalUsers", "UserName, Description, IsDisabled, SID", row["Name"].AsString(), row["Description"].AsString(), row["Disabled"].AsString(), row["SID"].AsString());
                    }
                }
            }
        }

        private static void Schema()
        {
            using (var db = DatabaseManager.Current.Connect())
            {
                // Each table has plain named columns. The insert methods below rely on exactly
                // these column names.
                db.Schema.CreateTable("LocalGroups", columnNames: "GroupName", "Description", "SID");
                db.Schema.CreateTable("LocalUsers", columnNames: "UserName", "Description", "IsDisabled", "SID");
                db.Schema.CreateTable("LocalGroupMembers", columnNames: "GroupName", "UserDomain", "UserName", "IsLocal");
                db.Schema.CreateTable("CurrentUser", columnNames: "CurrentUser", "ADFirstName", "ADLastName", "ADDisplayName", "ADDisplayNameError");
            }
        }

        #region Nested type: CurrentLoggedOnUser

        /// <summary>
        /// Holds the chosen user name and their directory names. One constructor builds it from a
        /// directory principal and the other from cached Settings values.
        /// </summary>
        public class CurrentLoggedOnUser
        {
            [NotNull]
            public string DisplayName { get; } = string.Empty;

            public Error DisplayNameError { get; }

            [NotNull]
            public string FirstName { get; } = string.Empty;

            [NotNull]
            public string LastName { get; } = string.Empty;

            [NotNull]
            public string UserName { get; }

            /// <summary>
            /// A null principal leaves the three names at their empty defaults. DisplayNameError is
            /// set either way.
            /// </summary>
            public CurrentLoggedOnUser([NotNull] string username, [CanBeNull] UserPrincipal user, Error displayNameError)
            {
                UserName = username;
                
                if (user != null)
                {
                    FirstName = user.GivenName.AsString();
                    LastName = user.Surname;
                    DisplayName = user.DisplayName;
                }

                DisplayNameError = displayNameError;
            }

            /// <summary>
            /// Used for the Settings cache path, which does no directory lookup, so
            /// DisplayNameError is not set.
            /// </summary>
            internal CurrentLoggedOnUser([NotNull] string username, [NotNull] string firstname, [NotNull] string lastname, [NotNull] string displayname)
            {
                UserName = username;
                FirstName = firstname;
                LastName = lastname;
                DisplayName = displayname;
            }
        }

        #endregion
    }
}
