/*
 * Builds per-node feedback tables for five kinds of node: deletions, extension-property records, a
 * full snapshot, insertions and updates. Each builder must get its frame node through SetFrameNode
 * before Build is called, because Build reads the node and its item rows from fields that only
 * that call sets. Build works on a clone of the passed RuntimeInfo, so the caller's info is left
 * unchanged. The insert and update builders, and the extension and full builders, narrow its
 * employee types to the node's Etype and AND in the node's Condition, while the delete builder
 * replaces the types with the selection made from "*0". The compare-based builders run a
 * DataComparer between LastFeedbackTime and today's date and copy one of its result tables into
 * the node's empty feedback table; the other two run their own SQL.
 */
using System;
using System.Data;

namespace Salary.Feedback
{
	/// <summary>
	/// Reports records that were removed since the last feedback time, for employee, department or
	/// section nodes only.
	/// </summary>
	public class FeedbackNodeDeleteBuilder : FeedbackNodeBuilder
	{
		/// <summary>
		/// Node and item rows cached by SetFrameNode; Build uses the item names as the output
		/// columns.
		/// </summary>
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode;
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackItemRow[] frameitems;
		public FeedbackNodeDeleteBuilder()
		{
		}
		public void SetFrameNode(Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode)
		{
			this.framenode = framenode;			
			this.frameitems = framenode.GetFeedbackItemRows();
		}
		/// <summary>
		/// Reads no node Etype or Condition. For any other object name it returns the empty
		/// feedback table rather than null; for a listed object with no deletions it returns null.
		/// </summary>
		public System.Data.DataTable Build(Salary.Common.Context.Context context,Salary.DataAccess.RuntimeInfo _info,DateTime LastFeedbackTime)
		{
			string objectname = framenode.FeedbackObjectRow.ObjectName.ToLower();			
			System.Data.DataTable ret = FeedbackData.BuildNullFeedbackInfo(framenode);
			Salary.DataAccess.RuntimeInfo info = _info.Clone();
			// Replaces the employee types outright instead of intersecting them with the node's
			// Etype, so deletions are not limited by type.
			info.EC = new Salary.Common.Etype.EtypeSelection("*0").AllEtypes;//全部人员类别
			if(objectname=="employee"||objectname=="department"||objectname=="section")
			{

				Salary.Query.DataCompareDefine deco = new Salary.Query.DataCompareDefine();
				// Only the deletion comparison is switched on, and the single name field matching
				// the object is projected.
				deco.CompareDiff = false;
				deco.CompareDel = true;
				deco.CompareNew = false;
				switch(objectname)
				{
					case "employee":
						deco.comapreTarget = Salary.Common.Field.DataTableCategoryEnum.Employee;
						deco.Projects.Add(new Salary.Common.Field.DataField("emp_name","emp_name"));
						break;
					case "department":
						deco.comapreTarget = Salary.Common.Field.DataTableCategoryEnum.Department;
						deco.Projects.Add(new Salary.Common.Field.DataField("dept_name","dept_name"));
						break;
					case "section":
						deco.comapreTarget = Salary.Common.Field.DataTableCategoryEnum.Section;
						deco.Projects.Add(new Salary.Common.Field.DataField("sec_name","sec_name"));
						break;
				}
				// The comparer gets today's date (time part stripped) as source and
				// LastFeedbackTime as destination; today's date is also passed again as its fourth
				// argument.
				DateTime destdate=LastFeedbackTime;
				DateTime srcdate = Salary.Common.Time.TimeController.CurrentDate(context).Date;
				
				Salary.Query.DataComparer comper = new Salary.Query.DataComparer(deco,srcdate,destdate,Salary.Common.Time.TimeController.CurrentDate(context).Date,info);
				comper.Compare(context);

				Salary.Query.QueryResultCollection queryresult = comper.CompareResults;
				
				// Reads result slot 1, the slot this file reads for deletions; the insert builder
				// reads slot 0 and the update builder slot 2.
				DataTable datatable = queryresult[1].DataMatrix;
				if(datatable.Rows.Count == 0)
					return null;
				// One value buffer serves all rows; Rows.Add(object[]) copies the values into a
				// new row, so reusing the buffer does not alter rows already added.
				object[] itemarray = new object[this.frameitems.Length];
				foreach(DataRow dr in datatable.Rows)
				{			
					for(int i=0;i<itemarray.Length;i++)
						itemarray[i] = (int)dr[this.frameitems[i].Name];
					ret.Rows.Add(itemarray);
				}
			}

			return ret;
		}
	}

