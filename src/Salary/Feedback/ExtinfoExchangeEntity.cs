/*
 * Rebuilds an extension table's structure from a package on accept. GetAddtional turns each
 * SubFldCfg row into an ExtTableField and reconciles these fields with the entries LoadSchema
 * returns. It then alters the table if it exists, or builds it otherwise.
 */
using Salary.Common;
using Salary.Common.Context;
using Salary.Common.Field;
using Salary.DataConfig.Field;
using System;
using System.Data;

namespace Salary.Feedback
{
	public class ExtinfoExchangeEntity : DBExchangeEntity
	{
		const string __FIELD_SORT_INDEX = "fld_sort_index";
		const string __FIELD_INUSE = "fld_inuse";
		const string __FIELD_CAN_BE_NULL = "fld_can_be_null";
		const string __FIELD_IS_UNIQUE = "fld_is_unique";
		const string __FIELD_TABLE = "fld_table_name";
		const string __FIELD_TYPE = "fld_type";
		const string __FIELD_NAME = "fld_name";
		const string __FIELD_STITLE = "fld_stitle";
		const string __FIELD_LTITLE = "fld_ltitle";
		const string __FIELD_LEN = "fld_len";
		const string __FIELD_ENUMTABLE = "fld_enum";
		public ExtinfoExchangeEntity(Exchange _exchange, string name, string keyValue,string _display ):base(_exchange, name, keyValue, _display)
		{
		}
		
		protected override void GetAddtional(DataSet source,DataSet target,Salary.Common.Context.Context context)
		{
			ExtTable et = new ExtTable(Display, context, true);
			et.Fields.Clear();
			DataTable dt = source.Tables["SubFldCfg"];
			// Rows are taken in fld_sort_index order, which fixes the field order. The name, type,
			// fld_is_unique, fld_inuse and fld_can_be_null values are cast without DBNull checks,
			// so they must be present.
			DataRow[] drs = dt.Select("1=1",__FIELD_SORT_INDEX);
			foreach(DataRow dr in drs) 
			{
				string name = (string)dr[__FIELD_NAME];
				SupportedType type = new SupportedType((string)dr[__FIELD_TYPE]);
				object oLen = dr[__FIELD_LEN];
				string len = oLen is DBNull?"":((string)oLen).Trim();
				object oStitle = dr[__FIELD_STITLE];
				string stitle = oStitle is DBNull?"":((string)oStitle).Trim();
				ExtTableField et_f = new ExtTableField(et, name.Trim(), type, len.Trim(), stitle.Trim());
				object oLtitle = dr[__FIELD_LTITLE];
				et_f.Alias = oLtitle is DBNull?"":((string)oLtitle).Trim();
				object oEnum = dr[__FIELD_ENUMTABLE];
				et_f.EnumID = oEnum is DBNull?0:(int)oEnum;
				object oIsUnique = dr[__FIELD_IS_UNIQUE];
				// An fld_is_unique of -1 turns Compare off and any other value turns it on; InUse
				// and CanBeNull are true only for a trimmed "y".
				if( (int)oIsUnique == -1 )
					et_f.Compare = false;
				else
					et_f.Compare = true;
				object oInuse = dr[__FIELD_INUSE];
				if(((string)oInuse).Trim() == "y")
					et_f.InUse = true;
				else
					et_f.InUse = false;
				object oCBN = dr[__FIELD_CAN_BE_NULL];
				if(((string)oCBN).Trim() == "y")
					et_f.CanBeNull = true;
				else
					et_f.CanBeNull = false;
				et.Fields.Add(et_f);
			}

			///建立到数据库。
			UnSchemedFieldCollection ufc = et.LoadSchema(context);
			ExtTableFieldCollection fields = et.Fields;
			for(int i=0;i<fields.Count;i++) {
				for(int j=0;j<ufc.Count;j++) {
					// Matching ignores case. The database type wins, a nullability difference
					// marks the field Modified, and the matched entry is removed so it is not
					// treated as extra.
					if(string.Compare(ufc[j].Name, fields[i].Name,true) == 0) {
						if(ufc[j].DataType != fields[i].DataType)
							fields[i].DataType = ufc[j].DataType;
						if(ufc[j].NullAble != fields[i].CanBeNull)
							fields[i].TableState = ExtTableField.State.Modified;
						ufc.RemoveAt(j);
						break;
					}
				}
			}
			// Entries left unmatched are added as fields built from their own name, type, length
			// and description.
			for(int i=0;i<ufc.Count;i++)
				fields.Add(new ExtTableField(et, ufc[i].Name, ufc[i].DataType, ufc[i].Len, ufc[i].Desc));
			if(et.TableExist)
				et.AlterTable(context);
			else
				et.BuildTable(context);
		}
	}
}
