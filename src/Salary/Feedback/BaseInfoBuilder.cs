/*
 * Builds an in-memory DataSet of department, section and employee rows for a feedback frame by
 * querying the database for given object IDs. The constructor shapes the three tables from the
 * frame's item lists and prepares one comma-separated select list per level, each lower level also
 * carrying the upper levels' fields. Add runs one query per call over a one-month window and
 * merges the results. When a department or section row a result needs is missing, Add fills it in
 * with an empty status. AddEmp drops employees already loaded and sends the rest to Add in
 * batches.
 */
using System;
using System.Data;
using System.Collections;
using System.Text;
using Salary.Common.DataSqlHelper;
using Salary.Common.Field;
using Fetch.Common;
using Microsoft.ApplicationBlocks.UIProcess;
using Salary.Common.Context;
using Salary.DataAccess;
using Salary;

namespace Salary.Feedback
{
	/// <summary>
	/// 生成 反馈结构的示例数据
	/// </summary>
	public class BaseInfoBuilder
	{
		private DataSet baseinfo;
		public DataSet BaseInfo
		{
			get{return baseinfo;}
		}
		public DataTable DeptInfo
		{
			get{return baseinfo.Tables["DeptInfo"];}
		}
		public DataTable SecInfo
		{
			get{return baseinfo.Tables["SecInfo"];}
		}
		public DataTable EmpInfo
		{
			get{return baseinfo.Tables["EmpInfo"];}
		}

		/// <summary>
		/// Each table gets one column per frame item, typed through DataField, then a final stat
		/// column. Add relies on stat being last: it fills every other column by name and writes
		/// the status by position.
		/// </summary>
		public BaseInfoBuilder(Salary.Feedback.DataAccess.FeedbackFrame frame,Context context)
		{
			this.context=context;

			// In department rows this column receives the feedback date passed to Add instead of
			// the queried value.
			LastFeedbackTimeDataField=frame.DeptItem[frame.DeptItem.Count-1].Name;

			string[] deptFields=new string[frame.DeptItem.Rows.Count];
			string[] secFields=new string[frame.SecItem.Rows.Count];
			string[] empFields=new string[frame.EmpItem.Rows.Count];

			baseinfo=new DataSet();
			//部门列表
			DataTable t=baseinfo.Tables.Add("DeptInfo");
			for(int i=0;i<deptFields.Length;i++)
			{
				DataField df=new DataField(frame.DeptItem[i].Name,"");
				t.Columns.Add(frame.DeptItem[i].Name,df.DataType.Type);
				deptFields[i]=frame.DeptItem[i].Name;
			}
			t.Columns.Add("stat",typeof(string));
			t.PrimaryKey=new DataColumn[]{t.Columns["dept_id"]};
			//机构列表
			t=baseinfo.Tables.Add("SecInfo");
			for(int i=0;i<secFields.Length;i++)
			{
				DataField df=new DataField(frame.SecItem[i].Name,"");
				t.Columns.Add(frame.SecItem[i].Name,df.DataType.Type);
				secFields[i]=frame.SecItem[i].Name;
			}
			t.Columns.Add("stat",typeof(string));
			t.PrimaryKey=new DataColumn[]{t.Columns["dept_id"],t.Columns["sec_id"]};
			//职工列表
			t=baseinfo.Tables.Add("EmpInfo");
			for(int i=0;i<empFields.Length;i++)
			{
				DataField df=new DataField(frame.EmpItem[i].Name,"");
				t.Columns.Add(frame.EmpItem[i].Name,df.DataType.Type);
				empFields[i]=frame.EmpItem[i].Name;
			}
			t.Columns.Add("stat",typeof(string));
			// Rows.Add throws on a second row with the same values in these columns, and emp_name
			// is one of them. Add's "_" renaming changes emp_name on one of two rows that share a
			// name.
			t.PrimaryKey=new DataColumn[]{t.Columns["emp_name"],t.Columns["dfc00"],t.Columns["efc05"],t.Columns["efc02"]};
			//查询项
			deptselect=string.Join(",",deptFields);
			secselect=string.Join(",",secFields);
			empselect=string.Join(",",empFields);
			// Upper-level fields are appended to the lower select lists unless already present.
			// Wrapping both sides in commas stops a field from matching part of a longer name, so
			// ",dept_id," is not found in ",sub_dept_id,".
			foreach(string f in deptFields)
			{
				if((","+secselect+",").IndexOf(","+f+",")<0)
					secselect+=","+f;
				if((","+empselect+",").IndexOf(","+f+",")<0)
					empselect+=","+f;
			}
			foreach(string f in secFields)
				if((","+empselect+",").IndexOf(","+f+",")<0)
					empselect+=","+f;
		}
		/// <summary>
		/// The constructor body replaces these initial values, since field initializers run before
		/// it.
		/// </summary>
		private string deptselect=" ";
		private string LastFeedbackTimeDataField;

