/*
 * Copies the rows of a received XML node into a new database table. The attribute names of the
 * first grandchild become string columns, and each child of the first child becomes a row, written
 * through context.db.Update in context's transaction. Import must run before tableName is read,
 * because CreateTempTable sets it. Its three steps depend on that order: the DataSet table takes
 * the generated name, and ReadXml fills that table. Values are read by index, so every row element
 * needs at least as many attributes as the first one, in the same positions.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

using Salary.Common.Context;
using Salary.Common.Field;
using Salary.Common.DataSqlHelper;
using Salary.DataAccess;
using Salary.DataConfig;
using Salary.DataModi;
using Salary.Common;

namespace Salary.Feedback.DataAccess
{
	public class DBImporter
	{
		
		public string tableName;
		[NonSerialized]
		private DataSet DS;
		[NonSerialized]
		private Context context;
		private XmlNode xml;
		private XmlAttributeCollection  xac;
		public DBImporter(Context context, XmlNode xml)
		{
			this.context=context;
			this.xml = xml;
			// The column template is the attribute set of xml.FirstChild.FirstChild; the
			// constructor throws if the node has no child or no grandchild.
			xac = xml.FirstChild.FirstChild.Attributes;
		}
		public void Import()
		{
			CreateTempTable();
			BuildBlankDS();
			ReadXml();
		}
		/// <summary>
		/// 根据xml文档字段名称创建临时表
		/// </summary>
		private void CreateTempTable()
		{
		     // A GUID in N format gives 32 hex digits without dashes, so each import gets its own
		     // name such as Temp followed by 32 hex characters.
		     tableName  =   "Temp"+Guid.NewGuid().ToString("N");
		
			TableBuilder tb = new TableBuilder(tableName);
			for(int i=0;i<xac.Count;i++)
				{
					// Each column is as wide as the longest value of that attribute position.
					int len=1;
					foreach(XmlNode node in xml.FirstChild.ChildNodes)
						len=Math.Max(len,node.Attributes[i].Value.Length);
					tb.AddColumn(xac[i].Name ,SupportedType.String,len.ToString(),true);
				}
			tb.BuildTable(context);
		}
		/// <summary>
		/// 根据xml文档建立空白DataSet对象，通过对DataSet的操作把数据更新
		/// update到数据库里
		/// </summary>
		private void BuildBlankDS()
		{
			DataSet ds = new DataSet();
			DataTable dt = new DataTable(this.tableName);
			for(int i=0;i<xac.Count;i++)
			{
				dt.Columns.Add(xac[i].Name,SupportedType.String.Type);
			}
			ds.Tables.Add(dt);
			this.DS = ds;
		}
		
		
		/// <summary>
		/// 读取xml文件把数据数据添加到空白dataset上再更新到数据库里的对应表里
		/// </summary>
		private void ReadXml()
		{
			object[] o = new object[xac.Count]  ;
			XmlNodeList nodeL = xml.FirstChild.ChildNodes;
			foreach(XmlNode node in nodeL)
			{
				for(int i=0;i<xac.Count;i++)
				{	
					// Values are taken by attribute position, not by name, so the i-th attribute
					// of each child goes into the i-th column.
					o[i] = node.Attributes[i].Value;
				}
				DataRow row = this.DS.Tables[0].NewRow();
				row.ItemArray = o;
				this.DS.Tables[0].Rows.Add(row);
			}
			// All collected rows are sent in one Update call on the context's connection and
			// transaction.
			context.db.Update(context.Connection,DS,context.Transaction);
		}
	}
}
