/*
 * Contract for an exchangeable item: list candidates under a context, expose its names, then
 * generate or accept its element.
 */
using System.Collections.Generic;
using Fetch.Common;
using Salary.Common.Context;


namespace Salary.Feedback
{
	public interface IExchangerEntity
	{
		NameValueCollection List(Context context);
		string ConfigName{get;}
		string EntityName{get;}
		string Display{get;}
		void GenerateElement(Context context);
		void AcceptElement(Context context);
	}
}
