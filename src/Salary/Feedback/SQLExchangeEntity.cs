/*
 * Runs the SQL script stored with the element as a series of statements.
 */
using Salary.Common.Expression;
using System.IO;
using System.Text;
using Salary.Common.Context;
namespace Salary.Feedback
{
	public class SQLExchangeEntity : FileExchangeEntity
	{
		/// <summary>
		/// 执行SQL文
		/// </summary>
		public override void AcceptElement(Context context)
		{
			string path = exchange.ElementPath(this) + "." + ResourceTag;
			using (StreamReader sr = new StreamReader(path, Encoding.UTF8))
			{
				string sql = "";
				string s;
				// Lines accumulate until one ends with ";", so "update t" followed by "set a=1;"
				// becomes one statement. Each statement is passed through Expression.ToSql before
				// it runs, and leftover text without a final ";" runs last.
				while ((s = sr.ReadLine()) != null)
				{
					sql += s + "\n";
					if(s.Trim().EndsWith(";")) 
					{
						sql = new Expression(sql).ToSql(context);
						context.ExecuteNonQuery(sql);
						sql = "";
					}
				}
				if(sql.Trim() != "")
					context.ExecuteNonQuery(new Expression(sql).ToSql(context));
			}
		}
		public SQLExchangeEntity(Exchange _exchange, string name, string keyValue,string Display ) : base(_exchange, name, keyValue, Display){ }
	}
}
