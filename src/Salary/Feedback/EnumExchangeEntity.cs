/*
 * Exchanges an enumeration's definition through a DataSet saved as XML, and adds the rows of its
 * own value table when it has no proxy. PutAddtional loads table Enum_<enum_table> into the
 * outgoing DataSet. On accept, GetAddtional creates that table in the database if needed, deletes
 * its rows and copies the packaged rows into the target DataSet. PutEntityToBag and
 * GetElementFromBag store the DataSet as Main.xml and Schema.xml in the element folder.
 */
using Fetch.Common;
using Salary.Common;
using Salary.Common.Context;
using System;
using System.Data;
using System.IO;
using Salary.Common.DataSqlHelper;

namespace Salary.Feedback
{
	public class EnumExchangeEntity : DBExchangeEntity
	{
		public EnumExchangeEntity(Exchange _exchange, string name, string keyValue,string _display ):base(_exchange, name, keyValue, _display)
		{
		}

		/// <summary>
		/// 如果没有代理的枚举表，则考虑将真正的枚举表加入。
		/// </summary>
		protected override void GetAddtional(DataSet source,DataSet target,Salary.Common.Context.Context context) 
		{
			// The decision reads only the first row of the master table; a null, DBNull or empty
			// enum_proxy means the enum owns its table.
			object proxy = source.Tables[MasterTable].Rows[0]["enum_proxy"];
			object table = source.Tables[MasterTable].Rows[0]["enum_table"];
			if(proxy == null || proxy is DBNull || proxy.Equals("")) 
			{
				///如果该表不存在，则建表，然后将在发送包里面的行加到数据表里面。
				string newtable = "Enum_"+(string)table;
				// The name is concatenated into SQL below, so only word characters are accepted:
				// "Enum_Sex" passes and "Enum_a b" throws.
				if(!System.Text.RegularExpressions.Regex.IsMatch(newtable,@"^\w+$"))
					throw new ArgumentException("Enum table name is not a plain name: " + newtable);
				DataSet dsEnum = new DataSet();
				Context cont = context.Clone();
				IDbCommand cmd = cont.GetCommand();
				///非常的奇怪，当cont.db是一个非法的SQL的时候，会出现异常，而context.db的时候不会。
				DataTable dtschema = null;
				
				try {
					dtschema = cont.db.FillSchema(cmd,SchemaType.Source,dsEnum,newtable);
				}catch {
				}
				// A failed or empty schema read counts as a missing table, which is then created
				// with Code, Text and Sort columns in its own transaction on the cloned context.
				if(dtschema == null) 
				{
					cont.BeginTrans();
					try
					{
						TableBuilder tb = new TableBuilder(newtable);
						tb.AddColumn("Code",Salary.Common.Field.SupportedType.String,"50",true);
						tb.AddColumn("Text",Salary.Common.Field.SupportedType.String,"50",true);
						tb.AddColumn("Sort",Salary.Common.Field.SupportedType.Int,"9",true);
						tb.BuildTable(cont);
						cont.Commit();
					}
					catch
					{
						cont.Rollback();
						throw;
					}
				}
				context.ExecuteNonQuery("delete from " + newtable);
				foreach(DataRow dr in source.Tables[newtable].Rows) 
				{
					object[] objs = dr.ItemArray;
					object[] items;
					// Two-value rows, e.g. ("M","Male"), get a null third item so they fit the
					// three-column layout.
					if(objs.Length == 2) 
					{
						items = new Object[objs.Length + 1];
						for(int i=0;i<objs.Length;i++)
							items[i] = objs[i];
					} 
					else
						items = objs;
					target.Tables[newtable].Rows.Add(items);
				}
			}
		}

		protected override void PutAddtional(DataSet ds,Salary.Common.Context.Context context) 
		{
			object proxy = ds.Tables[MasterTable].Rows[0]["enum_proxy"];
			object table = ds.Tables[MasterTable].Rows[0]["enum_table"];
			if(proxy == null || proxy is DBNull || proxy.Equals("")) 
			{
				string newtable = "Enum_"+(string)table;
				IDbCommand cmd = context.GetCommand();
				context.db.Fill(cmd,ds,newtable);
			}
		}

		public override void PutEntityToBag(IExchangerEntity entity, DataSet ds) 
		{
			string element = exchange.ElementPath(entity);
			if(!System.IO.Directory.Exists(element))
				System.IO.Directory.CreateDirectory(element);
			ds.WriteXml(element + @"\Main.xml");
			/// 不能每次都制造schema写入，这是废话。
			if(!System.IO.File.Exists(element + @"\Schema.xml"))
				ds.WriteXmlSchema(element + @"\Schema.xml");
		}

		public override void GetElementFromBag(IExchangerEntity entity, DataSet ds) 
		{
			string element = exchange.ElementPath(entity);
			// Reading the schema first gives the loaded columns their declared types instead of
			// types inferred from the XML.
			ds.ReadXmlSchema(element + @"\Schema.xml");
			ds.ReadXml(element + @"\Main.xml");
		}
	}
}
