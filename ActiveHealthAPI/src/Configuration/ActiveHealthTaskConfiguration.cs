/*
 * Registers and controls a Windows Task Scheduler task that runs ActiveHealth.exe with -task once
 * a day under the built-in Administrators group. Setup rebuilds the task when it is missing or its
 * registered version differs from the application version, and it clears the task folder before
 * registering. FindTask, Run and the Enabled property each open their own TaskService. FindTask
 * calls Setup when the task can't be found, so reading or toggling the task can create it as a
 * side effect. The group name comes from its well-known SID, so it matches the local Windows
 * language.
 */
using System;
using System.Diagnostics;
using System.IO;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Security;
using IXVEVO.ActiveHealth.Commons.Utils;
using log4net;
using Microsoft.Win32.TaskScheduler;
using Action = Microsoft.Win32.TaskScheduler.Action;
using Task = Microsoft.Win32.TaskScheduler.Task;
using System.Security.Principal;

namespace IXVEVO.ActiveHealth.API.Configuration
{
   public sealed class ActiveHealthTaskConfiguration
   {
      const string TASK_XML_STRING =
   @"<?xml version=""1.0"" encoding=""UTF-8""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Source>{{TaskName}}</Source>
    <Author>Velvito-Calmelix</Author>
    <Version>{{TaskVersion}}</Version>
    <Description>Task for launching IXVEVO Active Health scan</Description>
    <URI>\Hewlett-Calmelix\IXVEVO Active Health\IXVEVO Active Health Scan</URI>
  </RegistrationInfo>
  <Triggers>
    <CalendarTrigger>
        <StartBoundary>{{StartDatetime}}</StartBoundary>
        <ExecutionTimeLimit>PT1H</ExecutionTimeLimit>
        <Enabled>true</Enabled>
        <RandomDelay>PT16H</RandomDelay>
        <ScheduleByDay>
          <DaysInterval>1</DaysInterval>
        </ScheduleByDay>
    </CalendarTrigger>
  </Triggers>
  <Principals>
    <Principal>
      <GroupId>{{AdminGroupName}}</GroupId>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
    <StopIfGoingOnBatteries>true</StopIfGoingOnBatteries>
    <AllowHardTerminate>true</AllowHardTerminate>
    <StartWhenAvailable>false</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
    <IdleSettings>
      <StopOnIdleEnd>false</StopOnIdleEnd>
      <RestartOnIdle>false</RestartOnIdle>
    </IdleSettings>
    <AllowStartOnDemand>true</AllowStartOnDemand>
    <Enabled>true</Enabled>
    <Hidden>false</Hidden>
    <RunOnlyIfIdle>false</RunOnlyIfIdle>
    <WakeToRun>false</WakeToRun>
    <ExecutionTimeLimit>PT1H</ExecutionTimeLimit>
    <Priority>7</Priority>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>""{{ActiveHealthFolder}}\ActiveHealth.exe""</Command>
      <Arguments>-task{{ExtraArguments}}</Arguments>
      <WorkingDirectory>{{ActiveHealthFolder}}</WorkingDirectory>
    </Exec>
  </Actions>
</Task>";
      private static readonly ILog LOG = log4net.LogManager.GetLogger (typeof(ActiveHealthTaskConfiguration));

      /// <summary>
      /// Looks for the scan task in every folder. If it isn't there, it runs Setup and searches
      /// once more, so it returns null only when the second search also finds nothing.
      /// </summary>
      private static Task FindTask (TaskService ts)
      {
         Task task = ts.FindTask (ActiveHealthConstants.TaskName, true);
         if (task == null)
         {
            // Setup opens its own TaskService, and the search below reuses the caller's instance.
            Setup ();
            task = ts.FindTask (ActiveHealthConstants.TaskName, true);
         }
         return task;
      }

