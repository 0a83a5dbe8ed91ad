/*
 * Sets the status of a task, of a single subtask, or of every subtask of a task, then stamps or
 * clears the completion date and saves each changed record.
 */
using System;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;

namespace MobileCrm.Util
{
    class TaskUtil
    {
        public static void SetStatusForTask(task taskEntity, taskstatus taskStatus, taskstatus completeStatus)
        {
            taskEntity.taskstatusid = taskStatus;
            // The completion date is set only when the new status has the same id as the complete
            // status; any other status, or a null complete status, clears it.
            if (completeStatus != null && taskEntity.taskstatusid.Id == completeStatus.id)
                taskEntity.completiondate = DateTime.Now;
            else
                taskEntity.completiondate = null;
            taskEntity.Save();
        }

        public static void SetStatusForSubtask(subtask subtaskEntity, taskstatus taskStatus, taskstatus completeStatus)
        {
            subtaskEntity.taskstatusid = taskStatus;
            if (completeStatus != null && subtaskEntity.taskstatusid.Id == completeStatus.id)
                subtaskEntity.completiondate = DateTime.Now;
            else
                subtaskEntity.completiondate = null;
            subtaskEntity.Save();
        }

        public static void SetStatusForSubtasks(Guid taskId, taskstatus taskStatus, taskstatus completeStatus, DateTime now)
        {
            var oFetch = new Data.FetchXml.Fetch("subtask");
            oFetch.Entity.AddAttributes();
            oFetch.Entity.Filter.Where("taskid", taskId);

            var subTasks = DynamicRepository.ExecuteFetch<subtask>(oFetch).ToList();

            // Each subtask of the task gets the same status and, when complete, the same
            // caller-supplied timestamp, and is saved on its own.
            foreach (var subTask in subTasks)
            {
                subTask.taskstatusid = taskStatus;
                if (completeStatus != null && subTask.taskstatusid.Id == completeStatus.id)
                    subTask.completiondate = now;
                else
                    subTask.completiondate = null;

                subTask.Save();
            }
        }
    }
}
