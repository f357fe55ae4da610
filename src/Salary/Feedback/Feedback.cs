/*
 * Loads a feedback frame definition from an XML file in a configured directory, sorts its node
 * rows into department, section and employee node arrays, and uses them to build the data of a
 * feedback package. Build groups the requested departments by their last feedback time. For each
 * group it runs every node builder, records the department, section and employee ids it touches in
 * a BaseInfoBuilder, and finally stores that builder's tables in the FeedbackData. Reading,
 * writing, row selection and counting are passed on to FeedbackData, so feedbackdata must be set
 * by Build, ReadFeedbackFile or the setter before those calls. CanAccess compares each node's
 * purview strings with a site level that is cached on first use.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml;
using Salary.Common;
using Salary.Common.Context;
using Salary.DataAccess;
using Salary.SystemFramework;
using Fetch.Common;
using Salary.Common.Field;
using Salary.Feedback.DataAccess;
using Salary.Common.Time;
using Microsoft.ApplicationBlocks.UIProcess;
using DataTable = System.Data.DataTable;

namespace Salary.Feedback
{
	/// <summary>
	/// 反馈包内容
	/// </summary>
	[Serializable]
	public class Feedback
	{
		/// <summary>
		/// 反馈包中包的数据内容
		/// </summary>
		internal FeedbackData feedbackdata;
		/// <summary>
		/// 反馈包的框架信息
		/// </summary>
		internal FeedbackFrame frame;
		/// <summary>
		/// 反馈包的框架
		/// </summary>
		public string FrameName;
		/// <summary>
		/// 部门节点
		/// </summary>
		[NonSerialized]
		private FeedbackNode[] DeptNodes;
		/// <summary>
		/// 科室节点
		/// </summary>
		[NonSerialized]
		private FeedbackNode[] SecNodes;
		/// <summary>
		/// 员工节点
		/// </summary>
		[NonSerialized]
		private FeedbackNode[] EmpNodes;
		/// <summary>
		/// 框架文件缺省路径
		/// </summary>
		public static string FrameFileBaseDir =ApplicationConfiguration.GetResourceFileName("FeedbackConfig")+"\\";

		/// <summary>
		/// These properties read straight from feedbackdata, so they throw until Build,
		/// ReadFeedbackFile or the FeedbackData setter has assigned it.
		/// </summary>
		public DataTable SysInfo
		{
			get	{return feedbackdata.SysInfo;}
			
		}
		public DataTable DeptInfo
		{
			get {return feedbackdata.DeptInfo;}
		}
		public DataTable SecInfo
		{
			get {return feedbackdata.SecInfo;}
		}
		public DataTable EmpInfo
		{
			get {return feedbackdata.EmpInfo;}
		}
		
		public FeedbackData FeedbackData 
		{
			get {return feedbackdata;}
			set {feedbackdata = value;}
		}


		public FeedbackNode[] ListNode()
		{
			// An empty filter selects every node row in the frame, whichever object owns it, and
			// each call wraps the rows in new FeedbackNode instances.
			DataRow[] rows = frame.FeedbackNode.Select("");
			FeedbackNode[] rtn = new FeedbackNode[rows.Length];
			for(int i = 0; i<rows.Length; i++)
			{
				FeedbackFrame.FeedbackNodeRow node = (FeedbackFrame.FeedbackNodeRow)rows[i];
				rtn[i] = new FeedbackNode(node);
				
			}
			return rtn;
		}
	
		public FeedbackNode GetNode(string name)
		{
			DataRow[] rows = frame.FeedbackNode.Select("Name='"+name+"'");
			// Only an exact single match returns a node, so both a missing name and a duplicated
			// name give null.
			if(rows.Length == 1)
			{
				FeedbackFrame.FeedbackNodeRow node = (FeedbackFrame.FeedbackNodeRow)rows[0];
				return new FeedbackNode(node);
			}
			else 
				return null;
		}

		/// <summary>
		/// 后台任务ID
		/// </summary>
		public System.Guid BtaskId = Guid.Empty;
		/// <summary>
		/// 是否有效
		/// </summary>
		private bool isValid = false;
		/// <summary>
		/// 当地级别
		/// </summary>
		private string localSiteLevel = null;
		/// <summary>
		/// 是否有效
		/// </summary>
		public bool IsValid
		{
			get
			{
				return isValid;
			}
		}
	
		/// <summary>
		/// 从FRAME文件构建反馈包
		/// </summary>
		public Feedback(string framefile)
		{
			this.FrameName = framefile;
			frame = new FeedbackFrame();
			// When the frame file is missing, no exception is raised: frame stays empty, the node
			// arrays stay null and isValid stays false.
			if(System.IO.File.Exists(FrameFileBaseDir+FrameName+".xml"))
			{
				frame.ReadXml(FrameFileBaseDir+FrameName+".xml");
				LoadNodes();
				// This is set after ReadXml, so framefile replaces any data set name read from the
				// file.
				frame.DataSetName = framefile;
				isValid = true; 

			}
		}

		/// <summary>
		/// 读取文件
		/// </summary>
		/// <param name="context">指示上下文的对象</param>
		/// <param name="fullfilename">全文件名</param>
		public static Feedback ReadFeedbackFile(Context context, string fullfilename)
		{		
			try
			{
				// The frame name stored inside the data file picks which frame XML is loaded. Any
				// failure is replaced by a new exception that carries only the file name.
				FeedbackData data = FeedbackData.ReadFile(context, fullfilename);
				Feedback rtn = new Feedback(data.FrameName);
				rtn.feedbackdata = data;			
				return rtn;
			}
			catch(Exception)
			{
				throw new Exception("解读文件"+fullfilename+"文件失败");
			}
		}

		
		/// <summary>
		/// 接收反馈包
		/// </summary>
		public void Receive() 
		{}
	
		/// <summary>
		/// 写到指定的文件
		/// </summary>
		/// <param name="FileName">全文件名，包含完整路径</param>
		public void WriteFeedbackFile(string FileName)
		{feedbackdata.WriteFile(FileName);}


		/// <summary>
		/// 构造反馈包
		/// </summary>
		/// <param name="info">运行信息</param>
		public void  Build(RuntimeInfo info, Context context)
		{
			LoadNodes();
			feedbackdata = new FeedbackData();
			feedbackdata.FrameName = this.FrameName;
			// The name of the last DeptItem is used as the column holding each department's last
			// feedback time. It throws if the frame has no DeptItem rows.
			string deptFieldName = frame.DeptItem[frame.DeptItem.Count-1].Name;
			//取得系统常量
			feedbackdata.SetSysinfo(SysInfoBuilder.GetSysInfo(context,frame));
			//创建部门、科室和员工信息构造器
			BaseInfoBuilder baseinfoBuilder = new BaseInfoBuilder(frame,context);

			DataTable table;
			int[] deptids = null;
			// Explicit department ids take priority. Otherwise the first element of each QuickIDs
			// entry is used as the department id.
			if(info.DeptIDs.Length>0)
				deptids = info.DeptIDs;
			else
			{
				int[][] depts = info.QuickIDs(Salary.Common.Field.DataTable._DepartmentFix,context);
				deptids = new int[depts.Length];
				for(int i=0;i<depts.Length;i++)
					deptids[i] = depts[i][0];
			}
			

			//制表，找了几个时间点
			SortedList timeDeptList = new SortedList();
			// Departments are grouped by last feedback time. For example, depts 3 and 5 sharing
			// one time and dept 7 with DBNull give two keys: 1900-01-01 → [7] and that time →
			// [3,5]. SortedList keeps the keys ascending, so the oldest group is built first.
			DataTable lastFbInfos = GetDeptLastFeedbackTime(context,deptFieldName,deptids);
			lastFbInfos.DefaultView.Sort = deptFieldName+",dept_id";
			for(int i=0;i<lastFbInfos.DefaultView.Count;i++)
			{
				System.DateTime time;
				object field = lastFbInfos.DefaultView[i][1];
				int deptid = (int)lastFbInfos.DefaultView[i][0];
				// DBNull means the department has no recorded time, and the 1900-01-01 date groups
				// all such departments together as the oldest.
				if(field is DBNull)
					time = new DateTime(1900,1,1);
				else
					time = (DateTime)lastFbInfos.DefaultView[i][1];
				ArrayList goalList ;
				if(timeDeptList.Contains(time))
					goalList = (ArrayList)timeDeptList[time];
				else
					goalList = new ArrayList();
				// Each department is kept once per time, even if the query returns it in several
				// rows.
				if(!goalList.Contains(deptid))
					goalList.Add(deptid);						
				timeDeptList[time] = goalList;

			}
			for(int i=0;i<timeDeptList.Count;i++)
			{
				// Each group works on its own clone. One id goes through DeptID and several go
				// through DeptIDs.
				RuntimeInfo lastInfo = info.Clone();
				ArrayList goal = (ArrayList)timeDeptList.GetByIndex(i);
				//设置部门
				int[] getDeptIds = (int[])goal.ToArray(typeof(int));
				if(getDeptIds.Length==1)
					lastInfo.DeptID = getDeptIds[0];
				else
					lastInfo.DeptIDs = getDeptIds;
				//取得最后反馈时间
				System.DateTime time = (System.DateTime)timeDeptList.GetKey(i);

				//每个节点分别生成数据
				if (DeptNodes != null) 
				{
					foreach(FeedbackNode node in DeptNodes)
					{
						table = node.Build(lastInfo,time,context,null);
						if(table==null)
							continue;
						// p collects the department ids of the rows this node produced. The
						// progress message is sent only when there are rows.
						int[] p = new int[table.Rows.Count];
						if(p.Length>0)
							BackgroundTaskContainer.SetMessage(BtaskId,"正在生成"+node.FrameNode.Name);
						for(int j=0;j<table.Rows.Count;j++)
							p[j] = int.Parse(table.Rows[j]["dept_id"].ToString());
						//数据必须在添加前记录
						if(node.FbNodeBuilder is FeedbackNodeInsertBuilder ||node.FbNodeBuilder is FeedbackNodeFullBuilder)
							baseinfoBuilder.AddDept(TimeController.CurrentDate(context).Date,p,node.FrameNode.Type,lastInfo);
						else
							baseinfoBuilder.AddDept(time,p,node.FrameNode.Type,lastInfo);
						feedbackdata.AddFeedbackinfo(table);
					}
				}
				if (SecNodes != null) 
				{
					foreach(FeedbackNode node in SecNodes)
					{
						table = node.Build(lastInfo,time,context,null);
						if(table==null)
							continue;
						int[] p = new int[table.Rows.Count];
						if(p.Length>0)
							BackgroundTaskContainer.SetMessage(BtaskId,"正在生成"+node.FrameNode.Name);
						for(int j=0;j<table.Rows.Count;j++)
							p[j] = int.Parse(table.Rows[j]["dept_id"].ToString())*1000+int.Parse(table.Rows[j]["sec_id"].ToString());
						if(node.FbNodeBuilder is FeedbackNodeInsertBuilder ||node.FbNodeBuilder is FeedbackNodeFullBuilder)
							baseinfoBuilder.AddSec(TimeController.CurrentDate(context).Date,p,node.FrameNode.Type,lastInfo);
						else
							baseinfoBuilder.AddSec(time,p,node.FrameNode.Type,lastInfo);
						feedbackdata.AddFeedbackinfo(table);
					}
				}

				
				
				FeedbackNode node1 = null;
				if (EmpNodes != null) 
				{
					try
					{

						for(int j1=0;j1<EmpNodes.Length;j1++)
						{
							node1 = EmpNodes[j1];
							// Employee nodes receive the EmpInfo table accumulated so far. That
							// includes records added by employee nodes earlier in this loop and by
							// earlier time groups.
							table = node1.Build(lastInfo,time,context,baseinfoBuilder.EmpInfo);
							if(table==null)
								continue;
							int[] p = new int[table.Rows.Count];
							if(p.Length>0)
								BackgroundTaskContainer.SetMessage(BtaskId,"正在生成"+node1.FrameNode.Name);
							for(int j=0;j<table.Rows.Count;j++)
								p[j] = int.Parse(table.Rows[j]["emp_id"].ToString());

							if(node1.FbNodeBuilder is FeedbackNodeInsertBuilder ||node1.FbNodeBuilder is FeedbackNodeFullBuilder)
								baseinfoBuilder.AddEmp(TimeController.CurrentDate(context).Date,p,node1.FrameNode.Type,lastInfo);
							else
								baseinfoBuilder.AddEmp(time,p,node1.FrameNode.Type,lastInfo);

						
							feedbackdata.AddFeedbackinfo(table);
						}
					}
					catch(Exception exc)
					{
						// The new exception has an empty message, and the original error is kept
						// only as its InnerException.
						throw new Exception("",exc);
					}
				}
			}
			// The base info tables are stored once, after all time groups, so they hold the
			// records from every group.
			feedbackdata.SetDeptinfo(baseinfoBuilder.DeptInfo);
			feedbackdata.SetSecinfo(baseinfoBuilder.SecInfo);
			feedbackdata.SetEmpinfo(baseinfoBuilder.EmpInfo);
		}



		/// <summary>
		/// Each array is rebuilt from the child node rows of the matching FeedbackObject row. An
		/// array whose object is absent keeps its previous value, or null.
		/// </summary>
		private void LoadNodes()
		{
			
			FeedbackFrame.FeedbackObjectRow objdept = GetFeedbackObj("department");
			if(objdept != null)
			{
				FeedbackFrame.FeedbackNodeRow[] nodes = objdept.GetFeedbackNodeRows();
				DeptNodes = new FeedbackNode[nodes.Length];
				for(int i=0; i<DeptNodes.Length; i++)
					DeptNodes[i] = new FeedbackNode(nodes[i]);
			}
			FeedbackFrame.FeedbackObjectRow objsec = GetFeedbackObj("section");
			if(objsec != null)
			{
				FeedbackFrame.FeedbackNodeRow[] nodes = objsec.GetFeedbackNodeRows();
				SecNodes = new FeedbackNode[nodes.Length];
				for(int i=0; i<SecNodes.Length; i++)
					SecNodes[i] = new FeedbackNode(nodes[i]);
			}
			FeedbackFrame.FeedbackObjectRow objemp = GetFeedbackObj("employee");
			if(objemp != null)
			{
				FeedbackFrame.FeedbackNodeRow[] nodes = objemp.GetFeedbackNodeRows();
				EmpNodes = new FeedbackNode[nodes.Length];
				for(int i=0; i<EmpNodes.Length; i++)
					EmpNodes[i] = new FeedbackNode(nodes[i]);
			}
		}

		private FeedbackFrame.FeedbackObjectRow GetFeedbackObj(string objname)
		{			
			// A linear scan where the first row with an equal ObjectName wins. It returns null
			// when no row matches.
			foreach(FeedbackFrame.FeedbackObjectRow obj in frame.FeedbackObject.Rows)
				if(objname == obj.ObjectName)
					return obj;
			return null;
		}

		/// <summary>
		/// 返回指定名字的节点
		/// </summary>
		private XmlNode GetNodeByFeedbackName(XmlDocument xmldoc, string name)
		{
			foreach(XmlNode node in xmldoc)
				if(name == node.Attributes["Name"].Value)
					return node;
			return null;
		}


		/// <summary>
		/// 取得按部门分组的最后反馈时间
		/// </summary>
		internal DataTable GetDeptLastFeedbackTime(Context context,string LastFeedbackTimeDataField,int[] dept_ids)
		{
			RuntimeInfo info = new RuntimeInfo(context);
			// A lone id of 0 is passed as DeptID = 0 instead of as a one-element DeptIDs list.
			if(dept_ids.Length==1 && dept_ids[0]==0)
				info.DeptID = 0;
			else
				info.DeptIDs=dept_ids;
			// The table clause lists the department id field, the time field and the runtime
			// clause. It does this so the FROM list and the relation, time and version conditions
			// cover all of them.
			DataSqlHelper.TableClause clause = new DataSqlHelper.TableClause();
			clause.AddTable(DataField.DeptID.FieldName);
			clause.AddTable(LastFeedbackTimeDataField);
			clause.AddTable(info.Clause(context));

			string sql;
			// Column 0 is the department id and column 1 is the time. Build reads both by these
			// positions.
			sql = "Select "+DataField.DeptID.FieldName+","+LastFeedbackTimeDataField
				+" From "+clause.FromTableString(info.Time,context);
			WhereBuilder where =new WhereBuilder();
			where.AddAnd(clause.BuildRelationSql());
			where.AddAnd(info.Clause(context));
			where.AddAnd(clause.BuildTimeSql(info.Time,context));
			where.AddAnd(clause.BuildVersionSql(info.Time,context));
			sql+=where.EndString();
			// Field prefixes are attached to the whole SQL string after the WHERE part has been
			// appended.
			sql = clause.AttechFieldPrefix(sql);
			
			DataSet ds = new DataSet();
			System.Data.IDbCommand cmd = context.GetCommand();
			cmd.CommandText = sql;
			context.db.Fill(cmd,ds);
			return ds.Tables[0];
		}

		/// <summary>
		/// 全部选中或取消选中
		/// </summary>
		public void CheckYesToAll(bool select,Context context)
		{
			FeedbackNode[] nodes = ListNode();
			bool opened = false;
			// The access connection is opened only when closed and closed again only if opened
			// here, so a connection the caller opened stays open.
			if(feedbackdata.AccessCon.State==ConnectionState.Closed)
			{
				opened = true;
				feedbackdata.AccessCon.Open();
			}
			for(int i=0; i<nodes.Length; i++)
				if(CanAccess(nodes[i].FrameNode.Name,FeedbackPur.Slct_pur,context))
					feedbackdata.CheckYesToAll(nodes[i].FrameNode.Name,select);
			if(opened)
				feedbackdata.AccessCon.Close();
		}

		/// <summary>
		/// 设置指定节点是否选择
		/// </summary>
		public void CheckYesToAll(string nodeName,bool select,Context context)
		{
			if(CanAccess(nodeName,FeedbackPur.Slct_pur,context))
				feedbackdata.CheckYesToAll(nodeName,select);
		}


		public bool CanAccess(System.Data.DataRow row, 
			string FeedbackNodeName, FeedbackPur pur, Context context)
		{
			// The row argument is ignored, and the check depends only on the node name.
			return this.CanAccess(FeedbackNodeName,pur,context);
		}

		/// <summary>
		/// 判断是否能访问
		/// </summary>
		public bool CanAccess(string FeedbackNodeName, FeedbackPur pur,Context context)
		{
			// The site level is read once per instance and cached. A missing parameter becomes the
			// empty string, so the query is not repeated.
			if(localSiteLevel==null)
			{
				object o = context.ExecuteScalar("select parameter_value from ApplicationParameter where parameter_name='系统级别'");
				if(o==null)
					localSiteLevel = "";
				else
					localSiteLevel = (string)o;
			}
			bool rtn = false;
			foreach(FeedbackFrame.FeedbackNodeRow node in frame.FeedbackNode)
			{
				
				// The first node row with this name decides the result. An unknown name returns
				// false, and so does a pur value that the switch does not handle.
				if(node.Name == FeedbackNodeName)
				{
					FeedbackPurview purview = new FeedbackPurview();
					switch(pur)
					{
						case FeedbackPur.Disp_pur:
							purview.FromString(node.Disp_pur);
							rtn = purview.CanAccess(localSiteLevel,context.Logon);
							break;
						case FeedbackPur.Reci_pur:
							purview.FromString(node.Reci_pur);
							rtn = purview.CanAccess(localSiteLevel,context.Logon);
							break;
						case FeedbackPur.Slct_pur:
							purview.FromString(node.Slct_pur);
							rtn = purview.CanAccess(localSiteLevel,context.Logon);
							break;
					}
					return rtn;
				}
			}			
			return rtn;

		}


		/// <summary>
		/// 取节点数据
		/// </summary>
		public DataRow[] GetNodeData(FeedbackNode node,  string filter, string orderby, int fromPos, int cnt,Context context)
		{
			// Paging by fromPos and cnt and the ordering are passed to FeedbackData as given.
			return feedbackdata.GetNodeData(node,filter,orderby,fromPos,cnt);

		}
		/// <summary>
		/// 取节点数据
		/// </summary>
		public DataRow[] GetNodeData(FeedbackNode node,string filter,Context context)
		{
			// This overload filters by the node's frame name rather than passing the FeedbackNode
			// itself.
			return feedbackdata.GetNodeData(node.FrameNode.Name,filter);
		}


		/// <summary>
		/// 取得指定节点行的数目
		/// </summary>
		public int GetNodeRowCount(FeedbackNode node,Context context)
		{
			return feedbackdata.GetNodeRowCount(node);
		}
		/// <summary>
		/// 取得指定节点符合条件的行的数目
		/// </summary>
		public int GetNodeRowCount(FeedbackNode node,string filter,Context context)
		{
			// The filter is passed unchanged to FeedbackData, which counts the node rows that
			// match it.
			return feedbackdata.GetNodeRowCount(node,filter);
		}
	}

}