	/// <summary>
	/// Returns the records of an extension-property table for employees who match the node, picking
	/// records that started or ended since the last feedback or, for new employees, those in force
	/// today.
	/// </summary>
	public class FeedbackNodeExtBuilder : FeedbackNodeBuilder
	{
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode;
		/// <summary>
		/// Employee status table supplied by the caller; Build looks employees up in it by emp_id
		/// and reads its "stat" column, so it must be set before Build.
		/// </summary>
		internal DataTable EmpInfo;
		public FeedbackNodeExtBuilder()
		{
		}
		public void SetFrameNode(Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode)
		{
			this.framenode = framenode;			
		}
		public System.Data.DataTable Build(Salary.Common.Context.Context context,Salary.DataAccess.RuntimeInfo _info,DateTime LastFeedbackTime)
		{
			Salary.DataAccess.RuntimeInfo info = _info.Clone();
			// Intersects the caller's employee types with the node's; if nothing remains there is
			// nothing to report and null is returned.
			info.EC = info.EC.And(new Salary.Common.Etype.EtypeSelection(framenode.Etype).AllEtypes);
			if(info.EC.Count==0)return null;
			// If no ExtProperty row matches the node name, ExecuteScalar returns null, and "ext_"
			// + null gives just "ext_", which the next test catches.
			string extname = "ext_"+(string)context.ExecuteScalar("select ext_name from ExtProperty where ext_name=" + context.db.DBString(framenode.Name));
			if(extname=="ext_")
				return null;
			System.Data.DataSet dataset = new DataSet();
			System.Data.IDbCommand command= context.GetCommand();
			command.CommandText = "select * from " + extname;
			// The result table gets the extension table's schema with no rows, so rows read below
			// can be laid into it column for column.
			System.Data.DataTable dataTable=context.db.FillSchema(command,SchemaType.Source,  dataset,extname);

			Fetch.Common.WhereBuilder where;
			// The node's condition is ANDed onto any extra condition already in the cloned info,
			// so both apply to info.Clause below.
			if(!framenode.IsConditionNull() &&framenode.Condition!="" &&framenode.Condition!=null)
			{
				where = new Fetch.Common.WhereBuilder();
				if(info.AddtionalCondition!=null)
					where.AddAnd(info.AddtionalCondition.Exp);
				where.AddAnd(framenode.Condition);
				info.AddtionalCondition=new Salary.Common.Expression.Expression(where.ToString());
			}

			DateTime CurrentDate = Salary.Common.Time.TimeController.CurrentDate(context);
			Salary.Common.DataSqlHelper.TableClause tc = new Salary.Common.DataSqlHelper.TableClause();											
			tc.AddTable("employeefix.emp_id");
			tc.AddTable(info.Clause(context));
			where = new Fetch.Common.WhereBuilder();
			where.AddAnd(tc.BuildRelationSql());				
			where.AddAnd(info.Clause(context));
			where.AddAnd(tc.BuildTimeSql(info.Time,context));
			where.AddAnd(tc.BuildVersionSql(info.Time,context));

			where.AddAnd("employeefix.emp_id = "+extname+".emp_id");
			where.AddAnd(extname+".disable_date >= "+context.db.DBString(LastFeedbackTime.AddDays(1)));

			// Only records disabled after the last feedback day are read, and the ordering by
			// emp_id keeps each employee's records together, which the per-employee lookup below
			// depends on.
			string sql = 
				"select "+extname+".* From "+tc.FromTableString(info.Time,context) + "," +extname+
				where.EndString()+
				"order by "+extname+".emp_id,"+extname+".implement_date,"+extname+".disable_date";
			sql = tc.AttechFieldPrefix(sql);

			// Swaps the $WorkingDate placeholder left in the SQL for today's date as a database
			// literal.
			sql = sql.Replace("$WorkingDate",context.db.DBString(Salary.Common.Time.TimeController.CurrentDate(context)));
			context.ExecuteReader(sql);			
			// lastid holds the employee whose status was last looked up, so EmpInfo is searched
			// once per run of records for the same employee.
			int lastid=0;
			bool newFlag=false;

			while(context.Reader.Read())
			{						
				System.Data.DataRow dr=dataTable.NewRow();				              
				object[] values=new object[dr.ItemArray.Length];				            				                              
				context.Reader.GetValues(values);                
				dr.ItemArray=values;				               
				int emp_id=(int)dr["emp_id"];
				DateTime implement_date=(DateTime)dr["implement_date"];
				DateTime disable_date=(DateTime)dr["disable_date"];

				//获取是否“增加”属性				 
				if(lastid==0||lastid!=emp_id)
				{
					lastid=emp_id;					
					newFlag=false;
					// If the employee is missing from EmpInfo, or its stat is neither of the two
					// listed values, newFlag stays false.
					DataRow[] empdrs=EmpInfo.Select("emp_id="+emp_id);
					if(empdrs.Length>0)
					{
						string stat=(string) empdrs[0]["stat"];
						if(stat=="增加" || stat=="全信息")
							 newFlag=true;						 
					}
				}

				bool bCanAdd=false;
				
				// A new employee gets every record in force today. Others get records implemented
				// after the last feedback day up to today, or disabled after it but before today.
				// With last feedback on March 10 and today March 20, a record implemented March 15
				// or disabled March 12 qualifies, but one running January 1 to December 31 does
				// not.
				if(newFlag)
					bCanAdd=(implement_date<=CurrentDate && disable_date>=CurrentDate);
				else					
					bCanAdd=(implement_date>=LastFeedbackTime.AddDays(1) && implement_date<=CurrentDate)||(disable_date>=LastFeedbackTime.AddDays(1) && disable_date<CurrentDate);
				
				if(bCanAdd)
					dataTable.Rows.Add(dr);
			}
			// Marks the added rows unchanged; the table is returned even when empty, not as null.
			dataTable.AcceptChanges();
			dataTable.TableName=framenode.Name;
			return dataTable;
			
		}
	}

