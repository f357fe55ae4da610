/*
 * Runs Feedback.Build as a background task and reports the outcome to BackgroundTaskContainer
 * under the feedback's BtaskId.
 */
using Fetch.Common;
using Salary.Common;
using Salary.DataAccess;
using Salary.Common.Context;
using System;

namespace Salary.Feedback
{
	/// <summary>
	/// 后台任务：建立
	/// </summary>
	public class FeedbackBackgroundBuilder : IBackgroundTask
	{
		public Feedback feedback;
		RuntimeInfo info;
		Context context;

		public FeedbackBackgroundBuilder(Feedback feedback, RuntimeInfo info, Context context)
		{
			this.feedback = feedback;
			this.info = info;
			this.context = context;
		}
		public Guid BackgroundTaskID
		{
			get
			{
				return feedback.BtaskId;
			}
			set
			{
				feedback.BtaskId = value;
			}
		}

		public void Run() 
		{ 
			try 
			{
				feedback.Build(info,context);
				BackgroundTaskContainer.TaskFinished(BackgroundTaskID);
			}
			catch(Exception e) 
			{
				// Any exception from Build is reported wrapped in an exception with an empty
				// message, and is not rethrown.
				BackgroundTaskContainer.TaskException(BackgroundTaskID, new Exception("",e));
			}
		} 
	}
}
