/*
 * Handles a full feedback node by mapping the object name to target tables and key columns.
 * Employee maps to employeefix and employeeunfix keyed by emp_id, and department maps to
 * departmentfix and departmentunfix keyed by dept_id. Section maps to section keyed by dept_id and
 * sec_id. Receive computes this mapping and returns null for every name; SetFrameNode must come
 * first because Receive reads the stored frame node. writeDb imports the received XML once into a
 * temporary table, then end-dates matching rows in each target table in turn.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

using Salary.Common.Context;
using Salary.Common.DataSqlHelper;
using Salary.Common.Time;
using Salary.Common.Etype;
using Salary.Common.Expression;
using Salary.Common.Field;
using Salary.Common.ObjectDef;
using Salary.DataAccess;
using Salary.DataModi;
using Salary.Feedback.DataAccess;

using Fetch.Common;
using Fetch.DatabaseAccess;

namespace Feedback
{
	/// <summary>
	///   FeedbackNodeReceiver
	///   完全
	/// 注意:没有删除修改自动生成的历史数据和版本数据
	/// </summary>
	public class FeedbackNodeFullReceiver:ICommandCaller,Salary.Feedback.FeedbackNodeReceiver
	{
		private FeedbackFrame.FeedbackNodeRow framenode;
		private DataSet matchedObject ;
		public FeedbackNodeFullReceiver()
		{
		}
		public void SetFrameNode(FeedbackFrame.FeedbackNodeRow framenode)
		{
			this.framenode =framenode;
		}
		public XmlNode Receive(Context context,RuntimeInfo  info,DataView receivedata)
		{
			
			string mk = framenode.FeedbackObjectRow.MatchKey;
			string  name = framenode.FeedbackObjectRow.ObjectName.ToLower();
			// Names outside the three cases leave tabs null and keys empty.
			string[] tabs =null;
			string keys = "";
			switch(name)
			{
				case "employee":
					tabs = new string[]{"employeefix" ,"employeeunfix"};
					keys = "emp_id";
					break;
				case "department":
					tabs = new string[]{"departmentfix","departmentunfix"};
					keys = "dept_id";
					break;
				case "section":
					tabs = new string[]{"section"};
					keys = "dept_id,sec_id";
					break;
				default:
					break;
			}
			return null;
		}
		private void writeDb(string keys,string[] targettabs,Context context,RuntimeInfo  info,XmlNode receivexml)
		{
			// A null or empty table list skips everything, including creation of the temporary
			// table.
			if(targettabs!=null &&targettabs.Length>0)
			{
				DBImporter imp = new DBImporter(context,receivexml);
				imp.Import();
				string tempTable = imp.tableName;
				// Each table gets its own Update. If the second table fails, only that update is
				// cancelled, because EndUpdate has already run for the first.
				for(int i=0;i<targettabs.Length ;i++)
				{
					#region 关系查询子句
					TableClause  tc = new TableClause();
					// The target table is named through its key columns, e.g. "section.dept_id,section.sec_id".
					tc.AddTable(targettabs[i]+"."+keys.Replace(",",","+targettabs[i]+"."));
					WhereBuilder wb = new WhereBuilder();
					// One join condition per key: for departmentfix with temp table T this adds
					// departmentfix.dept_id=T.dept_id.
					foreach(string str in keys.Split(','))
					{
						wb.AddAnd(targettabs[i]+"."+str+"="+tempTable +"." + str);
					}
					wb.AddAnd(tc.BuildRelationSql());
					wb.AddAnd(tc.BuildTimeSql(new TimeScope(context),context));
					wb.AddAnd(tc.BuildVersionSql(new TimeScope(context),context));
					string relation_where =  wb.ToString();
					#endregion
					//根据关系子句建立一个删除语句
					Update update =new Update(context,new EtypeCollection());
					UpdateCommand uc = new UpdateCommand(this,"删除"+targettabs[i]+"数据",new TimeScope(context),update);
					uc.AddExtTable(tempTable);
					uc.Where = new Expression(relation_where);
					// End and disable dates are set to the received bgn_date instead of removing
					// the rows.
					uc.Set(new DataField("end_date",""),new Expression(tempTable+".bgn_date"));
					uc.Set(new DataField("disable_date",""),new Expression(tempTable+".bgn_date"));
					try
					{
						update.BeginUpdate();
						uc.Execute();
						update.EndUpdate();
					}
					catch(Exception   e)
					{
						update.CancelUpdate();
						// The wrapping exception carries an empty message; the underlying cause is
						// its InnerException.
						throw new Exception("",e);
					}
				}
			}
		}
		#region ICommandCaller 成员
		/// <summary>
		/// CallerDescription returns null here; the other ICommandCaller members return fixed
		/// values.
		/// </summary>
		public string CallerDescription
		{
			get
			{
				return null;
			}
		}

		public ICommandCallerStyle CallerStyle
		{
			get
			{
				return Salary.DataAccess.ICommandCallerStyle.OBJDefObj;
			}
		}

		public int CallerID
		{
			get
			{
				return 0;
			}
		}
		public System.Xml.XmlElement ExeInfoContainer
		{
			get
			{
				return null;
			}
		}
		#endregion
	}
}