	/// <summary>
	/// Returns the node's item columns for every employee matching the node's types and condition,
	/// as of a fresh TimeScope rather than the info's time.
	/// </summary>
	public class FeedbackNodeFullBuilder : FeedbackNodeBuilder
	{
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode;
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackItemRow[] frameitems;
		public FeedbackNodeFullBuilder()
		{
		}
		public void SetFrameNode(Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode)
		{
			this.framenode = framenode;			
			this.frameitems = framenode.GetFeedbackItemRows();
		}
		public System.Data.DataTable Build(Salary.Common.Context.Context context,Salary.DataAccess.RuntimeInfo _info,DateTime LastFeedbackTime)
		{
			string objectname = framenode.FeedbackObjectRow.ObjectName.ToLower();			
			System.Data.DataTable ret = FeedbackData.BuildNullFeedbackInfo(framenode);
			Salary.DataAccess.RuntimeInfo info = _info.Clone();
			info.EC = info.EC.And(new Salary.Common.Etype.EtypeSelection(framenode.Etype).AllEtypes);
			if(info.EC.Count==0)return null;

			Fetch.Common.WhereBuilder where;
			if(!framenode.IsConditionNull() &&framenode.Condition!="" &&framenode.Condition!=null)
			{
				where = new Fetch.Common.WhereBuilder();
				if(info.AddtionalCondition!=null)
					where.AddAnd(info.AddtionalCondition.Exp);
				where.AddAnd(framenode.Condition);
				info.AddtionalCondition=new Salary.Common.Expression.Expression(where.ToString());
			}

			// Joins the item names with " , " into the select list; the output columns are exactly
			// the node's items.
			string fields="";
			foreach(Salary.Feedback.DataAccess.FeedbackFrame.FeedbackItemRow frameitem in this.frameitems)
			{
				if(fields.Length>0)
					fields+=" , ";
				fields+=frameitem.Name;
			}
			Salary.Common.DataSqlHelper.TableClause tc = new Salary.Common.DataSqlHelper.TableClause();						
			// "{0}" marks where the FROM tables go; it is filled by string.Format only after
			// AttechFieldPrefix has rewritten the text.
			string sql = "select "+fields+" from {0} ";

			// The select text and then the info clause are handed to the TableClause before the
			// relation, time and version conditions and the FROM string are built from it.
			tc.AddTable(sql);	
			//创建的查询条件			
			where = new Fetch.Common.WhereBuilder();
			where.AddAnd(info.Clause(context));
			tc.AddTable(where.ToString());			

			where.AddAnd(tc.BuildRelationSql());
			// The time and version conditions use a TimeScope built from the context, not
			// info.Time.
			Salary.Common.Time.TimeScope time = new Salary.Common.Time.TimeScope(context);

			where.AddAnd(tc.BuildTimeSql(time,context));
			where.AddAnd(tc.BuildVersionSql(time,context));
			
			sql=sql+where.EndString();
			sql = tc.AttechFieldPrefix(sql);

			sql = string.Format(sql,tc.FromTableString(time,context));
			System.Data.DataSet dataset = new DataSet();
			System.Data.IDbCommand command= context.GetCommand();

			command.CommandText = sql;
			context.db.Fill(command,dataset);
			// The empty feedback table made earlier is replaced by the query's own table; null is
			// returned when it has no rows.
			ret = dataset.Tables[0];
			if(ret.Rows.Count==0)
				return null;
			ret.TableName=framenode.Name;
			return ret;
		}
	}

