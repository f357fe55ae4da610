/*
 * Receives an update feedback node and has the same shape as the delete receiver. SetFrameNode
 * stores the node. Receive lowercases the object name, iterates the received rows for employee,
 * department or section, and returns null in every case. IsExtTab checks an ext_-prefixed table
 * name against ExtProperty.
 */
using System;
using System.Data;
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
	///   修改
	/// 注意:没有删除修改自动生成的历史数据和版本数据
	/// </summary>
	public class FeedbackNodeUpdateReceiver:ICommandCaller,Salary.Feedback.FeedbackNodeReceiver
	{
		private FeedbackFrame.FeedbackNodeRow framenode;
		private DataSet matchedObject ;
		public FeedbackNodeUpdateReceiver()
		{
		}
		public void SetFrameNode(FeedbackFrame.FeedbackNodeRow framenode)
		{
			this.framenode =framenode;
		}
		public XmlNode Receive(Context context,RuntimeInfo  info,DataView receivedata)
		{
			
			string mk = framenode.FeedbackObjectRow.MatchKey;
			// ToLower makes the match case-insensitive, so an object named "Section" takes the
			// section branch.
			string  name = framenode.FeedbackObjectRow.ObjectName.ToLower();
			string[] tabs =null;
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
			// A name without the ext_ prefix returns false at once. Otherwise the remainder after
			// the prefix is looked up as ext_name.
			if( tabname.StartsWith("ext_") )
			{
				context.ExecuteReader(string.Format("select * from ExtProperty where ext_name = {0}",context.db.DBString(tabname.Substring("ext_".Length))));
				if( context.Reader.Read() )
					res = true;
				// The shared reader is closed whether or not a row matched.
				context.Reader.Close();
			}
			return res;
		}
		#region ICommandCaller 成员
		/// <summary>
		/// Returns null for the description; style OBJDefObj, ID 0 and a null container follow
		/// below.
		/// </summary>
		public string CallerDescription
		{
			get
			{
				return null;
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
