/*
 * Moves a parameter definition and its current-value tables between the database and an exchange
 * bag on disk. PutAddtional fills each distinct instance table named in ParameterInstance into the
 * data set. PutEntityToBag writes the set as Main.xml plus a Schema.xml. GetElementFromBag reads
 * them back, and GetAddtional rebuilds the parameter from the master row, recreates each instance
 * table and copies its rows into the target set.
 */
using System;
using System.Collections.Specialized ;
using System.Data;
using System.IO;
using Fetch.Common;

using Salary.Rule.Parameter;
using Salary.Common.Context;
using Salary.Common.Field;
using Salary.Common.Param;

namespace Salary.Feedback
{
	public class ParameterExchangeEntity:DBExchangeEntity
	{
		public ParameterExchangeEntity(Exchange _exchange,string name,string keyValue,string _display) :base(_exchange,name,keyValue,_display) { }

		/// <summary>
		/// 读取参数当前值所在的表格。
		/// </summary>
		protected override  void PutAddtional(DataSet ds,Context context)
		{
			//参数当前值传递
			DataTable dt =ds.Tables["ParameterInstance"];
			// StringDictionary serves as a set, so a table named by several instance rows is
			// filled only once.
			StringDictionary sd = new StringDictionary();
			for(int i = 0;i < dt.Rows.Count ;i++)
			{
				string tblName = (string)dt.Rows[i]["instance_table"];
				if(!sd.ContainsKey(tblName)) sd.Add(tblName,tblName);
			}
			IDbCommand cmd;
			foreach(string key in sd.Keys)
			{
				cmd = context.GetCommand();
				context.db.Fill(cmd,ds,key);
			}
		}

		/// <summary>
		/// 读入参数类相关的表格。
		/// </summary>
		protected override void GetAddtional(DataSet source,DataSet target,Context context)
		{
			object o;
			DataTable dt=source.Tables[this.MasterTable];
			DataTable dtInstance = source.Tables["ParameterInstance"];
			//建立参数
			Parameter father = new Parameter(int.Parse(this.KeyValue),"");

			// Up to four division ids sit in columns 2 to 5 of the first master row; the first
			// DBNull ends the list, so divisions must be contiguous.
			for(int i=0;i<4;i++)
			{
				o = dt.Rows[0][2+i];
				if(o is System.DBNull) break;
				ParamDiv pdiv = new ParamDiv((int)o);
				DataTable paramdiv=source.Tables["ParamDiv"]; 
				// Needs a ParamDiv row for this id; an empty Select result throws
				// IndexOutOfRangeException.
				DataRow dtr = paramdiv.Select("param_div_id="+o)[0];
				pdiv.DataType= new SupportedType((string)dtr["param_div_type"]);
				father.Divs.Add(pdiv);
			}
		
			// Column 6 holds the value list as text, parsed only when not DBNull.
			o=dt.Rows[0][6];
			if(!(o is System.DBNull))
			{
				father.Vals = new UnSchemedFieldCollection();
				father.Vals.FromString(((string)o).Trim());
			}

			//参数当前值传递
			Context cxt = context.Clone();
			StringDictionary sd = new StringDictionary();
			for(int i = 0;i < dtInstance.Rows.Count ;i++)
			{
				string tblName = (string)dtInstance.Rows[i]["instance_table"];
				if(!sd.ContainsKey(tblName)) sd.Add(tblName,tblName);
			}
			ParameterInstance pin = new ParameterInstance();
			pin._Parameter = father;
			foreach(string tbl in sd.Keys)
			{
				try
				{
					// The drop fails when the table does not exist yet; that exception is
					// swallowed so CreateDataTable can still build the table.
					cxt.ExecuteNonQuery("drop table "+tbl);
				}
				catch{}
				pin.TblName = tbl;
				pin.CreateDataTable(context);
				foreach(DataRow dr in source.Tables[tbl].Rows)
					target.Tables[tbl].Rows.Add(dr.ItemArray);
			}
		}
		/// <summary>
		/// 生成文件并保存成xml放在bag中。
		/// </summary>
		public override  void PutEntityToBag(IExchangerEntity entity,DataSet ds)
		{
			string bagPath=exchange.ElementPath(entity);
			//首先检查有否包的目录，没有则生成之。

			if(!Directory.Exists(bagPath)) Directory.CreateDirectory(bagPath);

			//将数据写入xml文件中，将格式单独写一个文件。
			ds.WriteXml(bagPath+"\\Main.xml");
			// The schema is written only if absent, so later exports keep the first schema file.
			if(!File.Exists(bagPath+"\\Schema.xml"))
				ds.WriteXmlSchema(bagPath+"\\Schema.xml");
		}


		/// <summary>
		/// 读入文件，并引入数据
		/// </summary>
		public override void GetElementFromBag(IExchangerEntity entity,DataSet ds)
		{
			string bagPath=exchange.ElementPath(entity);
			// The schema is read before the data so ReadXml loads rows into the declared tables
			// rather than inferring columns.
			ds.ReadXmlSchema(bagPath+"\\Schema.xml");
			ds.ReadXml(bagPath+"\\Main.xml");
		}
	}
}
