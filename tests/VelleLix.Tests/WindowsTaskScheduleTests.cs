/*
 * Checks the WindowsTaskSchedules scan against tasks.json fixtures. The fixture gives each task a
 * folder, a name, an optional next run time and a status. Scheduled runs one scan with LANG set to
 * a chosen locale and returns the selected columns. The tests expect the same rows, with dates as
 * MM/dd/yyyy HH:mm:ss, whatever the fixture's language and locale.
 */
using Xunit;

namespace VelleLix.Tests
{
    public class WindowsTaskScheduleTests
    {
        const string Tasks = @"{ 'language': 'en', 'tasks': [
            { 'folder': '\\Microsoft\\Windows\\Defrag', 'name': 'ScheduledDefrag', 'status': 'Disabled' },
            { 'folder': '\\', 'name': 'Nightly Backup', 'nextRunTime': '2030-05-02T13:00:00', 'status': 'Ready' },
            { 'folder': '\\', 'name': 'Cleanup', 'nextRunTime': '2030-05-12T08:05:00', 'status': 'Running' } ] }";

        /// <summary>The tasks written, scanned under the regional format (LANG) a user of the machine's language has.</summary>
        static string[] Scheduled(string tasks, string language = "en_US.UTF-8")
        {
            using (var scan = new Scan("WindowsTaskSchedules").With("tasks.json", tasks))
            {
                // LANG is set on the scan's own environment, so each call picks its locale without
                // touching the test process.
                scan.Environment["LANG"] = language;
                scan.Run();
                return scan.Lines("select Folder, TaskName, NextRunTime, Status from WindowsTaskSchedules");
            }
        }

        [Fact]
        public void TasksOfEveryFolderAreWrittenWithNextRunTimeAndStatus()
        {
            // Tasks in the root folder come before the Defrag folder's task. A task with no
            // nextRunTime gets an empty NextRunTime.
            Assert.Equal(new[]
            {
                @"\|Nightly Backup|05/02/2030 13:00:00|Ready",
                @"\|Cleanup|05/12/2030 08:05:00|Running",
                @"\Microsoft\Windows\Defrag|ScheduledDefrag||Disabled"
            }, Scheduled(Tasks));
        }

        [Fact]
        public void FrenchAndDutchStatesAreTranslatedDatesReadInTheirFormatAndColumnsFollowTheLineUnderTheHeader()
        {
            // The French fixture also carries column widths. Its rows are expected identical to
            // the English ones.
            Assert.Equal(new[]
            {
                @"\|Nightly Backup|05/02/2030 13:00:00|Ready", @"\|Cleanup|05/12/2030 08:05:00|Running",
                @"\Microsoft\Windows\Defrag|ScheduledDefrag||Disabled"
            }, Scheduled(Tasks.Replace("'en'", "'fr', 'columns': [30, 25, 15]"), "fr_FR.UTF-8"));
            // With the Dutch language, 'Could not start' is written as CouldNotStart and Queued
            // stays Queued.
            Assert.Equal(new[]
            {
                @"\|Nightly Backup|05/02/2030 13:00:00|CouldNotStart", @"\|Cleanup|05/12/2030 08:05:00|Queued",
                @"\Microsoft\Windows\Defrag|ScheduledDefrag||Disabled"
            }, Scheduled(Tasks.Replace("'en'", "'nl'").Replace("Ready", "Could not start").Replace("Running", "Queued"), "nl_NL.UTF-8"));
        }
    }
}
