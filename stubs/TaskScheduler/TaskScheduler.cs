// Stand-in for the Windows Task Scheduler service, which this wrapper library drives off Windows
// instead: each registered task is a small text file named after it in the folder Tasks under the
// common application data folder, holding its description, user, triggers and action paths.
// Only the members that add_sch_task.cs calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        // The files hold no open connection, so there is nothing to release.
        public void Dispose()
        {
        }

        public TaskFolder RootFolder
        {
            get { return new TaskFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tasks")); }
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }
    }

    public class TaskFolder
    {
        private readonly string folder;

        internal TaskFolder(string folder)
        {
            this.folder = folder;
        }

        public IEnumerable<Task> Tasks
        {
            get
            {
                if (!Directory.Exists(folder))
                    return new Task[0];
                return Directory.GetFiles(folder).Select(file => new Task(Path.GetFileName(file))).ToArray();
            }
        }

        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            var lines = new List<string>
            {
                "Description: " + definition.RegistrationInfo.Description,
                "UserId: " + definition.Principal.UserId
            };
            foreach (DailyTrigger trigger in definition.Triggers)
                lines.Add("DailyTrigger: DaysInterval " + trigger.DaysInterval + ", Repetition.Interval " +
                    trigger.Repetition.Interval + ", Repetition.Duration " + trigger.Repetition.Duration);
            foreach (ExecAction action in definition.Actions)
                lines.Add("ExecAction: " + action.Path);

            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, path), lines);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            string file = Path.Combine(folder, name);
            if (File.Exists(file))
                File.Delete(file);
            else if (exceptionOnNotExists)
                throw new FileNotFoundException("The task does not exist.", name);
        }
    }

    public class Task
    {
        internal Task(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class TaskDefinition
    {
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public List<DailyTrigger> Triggers { get; } = new List<DailyTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class DailyTrigger
    {
        public DailyTrigger(int daysInterval)
        {
            DaysInterval = daysInterval;
        }

        public int DaysInterval { get; set; }
        public RepetitionPattern Repetition { get; } = new RepetitionPattern();
    }

    public class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public class ExecAction
    {
        // The arguments and working directory are not kept: the task file holds the action path only.
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }
}