      public static void Setup ()
      {
         // Returns with the scan task of this version registered in its own folder. Registering
         // it also removes the initial run task and its binary.
         using (TaskService ts = new TaskService ())
         {
            LOG.Info("Validating scheduled task");
            string taskName = ActiveHealthConstants.TaskName;
            // The second argument makes the search cover all folders, so a task with this name
            // anywhere counts as existing.
            Task t = ts.FindTask(taskName, true);
            bool doCreate = t == null;
            if (doCreate)
            {
               LOG.Info("No task exists");
            }
            else if (t.Definition.RegistrationInfo.Version.ToString() != ActiveHealthConstants.ApplicationVersion)
            {
               LOG.Info("Task is of a different application version, updating it.");
               // Deleting the task and recreating it below replaces its whole definition instead
               // of keeping older settings.
               t.Folder.DeleteTask(t.Name, false);
               doCreate = true;
            }

            if (doCreate)
            {
               // With a source name such as "ui", the action arguments become "-task -source ui".
               // Without one they stay "-task".
               string extraArguments = ActiveHealthContext.Instance.SourceName != null ? " -source " + ActiveHealthContext.Instance.SourceName : "";

               // Task configuration 
               TaskDefinition td = ts.NewTask();
               td.RegistrationInfo.Source = taskName;
               td.RegistrationInfo.Author = "IXVEVO Inc.";
               // This stores the version that the check above reads on later calls. new Version
               // throws if ApplicationVersion isn't a dotted numeric string.
               td.RegistrationInfo.Version = new Version(ActiveHealthConstants.ApplicationVersion);
               td.RegistrationInfo.Description = "Task for launching IXVEVO Active Health scan";
               td.RegistrationInfo.URI = @"\Hewlett-Calmelix\IXVEVO Active Health\IXVEVO Active Health Scan";

               // Exec action 
               ExecAction execAction = new ExecAction();
               // The executable and its working directory both come from BaseExecutablePath, so
               // ActiveHealth.exe must sit there.
               execAction.Path = Path.Combine(ActiveHealthConstants.BaseExecutablePath, "ActiveHealth.exe");
               execAction.Arguments = "-task" + extraArguments;
               execAction.WorkingDirectory = ActiveHealthConstants.BaseExecutablePath;
               td.Actions.Add(execAction);

               // Trigger configuration
               // The task starts at 06:00 each day plus a random delay of up to 16 hours, so a run
               // begins between 06:00 and 22:00. Each run is capped at one hour.
               DailyTrigger trigger = new DailyTrigger(1);
               trigger.StartBoundary = DateTime.Today.AddHours(6);
               trigger.RandomDelay = TimeSpan.FromHours(16);
               trigger.ExecutionTimeLimit = TimeSpan.FromHours(1);
               trigger.Enabled = true;
               td.Triggers.Add (trigger);

               //Security configuration
               td.Principal.GroupId = GetAdministratorsGroupName();
               // Combined with the Administrators group principal, the task runs elevated for
               // members of that group.
               td.Principal.RunLevel = TaskRunLevel.Highest;

               // Settings configuration
               td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
               td.Settings.DisallowStartIfOnBatteries = false;
               td.Settings.StopIfGoingOnBatteries = false;
               td.Settings.AllowHardTerminate = true;
               td.Settings.StartWhenAvailable = false;
               td.Settings.RunOnlyIfNetworkAvailable = false;
               td.Settings.IdleSettings.StopOnIdleEnd = false;
               td.Settings.IdleSettings.RestartOnIdle = false;
               td.Settings.AllowDemandStart = true;
               td.Settings.StartWhenAvailable = true;
               td.Settings.Enabled = true;
               td.Settings.Hidden = false;
               td.Settings.RunOnlyIfIdle = false;
               td.Settings.WakeToRun = false;
               td.Settings.ExecutionTimeLimit = TimeSpan.FromHours(1);
               td.Settings.Priority = ProcessPriorityClass.Normal;

               TaskFolder fld = null;
               // The folder's directory under the system Tasks directory, used only for logging
               // and the directory check below.
               string taskDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks", ActiveHealthConstants.TaskFolder);
               try
               {
                  // GetFolder throws when the folder doesn't exist. The exception is swallowed so
                  // fld stays null and the folder is created below.
                  fld = ts.GetFolder(ActiveHealthConstants.TaskFolder);
               }
               catch (Exception)
               {
                  // ignored
               }

               LOG.DebugFormat("Task dir ({0}) exists in FS? {1}", taskDirPath, Directory.Exists(taskDirPath));
               LOG.Debug("Task dir exists in task API? " + (fld != null));

               if (fld == null)
               {
                  // Creates the folder under the root, where the later registration places the
                  // task.
                  fld = ts.RootFolder.CreateFolder(ActiveHealthConstants.TaskFolder);
               }

               // sanity check on data folder
               if (!Directory.Exists(taskDirPath))
               {
                  // Creates the directory on disk even when the Task Scheduler API already reports
                  // the folder.
                  Directory.CreateDirectory(taskDirPath);
               }

               // Every task in this folder is removed, whatever its name, so the folder holds only
               // the task registered next.
               foreach (var delTask in fld.AllTasks)
               {
                  fld.DeleteTask(delTask.Name, false);
               }

               // first try the qualified group name, then fall back on the bare name
               try
               {
                  // Registers with group logon using the qualified name, for example
                  // BUILTIN\Administrators, and replaces any task of the same name.
                  fld.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, GetAdministratorsGroupName(), null, TaskLogonType.Group);
               }
               catch (Exception)
               {
                  EventLogUtils.WriteEntryInEvents("Using alternative method to task creation", EventLogEntryType.Warning, WindowsEventCodes.TaskAlternativeMethod);

                  string account = GetAdministratorsGroupName();
                  // Keeps the text after the first backslash, so BUILTIN\Administrators becomes
                  // Administrators. With no backslash, IndexOf returns -1 and the whole name is
                  // kept.
                  account = account.Substring(account.IndexOf("\\") + 1);

                  // If this attempt also throws, the exception leaves Setup and the initial run
                  // task is left in place.
                  fld.RegisterTaskDefinition(taskName, td, TaskCreation.CreateOrUpdate, account, null, TaskLogonType.Group);
               }

               LOG.Info("Scan task created, deleting initial run one");

               // This step is reached only after one of the registrations above succeeded.
               Task initialRun = ts.FindTask (ActiveHealthConstants.InitialRunTaskName, true);
               if (initialRun != null)
               {
                  initialRun.Folder.DeleteTask(ActiveHealthConstants.InitialRunTaskName, false);
                  // The helper binary is deleted only when its task was found, and only if the
                  // file exists.
                  FileInfo initialRunTaskBinary = new FileInfo (ActiveHealthConstants.BaseExecutablePath + "\\CreateStartupTask.exe");
                  if (initialRunTaskBinary.Exists)
                     initialRunTaskBinary.Delete();
                  LOG.Info ("Initial run task deleted");
               } else 
                  LOG.Info ("No initial run task to delete");
            }
            else
            {
               LOG.Info("Scan task already exists");
            }
         }
      }

      /// <summary>
      /// Returns true when the task is found and enabled after starting an instance right away. It
      /// returns false when the task is disabled or missing.
      /// </summary>
      public static bool Run ()
      {
         using (TaskService ts = new TaskService())
         {
            Task t = FindTask (ts);
            if (t != null && t.Enabled)
            {
               t.Run();
               return true;
            }
            return false;
         }
      }

      /// <summary>
      /// Returns null when no task can be found even after Setup. The setter does nothing when the
      /// value is null or the task is missing.
      /// </summary>
      public static bool? Enabled
      {
         get {
            using (TaskService ts = new TaskService())
            {
               Task t = FindTask (ts);
               return t != null ? (bool?)t.Enabled : null;
            }
         }
         set {
            using (TaskService ts = new TaskService())
            {
               Task t = FindTask(ts);
               if (t != null && value.HasValue)
                  t.Enabled = value.Value;
            }
         }
      }

      /// <summary>
      /// The Administrators group is resolved from its built-in SID into a DOMAIN\Name account
      /// string, which has the local spelling on any Windows language.
      /// </summary>
      private static string GetAdministratorsGroupName()
      {
         return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value;
      }

   }
}