	/// <summary>
	/// Reports records added since the last feedback time for employee, department or section
	/// nodes; any other object name yields null.
	/// </summary>
	public class FeedbackNodeInsertBuilder : FeedbackNodeBuilder
	{
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode;
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackItemRow[] frameitems;
		public FeedbackNodeInsertBuilder()
		{
		}
		public void SetFrameNode(Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode)
		{
			this.framenode = framenode;			
			this.frameitems = framenode.GetFeedbackItemRows();
		}
		public System.Data.DataTable Build(Salary.Common.Context.Context context,Salary.DataAccess.RuntimeInfo _info,DateTime LastFeedbackTime)
		{
			string objectname = framenode.FeedbackObjectRow.ObjectName.ToLower();			
			System.Data.DataTable ret = FeedbackData.BuildNullFeedbackInfo(framenode);
			Salary.DataAccess.RuntimeInfo info = _info.Clone();
			info.EC = info.EC.And(new Salary.Common.Etype.EtypeSelection(framenode.Etype).AllEtypes);
			if(info.EC.Count==0)return null;

			Fetch.Common.WhereBuilder where;
			if(!framenode.IsConditionNull() &&framenode.Condition!="" &&framenode.Condition!=null)
			{
				where = new Fetch.Common.WhereBuilder();
				if(info.AddtionalCondition!=null)
					where.AddAnd(info.AddtionalCondition.Exp);
				where.AddAnd(framenode.Condition);
				info.AddtionalCondition=new Salary.Common.Expression.Expression(where.ToString());
			}
			// Only the "new records" comparison is switched on; its result is read from slot 0.
			if(objectname=="employee"||objectname=="department"||objectname=="section")
			{

				Salary.Query.DataCompareDefine deco = new Salary.Query.DataCompareDefine();
				DateTime destdate=LastFeedbackTime;
				DateTime srcdate = Salary.Common.Time.TimeController.CurrentDate(context).Date;
				deco.CompareDiff = false;
				deco.CompareDel = false;
				deco.CompareNew = true;
				switch(objectname)
				{
					case "employee":
						deco.comapreTarget = Salary.Common.Field.DataTableCategoryEnum.Employee;
						break;
					case "department":
						deco.comapreTarget = Salary.Common.Field.DataTableCategoryEnum.Department;
						break;
					case "section":
						deco.comapreTarget = Salary.Common.Field.DataTableCategoryEnum.Section;
						break;

				}

				foreach(Salary.Feedback.DataAccess.FeedbackFrame.FeedbackItemRow frameitem in this.frameitems)
				{
					Salary.Common.Field.DataField field = new Salary.Common.Field.DataField(frameitem.Name,frameitem.Desc);
					// Fields ending in "_id" are left out of the comparison except etype_id, and
					// IndexOf skips a field already projected.
					if(!frameitem.Name.EndsWith("_id") || frameitem.Name=="etype_id")						
						if(deco.Projects.IndexOf(field)<0)
							deco.Projects.Add(field);
				}

				Salary.Query.DataComparer comper = new Salary.Query.DataComparer(deco,srcdate,destdate,Salary.Common.Time.TimeController.CurrentDate(context).Date,info);
				comper.Compare(context);

				int i = 0;
	
				Salary.Query.QueryResultCollection queryresult = comper.CompareResults;
				
				// Each new record is copied into the feedback table by the node's item names, so
				// every item name must exist as a column in this result.
				DataTable datatable = queryresult[0].DataMatrix;
				if(datatable.Rows.Count == 0)
					return null;
							
				foreach(DataRow dr in datatable.Rows)
				{
					DataRow targetRow = ret.NewRow();
					for(i = 0;i<this.frameitems.Length;i++)
						targetRow[this.frameitems[i].Name]=dr[this.frameitems[i].Name];
					ret.Rows.Add(targetRow);
				}
			}

			// Null is returned both when the object name is not handled and when the comparison
			// found nothing.
			if(ret==null ||ret.Rows.Count==0)
				return null;
			return ret;
		}
	}

	/// <summary>
	/// Reports records changed or added since the last feedback time for employee, department or
	/// section nodes, keeping only changes that begin today.
	/// </summary>
	public class FeedbackNodeUpdateBuilder : FeedbackNodeBuilder
	{
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode;
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackItemRow[] frameitems;
		public FeedbackNodeUpdateBuilder()
		{
		}
		public void SetFrameNode(Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode)
		{
			this.framenode = framenode;						
			this.frameitems = framenode.GetFeedbackItemRows();
		}

