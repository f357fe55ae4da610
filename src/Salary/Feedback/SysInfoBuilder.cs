/*
 * Builds a one-row table: one string column per SysItem row, valued from ApplicationParameter,
 * plus a final column holding the frame's data set name.
 */
using System;
using System.Data;

using Salary.Common.Context;
using Salary.Feedback.DataAccess;


namespace Salary.Feedback
{
	public class SysInfoBuilder
	{
		public static DataTable GetSysInfo(Context context,Salary.Feedback.DataAccess.FeedbackFrame Frame)
		{
			DataTable ret = new DataTable("SysInfo");
			object[] vals = new object[Frame.SysItem.Rows.Count +1];
			for(int i=0; i< vals.Length-1; i++)
			{
				string colName = Frame.SysItem[i].Name; 
				ret.Columns.Add(colName, typeof(string));
				// Quotes are doubled before embedding the name; a missing or non-string value
				// becomes null.
				vals[i] = context.ExecuteScalar(string.Format("select parameter_value from ApplicationParameter where parameter_name = '{0}'",colName == null ? null : colName.Replace("'","''")) ) as string; 
			}
			ret.Columns.Add("格式文件", typeof(string)); 
			vals[vals.Length -1] = Frame.DataSetName;
			ret.Rows.Add(vals);
			return ret; 
		}
	}
}
