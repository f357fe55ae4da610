/*
 * Applies one received data row to an employee, department or section object according to mode.
 * Insert and update copy each feedback item's column into the object between BeginUpdate and
 * EndUpdate, and delete calls Delete. After a handled object, the row's mark column is set to the
 * logged-on DefaultDepartment; ext_ objects only receive that mark. The method returns true on
 * every path, including unknown modes and names.
 */
using System;
using System.Data;

using Salary.Common.Context;
using Salary.Common.Field;
using Salary.Common.ObjectDef;
using Salary.Common.Time;
using Salary.Common.Expression;
using Salary.DataAccess;
using Salary.Feedback.DataAccess;



namespace Salary.Feedback
{
	/// <summary>
	///        数据对象接收器
	/// </summary>

	/// <summary>
	///        对象的增删改
	/// </summary>
	public class DataObjReceiver
	{
		Context context;
		public DataObjReceiver(Context context)
		{
			this.context=context;
		}
		public bool Receive(int ObjectID,FeedbackFrame.FeedbackNodeRow fnr,DataRow receivedata,string mode)
		{
			// The name is matched case-sensitively here, unlike the lowercased names in the node
			// receivers.
			string name =fnr.FeedbackObjectRow.ObjectName;
			switch(mode)
			{
				case "insert":
				// Insert and update share one path, since both write the items through BeginUpdate
				// and EndUpdate on an object built from ObjectID.
				case "update":
					switch(name)
					{
						case "employee":
							Employee emp = new Employee(ObjectID);
							emp.SetEnv(context,new TimeScope(context));
							emp.BeginUpdate();
							foreach(FeedbackFrame.FeedbackItemRow fir in fnr.GetFeedbackItemRows())
								emp[fir.Desc] =receivedata[fir.Desc];
							emp.EndUpdate();
							// mark is written only after EndUpdate returns; an exception from
							// EndUpdate leaves the row unmarked.
							receivedata["mark"] = context.Logon["DefaultDepartment"];
							return true;
						case "department":
							Department dept = new Department(ObjectID);
							dept.SetEnv(context,new TimeScope(context));
							dept.BeginUpdate();
							foreach(FeedbackFrame.FeedbackItemRow fir in fnr.GetFeedbackItemRows())
								dept[fir.Desc] =receivedata[fir.Desc];
							dept.EndUpdate();
							receivedata["mark"] = context.Logon["DefaultDepartment"];
							return true;
						case "section":
							// A section ID packs department and section together: 1230045 gives
							// dep 123 and section 45, from 1230045 - 1230000.
							int dep = ObjectID/10000;
							Section sec = new Section(dep,(ObjectID - dep*10000));
							sec.SetEnv(context,new TimeScope(context));
							sec.BeginUpdate();
							foreach(FeedbackFrame.FeedbackItemRow fir in fnr.GetFeedbackItemRows())
								sec[fir.Desc] =receivedata[fir.Desc];
							sec.EndUpdate();
							receivedata["mark"] = context.Logon["DefaultDepartment"];
							return true;
						default:
							if(name.StartsWith("ext_"))
							{
								receivedata["mark"]=context.Logon["DefaultDepartment"];
								return true;
							}
							break;
					}
					break;
				case "delete":
					switch(name)
					{
						case "employee":
							Employee emp = new Employee(ObjectID);
							emp.SetEnv(context,new TimeScope(context));
							emp.Delete();
							receivedata["mark"] = context.Logon["DefaultDepartment"];
							return true;
						case "department":
							Department dept = new Department(ObjectID);
							dept.SetEnv(context,new TimeScope(context));
							dept.Delete();
							receivedata["mark"] = context.Logon["DefaultDepartment"];
							return true;
						case "section":
							int dep = ObjectID/10000;
							Section sec = new Section(dep,(ObjectID - dep*10000));
							sec.SetEnv(context,new TimeScope(context));
							sec.Delete();
							receivedata["mark"] = context.Logon["DefaultDepartment"];
							return true;
						default:
							if(name.StartsWith("ext_"))
							{
								receivedata["mark"]=context.Logon["DefaultDepartment"];
								return true;
							}
							break;
					}
					break;
				default:
					break;
			}
			// Unknown modes, and names without the ext_ prefix, fall through to here and also
			// return true with mark untouched.
			return true;
		}

	}
	
}
