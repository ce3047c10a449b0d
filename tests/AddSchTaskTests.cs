/*
 * Checks the add_sch_task installer by reading the task file that
 * TaskFolder.RegisterTaskDefinition writes off Windows. Each test runs Install on a fresh
 * installer, then Commit, Rollback or Uninstall, and looks at the file wt_ipagent. The constructor
 * and Dispose both delete that file, so every test starts and ends without it.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using addSchTask;
using Microsoft.Win32.TaskScheduler;
using Xunit;

// All addSchTask tests stay in this class: they share the one task wt_ipagent.
public class AddSchTaskTests : IDisposable
{
    // Off Windows the Task Scheduler stand-in keeps each task as a file in this folder.
    readonly string task_file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tasks", "wt_ipagent");
    readonly add_sch_task installer = new add_sch_task { Context = new InstallContext() };
    readonly Hashtable state = new Hashtable();

    public AddSchTaskTests()
    {
        // xUnit builds a new instance for each test, so this removes any task file an earlier run
        // left when it did not reach Dispose.
        Dispose();
    }

    public void Dispose()
    {
        if (File.Exists(task_file))
            File.Delete(task_file);
    }

    [Fact]
    public void Install_registers_wt_ipagent_for_SYSTEM_every_minute_for_24_hours()
    {
        installer.Install(state);
        installer.Commit(state);

        string task = File.ReadAllText(task_file);
        Assert.Contains("UserId: SYSTEM", task);
        // TimeSpan prints one minute as 00:01:00 and one day as 1.00:00:00, which is how
        // RegisterTaskDefinition writes the repetition values.
        Assert.Contains("DaysInterval 1, Repetition.Interval 00:01:00, Repetition.Duration 1.00:00:00", task);
        // This expects ipagent.exe beside the installer assembly, joined with a backslash even off
        // Windows.
        Assert.Contains("ExecAction: " + Path.GetDirectoryName(typeof(add_sch_task).Assembly.Location) + "\\ipagent.exe", task);
    }

    [Fact]
    public void Install_leaves_a_registered_wt_ipagent_as_it_was()
    {
        var service = new TaskService();
        TaskDefinition other = service.NewTask();
        other.Actions.Add(new ExecAction("other.exe", null, null));
        service.RootFolder.RegisterTaskDefinition("wt_ipagent", other);
        // The earlier task has an empty description and user and no trigger, so Install must leave
        // it exactly as it was.
        string before = File.ReadAllText(task_file);

        installer.Install(state);

        Assert.Equal(before, File.ReadAllText(task_file));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Uninstall_or_Rollback_removes_the_task(bool rollback)
    {
        installer.Install(state);
        Assert.True(File.Exists(task_file));

        if (rollback)
            installer.Rollback(state);
        else
            installer.Uninstall(null);

        Assert.False(File.Exists(task_file));
    }
}
