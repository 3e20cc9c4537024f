using Xunit;

namespace VelleLix.Tests
{
    public class WindowsTaskScheduleTests
    {
        const string Tasks = @"{ 'language': 'en', 'tasks': [
            { 'folder': '\\Microsoft\\Windows\\Defrag', 'name': 'ScheduledDefrag', 'status': 'Disabled' },
            { 'folder': '\\', 'name': 'Nightly Backup', 'nextRunTime': '2030-05-02T13:00:00', 'status': 'Ready' },
            { 'folder': '\\', 'name': 'Cleanup', 'nextRunTime': '2030-05-12T08:05:00', 'status': 'Running' } ] }";

        const string Columns = "Folder, TaskName, Status";

        static string[] Scheduled(string tasks, string columns = "Folder, TaskName, NextRunTime, Status")
        {
            using (var scan = new Scan("WindowsTaskSchedules").With("tasks.json", tasks))
            {
                scan.Run();
                return scan.Lines("select " + columns + " from WindowsTaskSchedules");
            }
        }

        [Fact]
        public void TasksOfEveryFolderAreWrittenWithNextRunTimeAndStatus()
        {
            Assert.Equal(new[]
            {
                @"\|Nightly Backup|05/02/2030 13:00:00|Ready",
                @"\|Cleanup|05/12/2030 08:05:00|Running",
                @"\Microsoft\Windows\Defrag|ScheduledDefrag||Disabled"
            }, Scheduled(Tasks));
        }

        [Fact]
        public void FrenchAndDutchStatesAreTranslatedAndColumnsFollowTheLineUnderTheHeader()
        {
            Assert.Equal(new[]
            {
                @"\|Nightly Backup|Ready", @"\|Cleanup|Running", @"\Microsoft\Windows\Defrag|ScheduledDefrag|Disabled"
            }, Scheduled(Tasks.Replace("'en'", "'fr', 'columns': [30, 25, 15]"), Columns));
            Assert.Equal(new[] { @"\|Nightly Backup|CouldNotStart", @"\|Cleanup|Queued", @"\Microsoft\Windows\Defrag|ScheduledDefrag|Disabled" },
                Scheduled(Tasks.Replace("'en'", "'nl'").Replace("Ready", "Could not start").Replace("Running", "Queued"), Columns));
        }
    }
}
