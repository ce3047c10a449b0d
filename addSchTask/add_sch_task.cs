using System;
using System.Collections;
using System.Reflection;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32.TaskScheduler;

namespace addSchTask
{
    [RunInstaller(true)]
    public class add_sch_task : Installer
    {
        private System.ComponentModel.IContainer components;

        public add_sch_task()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // initialize variables
            bool _install = true;
            // Must match the one in _Unregister, or the removal will miss the task.
            string _task_name = "wt_ipagent";
            // ipagent.exe is expected in the same folder as this installer assembly; the task
            // action path is built from it.
            string _service_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // identify existing tasks
            TaskService _ts = new TaskService();

            // run-through all tasks
            foreach (Microsoft.Win32.TaskScheduler.Task i_task in _ts.RootFolder.Tasks)
            {
                // identify agent task
                if (i_task.Name == _task_name)
                {
                    // disable the creation of a new task
                    _install = false;
                }
            }

            // create a new task
            if (_install)
            {
                // create a schedule start trigger
                DailyTrigger _trigger = new DailyTrigger(1);

                // task repeats itself every minute
                _trigger.Repetition.Interval = TimeSpan.FromMinutes(1);

                // task repeats itself for a period of 24 Hours
                _trigger.Repetition.Duration = TimeSpan.FromHours(24);

                // task starts again each day
                _trigger.DaysInterval = 1;

                // task initialization
                TaskDefinition _task_definition = _ts.NewTask();

                // task executed by SYSTEM user account
                _task_definition.Principal.UserId = "SYSTEM";

                // add task trigger
                _task_definition.Triggers.Add(_trigger);

                // task information and description
                _task_definition.RegistrationInfo.Description = "CalriVo Cloud dynamic IP identifier";

                // task execution path
                _task_definition.Actions.Add(new ExecAction(_service_path + "\\ipagent.exe", null, null));

                // add new task
                _ts.RootFolder.RegisterTaskDefinition(_task_name, _task_definition);
            }

            // release the task scheduler connection
            _ts.Dispose();
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            // Does nothing when the task was never registered, so rollback is harmless after an
            // early failure.
            _Unregister();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            _Unregister();
        }

        private void _Unregister()
        {
            string _task_name = "wt_ipagent";
            TaskService _ts = new TaskService();

            // Only the root task folder is searched, the same folder Install registers into.
            foreach (Microsoft.Win32.TaskScheduler.Task i_task in _ts.RootFolder.Tasks)
            {
                if (i_task.Name == _task_name)
                {
                    try
                    {
                        // Any failure to delete is ignored so that uninstall or rollback still
                        // completes.
                        _ts.RootFolder.DeleteTask(_task_name, true);
                    }
                    catch (Exception)
                    { }
                    // Task names are unique within a folder, so the search stops after the first
                    // match.
                    _ts.Dispose();
                    return;
                }
            }
            _ts.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
