using System;

using System.Data ;
using Salary.Common.Context ;


namespace Salary.Feedback.DataAccess
{
	public interface IObjectMatch
	{
		/// <summary>
		/// 表匹配方案存储字段。
		/// </summary>
		string[] MatchCols{get;}
		/// <summary>
		/// 方案名称。
		/// </summary>
		string MatchName{get;}
		/// <summary>
		/// Match and SelfMatch take the same context and three tables, and both return a DataSet.
		/// </summary>
		DataSet Match(Context context,DataTable EmpData,DataTable DeptData,DataTable SecTable);
		DataSet SelfMatch(Context context,DataTable EmpData,DataTable DeptData,DataTable SecTable);
		/// <summary>
		/// 设置后台任务号。
		/// </summary>
		/// <param name="taskid"></param>
		void SetBackgroundTaskID(Guid taskid);
	}
}