		public void AddDept(DateTime DataTime,int[] ObjIDs,string stat,RuntimeInfo info)
		{
			Add(DataTime,"department",ObjIDs,stat,info);
		}
		/// <summary>
		/// ObjIDs here are combined keys dept_id * 1000 + sec_id, matching the filter Add builds.
		/// For example, department 12 section 3 is passed as 12003.
		/// </summary>
		public void AddSec(DateTime DataTime,int[] ObjIDs,string stat,RuntimeInfo info)
		{
			Add(DataTime,"section",ObjIDs,stat,info);
		}
		private string secselect=" ";

		/// <summary>
		/// Loads only employees not yet in EmpInfo, sending Add at most 300 IDs per query. For
		/// example, 650 new IDs give calls of 300, 300 and 50. Because existing employees are
		/// filtered out here, their status is not updated through this path.
		/// </summary>
		public void AddEmp(DateTime DataTime,int[] ObjIDs,string stat,RuntimeInfo info)
		{
			DataTable empTable=baseinfo.Tables["EmpInfo"];
			ArrayList newIDs=new ArrayList();
			// Duplicate IDs within one call are not removed here. Add skips an emp_id that an
			// earlier row of the same batch already inserted.
			for(int i=0;i<ObjIDs.Length;i++)
				if(empTable.Select("emp_id="+ObjIDs[i]).Length==0)
				{
					newIDs.Add(ObjIDs[i]);
			
					if(newIDs.Count==300)
					{
						Add(DataTime,"employee",(int[])newIDs.ToArray(typeof(int)),stat,info);
						newIDs.Clear();
					}
				}
			if(newIDs.Count>0)
			{
				Add(DataTime,"employee",(int[])newIDs.ToArray(typeof(int)),stat,info);
			}
		}
		private string empselect=" ";

		private Context context;