		public System.Data.DataTable Build(Salary.Common.Context.Context context,Salary.DataAccess.RuntimeInfo _info,DateTime LastFeedbackTime)
		{
			string objectname = framenode.FeedbackObjectRow.ObjectName.ToLower();			
			System.Data.DataTable ret = FeedbackData.BuildNullFeedbackInfo(framenode);
			Salary.DataAccess.RuntimeInfo comparer1Info= _info.Clone();
			comparer1Info.EC = comparer1Info.EC.And(new Salary.Common.Etype.EtypeSelection(framenode.Etype).AllEtypes);
			if(comparer1Info.EC.Count==0)return null;

			Fetch.Common.WhereBuilder where;
			if(!framenode.IsConditionNull() &&framenode.Condition!="" &&framenode.Condition!=null)
			{
				where = new Fetch.Common.WhereBuilder();
				if(comparer1Info.AddtionalCondition!=null)
					where.AddAnd(comparer1Info.AddtionalCondition.Exp);
				where.AddAnd(framenode.Condition);
				comparer1Info.AddtionalCondition=new Salary.Common.Expression.Expression(where.ToString());
			}
			if(objectname=="employee"||objectname=="department"||objectname=="section")
			{

				Salary.Query.DataCompareDefine deco = new Salary.Query.DataCompareDefine();
				DateTime destdate=LastFeedbackTime;
				DateTime srcdate = Salary.Common.Time.TimeController.CurrentDate(context).Date;
				// Both the difference and the new-record comparisons are switched on; differences
				// are read from slot 2.
				deco.CompareDiff = true;
				deco.CompareDel = false;
				deco.CompareNew = true;
				switch(objectname)
				{
					case "employee":
						deco.comapreTarget = Salary.Common.Field.DataTableCategoryEnum.Employee;
						break;
					case "department":
						deco.comapreTarget = Salary.Common.Field.DataTableCategoryEnum.Department;
						break;
					case "section":
						deco.comapreTarget = Salary.Common.Field.DataTableCategoryEnum.Section;
						break;
				}

				foreach(Salary.Feedback.DataAccess.FeedbackFrame.FeedbackItemRow frameitem in this.frameitems)
				{
					Salary.Common.Field.DataField field = new Salary.Common.Field.DataField(frameitem.Name,frameitem.Desc);
					// As with inserts, "_id" fields other than etype_id are skipped, except that
					// for employees dept_id and sec_id are also compared, so department or section
					// moves count as changes.
					if(!frameitem.Name.EndsWith("_id") || frameitem.Name=="etype_id")
					{
						if(deco.Projects.IndexOf(field)<0)
							deco.Projects.Add(field);
					}
					else
						if(deco.comapreTarget==Salary.Common.Field.DataTableCategoryEnum.Employee)
							if(frameitem.Name=="dept_id" || frameitem.Name =="sec_id")
								if(deco.Projects.IndexOf(field)<0)
									deco.Projects.Add(field);						
				}

				Salary.Query.DataComparer comper = new Salary.Query.DataComparer(deco,srcdate,destdate,Salary.Common.Time.TimeController.CurrentDate(context).Date,comparer1Info);

				// For employees, etype_id is added as a comparison key.
				if(objectname=="employee")
					comper.AddKey("etype_id");
				comper.Compare(context);
				Salary.Query.QueryResultCollection qr = comper.CompareResults;

				DataTable dt;
				//修改人员反馈
				dt = qr[2].DataMatrix;
				if(dt.Rows.Count!=0)
				{
					// Only differences whose bgn_date equals today's date, formatted as
					// yyyy-MM-dd, are kept; each is copied by the feedback table's own column
					// names.
					foreach(DataRow dr in dt.Select("bgn_date='"+Fetch.Common.DateFormat.Format(srcdate,"yyyy-MM-dd")+"'"))
					{
						DataRow drNew = ret.NewRow();
						for(int i=0;i<ret.Columns.Count;i++)
							drNew[ret.Columns[i].ColumnName] = dr[ret.Columns[i].ColumnName];
						ret.Rows.Add( drNew);
					}
				}
				//不应迁移			
				dt = qr[0].DataMatrix;
				if(dt.Rows.Count!=0)
				{
					foreach(DataRow dr in dt.Rows)
					{
						DataRow drNew = ret.NewRow();
						for(int i=0;i<ret.Columns.Count;i++)
							drNew[ret.Columns[i].ColumnName] = dr[ret.Columns[i].ColumnName];
					}
				}

			}

			if(ret==null ||ret.Rows.Count==0)
				return null;
			return ret;
		}
	}
}
