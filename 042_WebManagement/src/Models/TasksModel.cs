/*
 * Picks the TaskName values that TaskNameUtil.IsAssignmentTask accepts and joins their integer
 * values with commas, for example "1,4". It returns an empty string when none qualify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ralsalia.Common.SerializedObjects;

namespace Web.Management.Models
{
  public class TasksModel
  {
    public IList<TaskName> GetAssignmentTasks()
    {
      return Enum.GetValues(typeof (TaskName)).Cast<TaskName>().Where(v => TaskNameUtil.IsAssignmentTask(v)).ToList();
    }

    public string AssignmentTasksString()
    {
      var assignmentTasks = GetAssignmentTasks();
      var result = new StringBuilder();
      // The comma is skipped after the last item.
      for (int i = 0; i < assignmentTasks.Count; ++i)
      {
        result.Append((int)assignmentTasks[i]);
        if (i + 1 != assignmentTasks.Count)
        {
          result.Append(",");
        }
      }
      return result.ToString();
    }
  }
}