		/// <summary>
		/// Queries the fields for the given level and IDs within the month of DataTime, then merges
		/// the rows into the matching table. Employee and section results also create any missing
		/// parent rows.
		/// </summary>
		public void Add(DateTime DataTime,string ObjType,int[] ObjIDs,string stat,RuntimeInfo info)
		{
			if(ObjIDs.Length==0)return;
			TableClause sc=new TableClause();
			RuntimeInfo t=info.Clone();
			t.Time.FromDate=DataTime;
			// The window runs from DataTime to the last day of its month, so DataTime is expected
			// to be the month start.
			t.Time.ToDate=PowerTools.LastDayOfMonth(DataTime);
			string s="";
			StringBuilder suffix=new StringBuilder();
			switch(ObjType)
			{
				case "department":
					s=deptselect;
					// The leading 0 keeps the list valid for any count of IDs; IDs {5,7} give "
					// and dept_id in (0,5,7) ".
					suffix.Append(" and dept_id in (0");
					break;
				case "section":
					s=secselect;
					suffix.Append(" and dept_id * 1000 + sec_id in (0");
					break;
				case "employee":
					s=empselect;
					suffix.Append(" and emp_id in (0");
					break;
			}
			for(int i=0;i<ObjIDs.Length;i++)
				suffix.Append(","+ObjIDs[i].ToString());
			suffix.Append(") ");
			// Distinct rows differ by bgn_date, so one object can come back once per version. The
			// ordering below puts the newest version first.
			s+=" ,bgn_date";
			sc.AddTable(s);
			
			string sqlString="Select distinct "+s+" From "+sc.FromTableString(t.Time,context);

			WhereBuilder wb=new WhereBuilder();
			wb.AddAnd(sc.BuildRelationSql());
			wb.AddAnd(sc.BuildTimeSql(t.Time,context));
			wb.AddAnd(sc.BuildVersionSql(t.Time,context));
			sqlString+=wb.EndString();
			sqlString+=suffix.ToString();

			sqlString+=" order by bgn_date desc";

			sqlString=sc.AttechFieldPrefix(sqlString);
			DataSet res=new DataSet();
			IDbCommand cmd=context.GetCommand();
			cmd.CommandText=sqlString;
			context.db.Fill(cmd,res);

			switch(ObjType)
			{
				case "department":
					DataTable deptTable=baseinfo.Tables["DeptInfo"];
					// Rows are read oldest first and an existing department row is replaced, so
					// the newest version of a dept_id is the one kept.
					for(int r=res.Tables[0].Rows.Count-1;r>=0;r--)
					{
						DataRow dr=res.Tables[0].Rows[r];
						DataRow[] drs=deptTable.Select("dept_id="+dr["dept_id"]);
						if(drs.Length>0)
							deptTable.Rows.Remove(drs[0]);
						object[] values=new object[deptTable.Columns.Count];
						// The loop stops before the last column, which holds stat.
						for(int i=0;i<deptTable.Columns.Count-1;i++)
							if(deptTable.Columns[i].ColumnName==LastFeedbackTimeDataField)
								values[i]=DataTime;
							else
								values[i]=dr[deptTable.Columns[i].ColumnName];
						values[deptTable.Columns.Count-1]=stat;
						deptTable.Rows.Add(values);
					}
					break;
				case "section":
					DataTable secTable=baseinfo.Tables["SecInfo"];
					// Rows arrive newest first, so when a section has several versions the first
					// is kept and the later ones are skipped below.
					foreach(DataRow dr in res.Tables[0].Rows)
					{
						DataRow[] drs=baseinfo.Tables["DeptInfo"].Select("dept_id="+dr["dept_id"]);
						if(drs.Length==0)
						{
							// A missing parent department is added from this row's department
							// fields with an empty status.
							object[] deptValues=new object[baseinfo.Tables["DeptInfo"].Columns.Count];
							for(int i=0;i<baseinfo.Tables["DeptInfo"].Columns.Count-1;i++)
								if(baseinfo.Tables["DeptInfo"].Columns[i].ColumnName!=LastFeedbackTimeDataField)
									deptValues[i]=dr[baseinfo.Tables["DeptInfo"].Columns[i].ColumnName];
								else
									deptValues[i]=DataTime;
							deptValues[baseinfo.Tables["DeptInfo"].Columns.Count-1]="";
							baseinfo.Tables["DeptInfo"].Rows.Add(deptValues);
						}
						if(secTable.Select("sec_id="+dr["sec_id"]+" and dept_id ='"+dr["dept_id"]+"'").Length>0)
							continue;
						object[] values=new object[secTable.Columns.Count];
						for(int i=0;i<secTable.Columns.Count-1;i++)
							values[i]=dr[secTable.Columns[i].ColumnName];
						values[secTable.Columns.Count-1]=stat;
						secTable.Rows.Add(values);
					}
					break;
				case "employee":
					DataTable empTable=baseinfo.Tables["EmpInfo"];
					foreach(DataRow dr in res.Tables[0].Rows)
					{
						DataRow[] drs=baseinfo.Tables["DeptInfo"].Select("dept_id="+dr["dept_id"]);
						if(drs.Length==0)
						{
							object[] deptValues=new object[baseinfo.Tables["DeptInfo"].Columns.Count];
							for(int i=0;i<baseinfo.Tables["DeptInfo"].Columns.Count-1;i++)
								if(baseinfo.Tables["DeptInfo"].Columns[i].ColumnName!=LastFeedbackTimeDataField)
									deptValues[i]=dr[baseinfo.Tables["DeptInfo"].Columns[i].ColumnName];
								else
									deptValues[i]=DataTime;
							deptValues[baseinfo.Tables["DeptInfo"].Columns.Count-1]="";
							baseinfo.Tables["DeptInfo"].Rows.Add(deptValues);
						}
						// Because empselect includes the section fields, a missing section can be
						// built from this employee row, again with an empty status.
						drs=baseinfo.Tables["SecInfo"].Select("dept_id="+dr["dept_id"]+" and sec_id="+dr["sec_id"]);
						if(drs.Length==0)
						{
							object[] secValues=new object[baseinfo.Tables["SecInfo"].Columns.Count];
							for(int i=0;i<baseinfo.Tables["SecInfo"].Columns.Count-1;i++)
								secValues[i]=dr[baseinfo.Tables["SecInfo"].Columns[i].ColumnName];
							secValues[baseinfo.Tables["SecInfo"].Columns.Count-1]="";
							baseinfo.Tables["SecInfo"].Rows.Add(secValues);
						}
						drs=empTable.Select("emp_id="+dr["emp_id"]);
						// An already loaded employee keeps its row. Only the statuses 增加 and 全信息
						// overwrite its stat, and with rows newest first the first version read is
						// the one kept.
						if(drs.Length>0)
						{
							if(stat=="增加" || stat=="全信息")
								drs[0][empTable.Columns.Count-1]=stat;
							continue;
						}
						object[] values=new object[empTable.Columns.Count];
						string empName="";
						for(int i=0;i<empTable.Columns.Count-1;i++)
						{
							string field=empTable.Columns[i].ColumnName;
							object value=dr[field];
							if(string.Compare(field,"emp_name",true)==0)
							{
								// Spaces are removed from the name before it is stored and before
								// it is compared with existing rows below.
								value=((string)value).Replace(" ","");
								empName=value.ToString();
							}
							values[i]=value;
						}
						values[empTable.Columns.Count-1]=stat;
						// Existing rows with the same name, department and codes are marked with a
						// leading "_" under 增加 or 全信息. This lets the new row take the unmarked
						// name. Under any other status the new row is marked instead.
						drs=empTable.Select("emp_name='"+empName.Replace("'","''")+"' and dept_id="+dr["dept_id"]+" and efc02='"+dr["efc02"]+"' and efc05='"+dr["efc05"]+"'");
						if(drs.Length>0)
							if(stat=="增加" || stat=="全信息")
								for(int i=0;i<drs.Length;i++)
									drs[i]["emp_name"]="_"+drs[i]["emp_name"];
							else
								values[empTable.Columns["emp_name"].Ordinal]="_"+empName;


						empTable.Rows.Add(values);
					}
					break;
			}
		}
	}
}
