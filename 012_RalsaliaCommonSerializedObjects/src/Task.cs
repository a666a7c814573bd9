/*
 * Keeps the state of one task in a task session, with progress counts, timing and an optional link
 * to a work queue entry. Name and status code are held as single bytes and cast to and from their
 * enums on each access. The end time is nullable internally but exposed as a plain DateTime.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
	/// <summary>
	/// A task belonging to a task session.
	/// </summary>
	public class Task
	{
	    private int id;
	    /// <summary>
	    /// Byte storage means only TaskName values in 0–255 come back unchanged after a set
	    /// followed by a get; the same holds for statusCode.
	    /// </summary>
	    private Byte name;
	    private String status;
	    private Byte statusCode;
	    private String username;
	    private String entity;
	    private int progress;
	    private int total;
	    private long percentage;
	    private DateTime startTime;
	    private DateTime? endTime;
	    private bool obsolete;

	    private long? workQueueId;
	    private WorkQueueEntity workQueueEntity;
        
	    public virtual bool Obsolete
	    {
	        get { return obsolete; }
            set { obsolete = value; }
	    }

	    public virtual TaskId TaskId
	    {
	        // Wraps the stored int in a new TaskId on each read, and the setter keeps only its Id.
	        get { return new TaskId(id); }
            set { id = value.Id; }
	    }
        
	    public virtual TaskName Name
	    {
	        get { return (TaskName)name; }
            set { name = (Byte)value; }
	    }
        
	    public virtual String Status
	    {
	        get { return status; }
            set { status = value; }
	    }

	    public virtual TaskStatusCode StatusCode
	    {
	        get { return (TaskStatusCode)statusCode; }
            set { statusCode = (Byte)value; }
	    }

	    public virtual String User
	    {
	        get { return username; }
            set { username = value; }
	    }

	    public virtual String Entity
	    {
	        get { return entity; }
            set { entity = value; }
	    }

	    public virtual int Progress
	    {
	        get { return progress; }
            set { progress = value; }
	    }

	    public virtual int Total
	    {
	        get { return total; }
            set { total = value; }
	    }

	    public virtual long Percentage
	    {
	        get { return percentage; }
            set { percentage = value; }
	    }

	    public virtual DateTime StartTime
	    {
	        get { return startTime; }
            set { startTime = value; }
	    }
        
	    public virtual DateTime EndTime
	    {
	        // An unset end time reads as DateTime.MinValue, and once a value is assigned through
	        // this setter the field is never null again.
	        get { return endTime ?? DateTime.MinValue; }
            set { endTime = value; }
	    }

	    public virtual long? WorkQueueId
	    {
	        get { return workQueueId; }
            set { workQueueId = value; }
	    }

	    public virtual WorkQueueEntity WorkQueueEntity
	    {
            get { return workQueueEntity; }
	        set { workQueueEntity = value; }
	    }

	    public virtual bool Complete
	    {
	        // Only exactly 100 counts as complete; Progress and Total are not consulted, so 99 or
	        // 101 gives false.
	        get { return percentage == 100; }
	    }

	    public override string ToString()
	    {
	        return String.Format("[id={0}, name={1}, status-code={2}, status={3}, progress={4}%]", id, Name, StatusCode, Status, Percentage);
	    }
	}
}
