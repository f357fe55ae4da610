/*
 * Handles a delete feedback node. SetFrameNode must be called before Receive, because Receive
 * reads the object name through the stored frame node row. Receive lowercases that name and
 * returns null for every name. writeDb expresses a delete as an end-dating update. It loads the
 * received XML into a new temporary table through DBImporter and joins each table of the node's
 * feedback items to it on the comma-separated key columns. It then sets end_date and disable_date
 * from the temporary table's bgn_date inside one update. IsExtTab checks a table name against
 * ExtProperty.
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
	///   删除
	/// 注意:没有删除修改自动生成的历史数据和版本数据
	/// </summary>
	public class FeedbackNodeDeleteReceiver:ICommandCaller,Salary.Feedback.FeedbackNodeReceiver
	{
		private FeedbackFrame.FeedbackNodeRow framenode;
		private DataSet matchedObject ;
		public FeedbackNodeDeleteReceiver()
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
			// The outer switch groups the three object kinds; any other name goes to default, and
			// the method still returns null.
			switch(name)
			{
				case "employee":
				case "department":
				case "section":
					switch(name)
					{
						case "employee":
							foreach(DataRow dr in receivedata)
							{
							}
							break;
						case "department":
							foreach(DataRow dr in receivedata)
							{
							}
							break;
						case "section":
							foreach(DataRow dr in receivedata)
							{
							}
							break;
					}
					break;
				default:
					break;
			}
			return null;
		}
		/// <summary>
		/// 检测一个表是否是扩展表
		/// </summary>
		/// <param name="tabname"></param>
		/// <returns></returns>
		private bool IsExtTab(Context context,string tabname)
		{
			bool res = false;
			// Only names with the ext_ prefix are looked up, with the prefix stripped, so
			// "ext_bonus" is searched as ext_name "bonus". A name without the prefix returns false
			// without any query.
			if( tabname.StartsWith("ext_") )
			{
				context.ExecuteReader(string.Format("select * from ExtProperty where ext_name = {0}",context.db.DBString(tabname.Substring("ext_".Length))));
				if( context.Reader.Read() )
					res = true;
				// The shared reader on context is closed whether or not a row was found, before
				// the result is returned.
				context.Reader.Close();
			}
			return res;
		}

		private void writeDb(string keys,string object_name,FeedbackFrame.FeedbackNodeRow framenode,Context context,RuntimeInfo info,XmlNode receivexml)
		{
			// Import creates the temporary table, fills it from receivexml and writes it in
			// context's transaction; tableName is set inside Import, so it is read only
			// afterwards.
			DBImporter imp = new DBImporter(context,receivexml);
			imp.Import();
			string tempTable = imp.tableName;
			#region 关系子句
			TableClause  tc = new TableClause();
			foreach(FeedbackFrame.FeedbackItemRow item in framenode.GetFeedbackItemRows())
			{
				tc.AddTable(item.Name);
			}
			WhereBuilder wb = new WhereBuilder();
			foreach(Salary.Common.Field.DataTable dt in tc.FromTables)
			{
				// Every key is added for every table in the clause. With keys "dept_id,sec_id",
				// table section and temp table T, this adds section.dept_id=T.dept_id and
				// section.sec_id=T.sec_id.
				foreach(string str in keys.Split(','))
				{
					wb.AddAnd(dt.TableName+"."+str+"="+tempTable +"." + str);
				}                                       
			}
			// The join is further restricted by the relation, time and version SQL that the table
			// clause builds for the context's time scope.
			wb.AddAnd(tc.BuildRelationSql());
			wb.AddAnd(tc.BuildTimeSql(new TimeScope(context),context));
			wb.AddAnd(tc.BuildVersionSql(new TimeScope(context),context));
			string relation_where =  wb.ToString();
			#endregion
			//根据关系子句建立一个删除语句
			Update update = new Update(context,new EtypeCollection());
			UpdateCommand uc = new UpdateCommand(this,"更新"+object_name+"数据",new TimeScope(context),update);
			uc.AddExtTable(tempTable);
			uc.Where = new Expression(relation_where);
			// Matching rows are closed rather than removed: end_date and disable_date both take
			// the incoming row's bgn_date.
			uc.Set(new DataField("end_date",""),new Expression(tempTable+".bgn_date"));
			uc.Set(new DataField("disable_date",""),new Expression(tempTable+".bgn_date"));
			try
			{
				// BeginUpdate, Execute and EndUpdate run in this order. On any exception
				// CancelUpdate is called, and the error is rethrown with an empty message and the
				// cause as InnerException.
				update.BeginUpdate();
				uc.Execute();
				update.EndUpdate();
			}
			catch(Exception    e)
			{
				update.CancelUpdate();
				throw  new Exception("",e);
			}
		}
		#region ICommandCaller 成员
		/// <summary>
		/// The ICommandCaller members return fixed values: an empty description, style OBJDefObj,
		/// ID 0 and no execution-info container.
		/// </summary>
		public string CallerDescription
		{
			get
			{
				return "";
			}
		}

		public Salary.DataAccess.ICommandCallerStyle CallerStyle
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
