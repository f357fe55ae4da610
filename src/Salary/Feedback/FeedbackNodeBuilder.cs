/*
 * Defines a contract for objects that receive a feedback frame node row and build a DataTable from
 * context, runtime info and the last feedback time.
 */
using System;
using System.Data;

using Salary.DataAccess;
using Salary.DataConfig.Mapping;
using Salary.Common.Filter;
using Salary.Common.Context;
using Salary.Feedback.DataAccess;


namespace Salary.Feedback
{
	public interface FeedbackNodeBuilder
	{
		void SetFrameNode(FeedbackFrame.FeedbackNodeRow framenode) ;

		DataTable Build(Context context,RuntimeInfo info,DateTime LastFeedbackTime);
	}
}
