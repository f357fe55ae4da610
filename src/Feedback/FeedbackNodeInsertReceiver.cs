/*
 * Receives an insert feedback node. After SetFrameNode, Receive reads the frame node's match key
 * and lowercased object name and returns retNode. No branch assigns retNode, so the result is null
 * for every name. IsExtTab reports whether an ext_-prefixed table name has a row in ExtProperty,
 * and the ICommandCaller members return fixed values.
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
	///   插入
	/// 注意:没有删除修改自动生成的历史数据和版本数据
	/// </summary>
	public class FeedbackNodeInsertReceiver:ICommandCaller,Salary.Feedback.FeedbackNodeReceiver
	{
		private FeedbackFrame.FeedbackNodeRow framenode;
		private DataSet matchedObject ;
		public FeedbackNodeInsertReceiver()
		{
		}
		public void SetFrameNode(FeedbackFrame.FeedbackNodeRow framenode)
		{
			this.framenode =framenode;
		}
		public XmlNode Receive(Context context,RuntimeInfo  info,DataView receivedata)
		{
			// framenode must already be set through SetFrameNode; if the field is still null, this
			// line throws.
			string mk = framenode.FeedbackObjectRow.MatchKey;
			string  name = framenode.FeedbackObjectRow.ObjectName.ToLower();
			XmlNode retNode = null;
			switch(name)
			{
				case "employee":
				case "department":
				case "section":
					break;
				default:
					break;
			}
			return retNode;
		}
		/// <summary>
		/// 检测一个表是否是扩展表
		/// </summary>
		/// <param name="tabname"></param>
		/// <returns></returns>
		private bool IsExtTab(Context context,string tabname)
		{
			bool res = false;
			// Only ext_-prefixed names are looked up, with the prefix removed and the rest passed
			// through DBString. Other names return false without touching the database.
			if( tabname.StartsWith("ext_") )
			{
				context.ExecuteReader(string.Format("select * from ExtProperty where ext_name = {0}",context.db.DBString(tabname.Substring("ext_".Length))));
				if( context.Reader.Read() )
					res = true;
				// The context's shared reader is closed on both outcomes before returning.
				context.Reader.Close();
			}
			return res;
		}
		#region ICommandCaller 成员
		/// <summary>
		/// The description is the empty string, the style is OBJDefObj, the ID is 0 and the
		/// container is null.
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
