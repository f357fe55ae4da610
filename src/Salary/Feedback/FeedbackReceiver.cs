/*
 * Applies a feedback package to the salary database as a background task: it imports the package,
 * undoes an earlier import when back is set, or in CheckMode compares without the create, restore
 * and delete phases. Run opens the update and calls Receive, then ends the update, or cancels it
 * in CheckMode or on failure. Receive runs fixed phases: restore matched employees, create
 * unmatched units, sections and employees, update ordinary and extension-table nodes, then delete.
 * Each phase commits and opens a new transaction. The match DataSet maps source ids to local ids,
 * and NewObject writes new ids into it for the later phases.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using Fetch.Common;
using Salary.Common.Context;
using Salary.Common.Field;
using Salary.SystemFramework;
using Salary.Common.Time;
using Salary.Common.Etype;
using Salary.Common.Expression;
using Salary.DataAccess;
using Salary.DataModi.Import;
using Salary.Feedback.DataAccess.FeedbackFrame;

namespace Salary.Feedback
{
    /// <summary>
    /// Runs under BackgroundTaskContainer through IBackgroundTask. Every progress message and the
    /// final status are reported under _BackgroundTaskID, so the container has to set
    /// BackgroundTaskID before it calls Run.
    /// </summary>
    public class FeedbackReceiver : IBackgroundTask
    {
        /// <summary>
        /// Source of the node definitions (ListNode), of the DeptInfo, SecInfo and EmpInfo info
        /// tables whose stat column marks rows as 忽略, and of the per-node row data.
        /// </summary>
        Feedback feedback;
        /// <summary>
        /// Selects the undo direction. Node rows are read with state=-1 instead of state=1, the
        /// one-day dud03 shift is applied around the work, and extension-table writes and deletes
        /// swap roles.
        /// </summary>
        bool back;
        /// <summary>
        /// Holds the Dept, Sec and Emp tables that pair each source id with a local *_match id. A
        /// match of 0 means no local object exists yet. NewObject fills in those zeros in place,
        /// and the update and delete phases act only on nonzero matches.
        /// </summary>
        public DataSet match;
        /// <summary>
        /// Its DocumentElement is handed to ImportNormalExecutor and to extension properties.
        /// UpdateNormalNode reads it without a null test, so it must be set whenever a normal node
        /// has rows to import.
        /// </summary>
        public Salary.Common.ExecuteInfo.ExceuteInformation eif;
        /// <summary>
        /// Owns the Context used for every query and transaction. Run brackets the whole task with
        /// its BeginUpdate and then EndUpdate or CancelUpdate.
        /// </summary>
        Update update;

        FeedbackData data
        {
            get
            {
                return feedback.feedbackdata;
            }
        }

        Context context
        {
            get
            {
                return update.Context;
            }
        }

        /// <summary>
        /// When true, Receive skips Restore, NewObject and DelNode, and extension writes call
        /// AppendExeInfo instead of SaveDirect. Run then calls CancelUpdate where it would
        /// otherwise call EndUpdate.
        /// </summary>
        public bool CheckMode = false;

        /// <summary>
        /// Only stores the references; nothing is read or written until Run or Receive is called.
        /// </summary>
        public FeedbackReceiver(Feedback feedback, bool back, DataSet match, Salary.Common.ExecuteInfo.ExceuteInformation eif, Update update)
		{
            this.feedback = feedback;
            this.back = back;
            this.match = match;
            this.eif = eif;
            this.update = update;

		}

        /// <summary>
        /// Each phase ends with Commit followed by BeginTrans, so a transaction is always left open
        /// for the next phase and for Run's EndUpdate or CancelUpdate. A failure is rethrown
        /// wrapped in an Exception with an empty message, with the real cause as InnerException.
        /// </summary>
        public void Receive() 
        {
            if (back)
            {
                string deptID = "0";
                // Builds a comma list of dept_id_match values after a leading 0, e.g. 0,12,0,37;
                // unmatched departments appear as 0, and the leading 0 keeps the list well formed
                // when the Dept table is empty.
                for (int i = 0; i < match.Tables["Dept"].Rows.Count; i++)
                {
                    int deptIDmatch = (int)match.Tables["Dept"].Rows[i]["dept_id_match"];
                    deptID += ",";
                    deptID += deptIDmatch;
                }
                // Today's date rendered as a database literal. The update below touches only
                // departmentunfix rows that begin exactly today, whose implement/disable window
                // covers today and whose dud03 is set.
                string DBcurdate = context.db.DBString(Salary.Common.Time.TimeController.CurrentDate(context));
                // For example, a matched unit whose current dud03 is the 10th holds the 9th while
                // the undo runs and is set back to the 10th by the finally block.
                string sqlstr = "update departmentunfix set dud03=dateadd(day,-1,dud03) where dept_id in (" + deptID + ")"
                    + "  and departmentunfix.bgn_date="
                    + DBcurdate
                    + " and departmentunfix.implement_date<=" + DBcurdate + " and departmentunfix.disable_date>=" + DBcurdate+" and dud03 is not null";
                context.ExecuteNonQuery(sqlstr);
                // The shift is committed on its own, so that after a failure below the failed
                // phase can be rolled back and the shift still be reversed.
                context.Commit();
                context.BeginTrans();
            }
            if (!CheckMode)
                BackgroundTaskContainer.SetMessage(_BackgroundTaskID, "开始导入...");
            else
                BackgroundTaskContainer.SetMessage(_BackgroundTaskID, "开始比较...");
            try
            {
                // The feedback data connection stays open across all phases. The finally block
                // closes it even when Open itself throws.
                feedback.FeedbackData.AccessCon.Open();

                // Restore and NewObject must run before UpdateNode, because UpdateNormalNode and
                // UpdateExtNode only handle rows whose match is nonzero. Objects created here are
                // therefore updated in the same run.
                if (!CheckMode)
                {
                    Restore();
                    context.Commit();
                    context.BeginTrans();
                    NewObject();
                    context.Commit();
                    context.BeginTrans();
                }
                // UpdateNode also commits after each node, so nodes processed before a failing
                // node stay committed.
                UpdateNode();
                context.Commit();
                context.BeginTrans();
                if (!CheckMode)
                {
                    // Deletion runs last, after the updates have been applied to the same matched
                    // objects.
                    DelNode();
                    context.Commit();
                    context.BeginTrans();
                }
            }
            catch (Exception e)
            {
                // The failed phase is rolled back before finally reverses the shift of an undo.
                if (back)
                {
                    // Discards only the work of the phase still open, then opens a fresh
                    // transaction so the finally block has one to run its reverse shift in.
                    context.Rollback();
                    context.BeginTrans();
                }
                // The empty message keeps the caller's text neutral; the original exception
                // travels as InnerException to Run, which reports it.
                throw new Exception("", e);
            }
            finally 
            {
               feedback.FeedbackData.AccessCon.Close();
                // Reverses the one-day shift applied at the start of an undo, after a failure
                // too, so dud03 is never left shifted by one day.
                if (back)
                {
                    // The id list is rebuilt from match the same way as at the start, with a
                    // leading 0 and 0 for each unmatched unit.
                    string deptID = "0";
                    for (int i = 0; i < match.Tables["Dept"].Rows.Count; i++)
                    {
                        int deptIDmatch = (int)match.Tables["Dept"].Rows[i]["dept_id_match"];
                        deptID += ",";
                        deptID += deptIDmatch;
                    }
                    string DBcurdate = context.db.DBString(Salary.Common.Time.TimeController.CurrentDate(context));
                    // Adds back the day subtracted at the start, under the same date filter, and
                    // commits it on its own.
                    string sqlstr = "update departmentunfix set dud03=dateadd(day,1,dud03) where dept_id in (" + deptID + ")"
                        + "  and departmentunfix.bgn_date="
                        + DBcurdate
                        + " and departmentunfix.implement_date<=" + DBcurdate + " and departmentunfix.disable_date>=" + DBcurdate + " and dud03 is not null";
                    context.ExecuteNonQuery(sqlstr);
                    context.Commit();
                    context.BeginTrans();
                }
            }
        }

        /// <summary>
        /// For each Emp match row with a nonzero local id, it asks Employeefix whether that
        /// employee has a record covering today. Ids with no such record are gathered and passed in
        /// one call to ObjectRestore.Restore, with today as both dates. Progress is reported every
        /// 100 rows, showing the loop index.
        /// </summary>
        public void Restore()
        {
            DateTime DB_Cur = Salary.Common.Time.TimeController.CurrentDate(context);
            // {0} is today's literal, used four times for the bgn/end and implement/disable
            // windows; {1} is the local employee id.
            string restoresql = "select emp_id from Employeefix where bgn_date<={0} and end_date>={0} and implement_date<={0} and disable_date>={0} and emp_id={1}";
            ArrayList al = new ArrayList();
            DataRow[] rs = match.Tables["Emp"].Select("emp_id_match<>0");
            string info = "正在恢复人员，已经恢复{0}人，共" + rs.Length + "人";
            int count = 0;
            for (int i = 0; i < rs.Length; i++)
            {
                count++;
                object sc = context.ExecuteScalar(string.Format(restoresql, context.db.DBString(DB_Cur), rs[i]["emp_id_match"]));
                // A null scalar is taken to mean no current record, so the employee is queued for
                // restore.
                if (sc == null)
                    al.Add(rs[i]["emp_id_match"]);
                if (count == 100)
                {
                    count = 0;
                    BackgroundTaskContainer.SetMessage(_BackgroundTaskID, string.Format(info, i));
                }
            }
            if (al.Count > 0)
            {
                // ToArray(typeof(int)) needs every collected value to be a boxed int, so the
                // emp_id_match column has to be Int32.
                int[] rids = (int[])al.ToArray(typeof(int));
                Salary.DataAccess.ObjectRestore.Restore(DataTableCategoryEnum.Emp, rids, DB_Cur, DB_Cur, update.Context);
            }
        }

        /// <summary>
        /// Works in three passes: units, then sections, then employees. Sections look up their
        /// unit's local id and employees look up both, so each pass depends on the ids the earlier
        /// ones wrote into match. Each pass reports progress after every 100 unmatched rows.
        /// </summary>
        private void NewObject()
        {
            DataRow[] drs = match.Tables["Dept"].Select("dept_id_match=0");
            string info = "正在增加单位，已经增加{0}个，共" + drs.Length + "个";
            int count = 0, count1 = 0;
            for (int i = 0; i < drs.Length; i++)
            {
                count++;
                DataRow[] neededDept = feedback.DeptInfo.Select("dept_id = " + drs[i]["dept_id"]);
                // An object is created only when its source id has exactly one info row and that
                // row is not marked 忽略. Otherwise the match stays 0 and later phases skip it.
                if (neededDept.Length == 1 && (String)neededDept[0]["stat"] != "忽略")
                {
                    // Built with id 0; the id it gets is read from IDS[0] after EndUpdate and
                    // stored in match.
                    Department dept = new Department(0);
                    dept.SetEnv(context, new Salary.Common.Time.TimeScope(context));
                    dept.BeginUpdate();
                    dept[DataField.DeptName.FieldDesc] = neededDept[0]["dept_name"];
                    // Copies every info column whose DataField belongs to DepartmentFix or
                    // DepartmentUnFix and is neither fix nor ext. All other columns, including the
                    // name already set, are skipped.
                    for (int j = 0; j < feedback.DeptInfo.Columns.Count; j++)
                    {
                        Salary.Common.Field.DataField field = new Salary.Common.Field.DataField(feedback.DeptInfo.Columns[j].ColumnName,"");
                        if ((field.Table !=Salary.Common.Field.DataTable.DepartmentFix &&
                              field.Table != Salary.Common.Field.DataTable.DepartmentUnFix) ||
                            field.IsFix || field.IsExt)
                            continue;
                        dept[field] = neededDept[0][j];
                    }
                    dept.EndUpdate();
                    count1++;
                    // drs holds rows of match's Dept table itself, so the section and employee
                    // passes below see this new id through their Select calls.
                    drs[i]["dept_id_match"] = dept.IDS[0];
                }
                if (count == 100)
                {
                    count = 0;
                    BackgroundTaskContainer.SetMessage(_BackgroundTaskID, string.Format(info, count1));
                }
            }
            drs = match.Tables["Sec"].Select("sec_id_match=0");
            info = "正在增加部门，已经增加{0}个，共" + drs.Length + "个";
            count = 0;
            count1 = 0;
            for (int i = 0; i < drs.Length; i++)
            {
                count++;
                DataRow[] neededObject = feedback.SecInfo.Select("dept_id = " + drs[i]["dept_id"] + " and sec_id = " + drs[i]["sec_id"]);
                if (neededObject.Length == 1 && (String)neededObject[0]["stat"] != "忽略")
                {
                    int deptid = 0;
                    // A section whose unit has no match, because the unit was ignored or missing,
                    // is not created.
                    DataRow[] myDr = match.Tables["Dept"].Select("dept_id=" + neededObject[0]["dept_id"]);
                    if (myDr.Length == 1)
                        deptid = (int)myDr[0]["dept_id_match"];
                    if (deptid == 0)
                        continue;

                    // Created under the unit's local id with section id 0; the id assigned is read
                    // back from IDS[0].
                    Section sec = new Section(deptid, 0);
                    sec.SetEnv(context, new Salary.Common.Time.TimeScope(context));
                    count1++;
                    sec.BeginUpdate();
                    sec[DataField.SecName.FieldDesc] = neededObject[0]["sec_name"];
                    for (int j = 0; j < feedback.SecInfo.Columns.Count; j++)
                    {
                        Salary.Common.Field.DataField field = new Salary.Common.Field.DataField(feedback.SecInfo.Columns[j].ColumnName, "");
                        // Only columns that map to the Section table and are neither fix nor ext
                        // are copied.
                        if (field.Table != Salary.Common.Field.DataTable.Section ||
                            field.IsFix || field.IsExt)
                            continue;
                        sec[field] = neededObject[0][j];
                    }
                    sec.EndUpdate();
                    // Both matches are written, so later lookups that require dept_id_match<>0 and
                    // sec_id_match<>0 find this row.
                    drs[i]["dept_id_match"] = deptid;
                    drs[i]["sec_id_match"] = sec.IDS[0];
                }
                // A skipped section leaves the count unchecked, so it may have passed 100.
                if (count >= 100)
                {
                    count = 0;
                    BackgroundTaskContainer.SetMessage(_BackgroundTaskID, string.Format(info, count1));
                }
            }
            count = 0;
            count1 = 0;
            drs = match.Tables["Emp"].Select("emp_id_match=0");
            info = "正在增加个人，已经增加{0}个，共" + drs.Length + "个";
            for (int i = 0; i < drs.Length; i++)
            {
                count++;
                DataRow[] neededEmp = feedback.EmpInfo.Select("emp_id = " + drs[i]["emp_id"]);
                if (neededEmp.Length == 1 && (String)neededEmp[0]["stat"] != "忽略")
                {
                    int deptid = 0;
                    int secid = 0;
                    // The employee's unit is resolved through match. When EmpInfo has a sec_id
                    // column, the section must resolve as well, or the employee is skipped.
                    DataRow[] myDr = match.Tables["Dept"].Select("dept_id=" + neededEmp[0]["dept_id"]);
                    if (myDr.Length == 1)
                        deptid = (int)myDr[0]["dept_id_match"];
                    if (deptid == 0)
                        continue;
                    if (neededEmp[0].Table.Columns.Contains("sec_id"))
                    {
                        DataRow[] myDr1 =match.Tables["Sec"].Select("dept_id=" + neededEmp[0]["dept_id"] + " and sec_id=" + neededEmp[0]["sec_id"]);
                        if (myDr1.Length == 1)
                            secid = (int)myDr1[0]["sec_id_match"];
                        if (secid == 0)
                            continue;
                    }

                    Employee emp = new Employee(0);
                    emp.SetEnv(context, new Salary.Common.Time.TimeScope(context));
                    emp.BeginUpdate();
                    emp[DataField.EmpName.FieldDesc] = neededEmp[0]["emp_name"];
                    // Without an etype_id column, the etype is narrowed from the full "*0"
                    // selection. It is intersected with the etype of each non-extension employee
                    // node that holds data for this employee, stopping once one remains. If sets
                    // {3,5,7} and {5,7,9} apply, ec ends as {5,7} and its first entry is used.
                    if (!neededEmp[0].Table.Columns.Contains("etype_id"))
                    {
                        FeedbackNode[] nodes = feedback.ListNode();
                        EtypeCollection ec = (new EtypeSelection("*0")).AllEtypes;
                        for (int j = 0; j < nodes.Length; j++)
                        {
                            if (nodes[j].Type == "扩展表")
                                continue;
                            // A node with no etype does not narrow the set.
                            if (nodes[j].Etype == "" || nodes[j].Etype == null)
                                continue;
                            if (string.Compare(nodes[j].FrameNode.FeedbackObjectRow.ObjectName, "employee", true) == 0 &&
                        data.Contains((int)neededEmp[0]["emp_id"], nodes[j].FrameNode.Name))
                            {
                                ec = ec.And((new EtypeSelection(nodes[j].Etype)).AllEtypes);
                                if (ec.Count == 1)
                                    break;
                            }
                        }
                        // If the intersection becomes empty, the employee gets etype id 0.
                        int etypeid = 0;
                        if (ec.Count > 0)
                            etypeid = ec[0].ID;

                        emp[DataField.EtypeID.FieldDesc] = etypeid;
                    }
                    else
                        emp[DataField.EtypeID.FieldDesc] =neededEmp[0]["etype_id"];
                    emp[DataField.DeptID.FieldDesc] = deptid;
                    // Without a sec_id column in EmpInfo, the employee is placed in the fixed
                    // section id 1000.
                    if (!neededEmp[0].Table.Columns.Contains("sec_id"))
                        emp[DataField.SecID.FieldDesc] = 1000;
                    else
                        emp[DataField.SecID.FieldDesc] = secid;
                    emp.EndUpdate();
                    drs[i]["emp_id_match"] = emp.IDS[0];
                    count1++;
                }
                if (count >= 100)
                {
                    count = 0;
                    BackgroundTaskContainer.SetMessage(_BackgroundTaskID, string.Format(info, count1));
                }
            }
        }

        /// <summary>
        /// Makes three passes over the 删除 nodes: employees, then sections, then units, so
        /// dependents are removed before the objects that contain them. Each pass reads every row
        /// of every such node, but acts only on rows of its own object type. count is shared across
        /// all passes and reset each time it reaches 100.
        /// </summary>
        private void DelNode()
        {
            int count = 0;
            int count1 = 0;
            FeedbackNode[] nodes = feedback.ListNode();
            //先删除个人
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i].Type == "删除")
                {
                    // A delete node with no data in the package is skipped.
                    if (!data.Contains(nodes[i].FrameNode.Name))
                        continue;
                    int state = 1;
                    if (back)
                        state = -1;
                    // State 1 rows are deleted on import; on undo the state -1 rows are used
                    // instead.
                    DataRow[] drs = data.GetNodeData(nodes[i].FrameNode.Name, "state="+state);
                    if (drs.Length == 0)
                        continue;
                    string info = "正在删除，已经删除{0}个，共" + drs.Length + "个";
                    foreach (DataRow dr in drs)
                    {
                        count++;
                        if (string.Compare(nodes[i].FrameNode.FeedbackObjectRow.ObjectName, "employee", true) == 0)
                        {
                            int id = int.Parse(dr["emp_id"].ToString());
                            // Deletes only when exactly one non-ignored info row exists and the
                            // match is nonzero.
                            if (feedback.EmpInfo.Select("emp_id =" + id+" and stat<>'忽略'").Length == 1)
                            {
                                DataRow[] myDr = match.Tables["Emp"].Select("emp_id=" + id);
                                if (myDr.Length == 1)
                                {
                                    id = (int)myDr[0]["emp_id_match"];

                                    // A match of 0 means no local employee exists, so there is
                                    // nothing to delete.
                                    if (id != 0)
                                    {
                                        Employee emp = new Employee(id);
                                        emp.SetEnv(context, new Salary.Common.Time.TimeScope(context));
                                        emp.Delete();
                                        count1++;
                                    }
                                }
                            }
                        }
                        if (count == 100)
                        {
                            count = 0;
                            BackgroundTaskContainer.SetMessage(_BackgroundTaskID, string.Format(info, count1));
                        }

                    }
                }
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i].Type == "删除")
                {
                    if (!data.Contains(nodes[i].FrameNode.Name))
                        continue;
                    int state = 1;
                    if (back)
                        state = -1;
                    DataRow[] drs = data.GetNodeData(nodes[i].FrameNode.Name, "state=" + state);
                    if (drs.Length == 0)
                        continue;
                    string info = "正在删除，已经删除{0}个，共" + drs.Length + "个";
                    foreach (DataRow dr in drs)
                    {
                        count++;
                        if (string.Compare(nodes[i].FrameNode.FeedbackObjectRow.ObjectName, "section", true) == 0)
                        {
                            int deptid = int.Parse( dr["dept_id"].ToString());
                            int secid = int.Parse(dr["sec_id"].ToString());
                            if (feedback.SecInfo.Select("dept_id =" +deptid+" and sec_id="+secid+" and stat<>'忽略'").Length == 1)
                            {
                                // Both matches must be nonzero for the section to be resolved.
                                DataRow[] myDr = match.Tables["Sec"].Select("dept_id=" + deptid+" and sec_id="+secid+" and dept_id_match<>0 and sec_id_match<>0");
                                if (myDr.Length == 1)
                                {
                                    deptid = (int)myDr[0]["dept_id_match"];
                                    secid = (int)myDr[0]["sec_id_match"];
                                    if (deptid != 0)
                                    {
                                        Section sec = new Section(deptid,secid);
                                        sec.SetEnv(context, new Salary.Common.Time.TimeScope(context));
                                        sec.Delete();
                                        count1++;
                                    }
                                }
                            }
                        }
                        if (count == 100)
                        {
                            count = 0;
                            BackgroundTaskContainer.SetMessage(_BackgroundTaskID, string.Format(info, count1));
                        }

                    }
                }
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i].Type == "删除")
                {
                    if (!data.Contains(nodes[i].FrameNode.Name))
                        continue;
                    int state = 1;
                    if (back)
                        state = -1;
                    DataRow[] drs = data.GetNodeData(nodes[i].FrameNode.Name,"state=" + state);
                    if (drs.Length == 0)
                        continue;
                    string info = "正在删除，已经删除{0}个，共" + drs.Length + "个";
                    foreach (DataRow dr in drs)
                    {
                        count++;
                        if (string.Compare(nodes[i].FrameNode.FeedbackObjectRow.ObjectName, "department", true) == 0)
                        {
                            int id = int.Parse(dr["dept_id"].ToString());
                            // A unit follows the same rule as employees: exactly one non-ignored
                            // info row and a nonzero match.
                            if (feedback.DeptInfo.Select("dept_id =" + id + " and stat<>'忽略'").Length == 1)
                            {
                                DataRow[] myDr = match.Tables["Dept"].Select("dept_id=" + id);
                                if (myDr.Length == 1)
                                {
                                    id = (int)myDr[0]["dept_id_match"];

                                    if (id != 0)
                                    {
                                        Department dept = new Department(id);
                                        dept.SetEnv(context, new Salary.Common.Time.TimeScope(context));
                                        dept.Delete();
                                        count1++;
                                    }
                                }
                            }
                        }
                        if (count == 100)
                        {
                            count = 0;
                            BackgroundTaskContainer.SetMessage(_BackgroundTaskID, string.Format(info, count1));
                        }

                    }
                }
        }

        /// <summary>
        /// Each node that is not 删除 goes to UpdateExtNode if it is 扩展表 and to UpdateNormalNode
        /// otherwise. The commit after each node keeps earlier nodes when a later one throws,
        /// because Receive rolls back only the transaction still open.
        /// </summary>
        private void UpdateNode()
        {
            FeedbackNode[] nodes = feedback.ListNode();
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i].Type == "删除")
                    continue;
                if (nodes[i].Type == "扩展表")
                    UpdateExtNode(context, nodes[i]);
                else
                    UpdateNormalNode(context, nodes[i]);
                context.Commit();
                context.BeginTrans();
            }
        }

        /// <summary>
        /// Collects the node's rows for the current state and picks key columns by object type. It
        /// builds import items from the node's feedback items and copies each row whose object is
        /// not ignored and is matched into dt_import, with keys rewritten to local ids. It then
        /// runs ImportNormalExecutor in batch mode, and throws on errors or when the batch returns
        /// false.
        /// </summary>
        private void UpdateNormalNode(Context context, FeedbackNode node)
        {
            int state = 1;
            if (back)
                state = -1;
            System.Data.DataRow[] _rows = data.GetNodeData(node.FrameNode.Name, "state="+state);
            if (_rows.Length == 0)
                return;
            // The full node table supplies the schema that dt_import clones.
            System.Data.DataTable dt_node = data.GetNodeData(node.FrameNode.Name) as System.Data.DataTable;
            if (dt_node == null)
                return;
            // condition is formatted with the key values, so keys {4,2} on a section node give
            // "dept_id=4 and sec_id=2". condition1 requires nonzero matches.
            string condition="";
            string condition1 = "";
            object[] keys=null;
            string[] key_names=null;
            System.Data.DataTable dt_tar = null;
            string table_name = "";
            //单位
            Import import = new Import();
            // The object name must be department, section or employee (case-insensitive). For any
            // other name, key_names stays null and the key loops below throw.
            if (string.Compare(node.FrameNode.FeedbackObjectRow.ObjectName, "department", true) == 0)
            {
                import.Target = Salary.Common.Field.DataTableCategoryEnum.Dept;
                condition = "dept_id={0}";
                condition1 = "dept_id_match<>0";
                keys=new object[1];
                key_names = new string[1] { "dept_id"};

                dt_tar = feedback.DeptInfo;
                table_name = "Dept";
            }

            //部门
            if (string.Compare(node.FrameNode.FeedbackObjectRow.ObjectName, "section", true) == 0)
            {
                import.Target = Salary.Common.Field.DataTableCategoryEnum.Sec;
                condition = "dept_id={0} and sec_id={1}";
                condition1 = "dept_id_match<>0 and sec_id_match<>0";
                key_names = new string[2] { "dept_id", "sec_id" };
                keys = new object[2];
                dt_tar = feedback.SecInfo;
                table_name = "Sec";
            }

            if (string.Compare(node.FrameNode.FeedbackObjectRow.ObjectName, "employee", true) == 0)
            {
                import.Target = Salary.Common.Field.DataTableCategoryEnum.Emp;
                condition = "emp_id={0}";
                condition1 = "emp_id_match<>0";
                key_names = new string[1] { "emp_id" };
                keys = new object[1];
                dt_tar = feedback.EmpInfo;
                table_name = "Emp";
            }

            FeedbackItemRow[] its = node.FrameNode.GetFeedbackItemRows();
            // The first etype of the node's selection is the one used to resolve each column to a
            // field, so the selection must not be empty.
            EtypeSelection es = new EtypeSelection(node.FrameNode.Etype);
            EtypeData ed = es.AllEtypes[0];
            TimeScope ts = new TimeScope(context);
            for (int i = 0; i < its.Length; i++)
            {
                ImportItem ii = new ImportItem();
                ii.ColName = its[i].Name;
                // The dud03 column is never imported.
                if(ii.ColName =="dud03")
                    continue;
                ii.Target = Salary.DataConfig.Field.FieldDictionary.GetField(new DataField(its[i].Name, ""), ed, ts, context);
                // Items whose column is one of the key names are flagged IsKey, so the executor
                // can locate the target object.
                for (int j = 0; j < key_names.Length; j++)
                    if (key_names[j] == its[i].Name)
                    {
                        ii.IsKey = true;
                        break;
                    }
                import.Items.Add(ii);
            }

            // Clone copies the schema only; dt_import starts empty.
            System.Data.DataTable dt_import = dt_node.Clone();
            bool _mapDeptSec = false;
            // Employee rows that carry a dept_id column also get their unit and section remapped
            // below.
            if (string.Compare(node.FrameNode.FeedbackObjectRow.ObjectName, "employee", true) == 0&&dt_node.Columns["dept_id"]!=null)
                _mapDeptSec = true;
            foreach (DataRow dr in _rows)
            {
                for (int i = 0; i < key_names.Length; i++)
                    keys[i] = dr[key_names[i]];
                if (dt_tar.Select("(" + string.Format(condition, keys) + ") and stat<>'忽略'").Length == 1)
                {
                    DataRow[] rels = match.Tables[table_name].Select("(" + string.Format(condition, keys) + ") and (" + condition1 + ")");
                    if (rels.Length == 1)
                    {
                        DataRow r = dt_import.NewRow();
                        // The whole source row is copied, then each key is overwritten with its
                        // match. For example, emp_id 17 with emp_id_match 305 is imported as 305.
                        r.ItemArray = dr.ItemArray;
                        for (int i = 0; i < key_names.Length; i++)
                            r[key_names[i]] =(int) rels[0][key_names[i] + "_match"];

                        // The row is added to dt_import only after its unit and section are
                        // mapped, so a row whose unit or section has no match is not imported.
                        if (_mapDeptSec)
                        {
                            // The source unit id is kept because match's Sec table is keyed by
                            // source dept_id, not by the local id just written.
                            int _deptid = (int)r["dept_id"];
                            int _secid=0;
                            DataRow[] rels1 = match.Tables["Dept"].Select("dept_id=" + r["dept_id"] + " and dept_id_match<>0");
                            if (rels1.Length != 1)
                                continue;
                            r["dept_id"] = rels1[0]["dept_id_match"];

                            if (r.Table.Columns.Contains("sec_id"))
                            {
                                DataRow[] rels2 = match.Tables["Sec"].Select("dept_id=" + _deptid + " and sec_id=" + r["sec_id"] + " and sec_id_match<>0 and dept_id_match<>0");
                                if (rels2.Length == 1)
                                    _secid = (int)rels2[0]["sec_id_match"];
                                if (_secid == 0)
                                    continue;
                                r["sec_id"] = _secid;
                            }
                        }
                        dt_import.Rows.Add(r);


                    }
                }
            }
            // If no row survived the filters, nothing is imported and no message is shown.
            if (dt_import.Rows.Count == 0)
                return;
            string _message = "";
            if (!CheckMode)
                _message = "正在修改" + node.FrameNode.Name;
            else
                _message = "正在比较" + node.FrameNode.Name;
            BackgroundTaskContainer.SetMessage(_BackgroundTaskID, _message);
            import.Name = node.FrameNode.Name;
            IMatrix imatrix = new Fetch.Common.DataTableToIMatrix(dt_import);
           
            RuntimeInfo ri = new RuntimeInfo(context);
            // Unit 0 and the "*0" etype selection are passed as the runtime scope of the import.
            ri.DeptID = 0;
            ri.EC = (new EtypeSelection("*0")).AllEtypes;
            ImportNormalExecutor ine = new ImportNormalExecutor(import, ri, ts, imatrix, eif.DocumentElement, update);
            ine.NeedCheck = false;
            // Pre-existing error messages or a false result from ExecuteInBatchMode both throw.
            // The message is the node name followed by the error lines, one per line.
            if (ine.ErrorMessages.Length == 0 && ine.ExecuteInBatchMode())
                return;
            throw new Exception(node.FrameNode.Name + "\r\n" + string.Join("\r\n", ine.ErrorMessages));

        }

        /// <summary>
        /// For each non-ignored, matched employee in EmpInfo, it takes that employee's rows for
        /// this node and state, ordered by sort_index then implement_date, and writes them into the
        /// matched employee's extension table. Employees with stat 全信息 or 增加 count as new: their
        /// rows are accepted whole on import and deleted on undo. For other employees, each row is
        /// written or deleted depending on its disable_date.
        /// </summary>
        private void UpdateExtNode(Context context, FeedbackNode node)
        {
            string _message = "";
            if (!CheckMode)
                _message = "正在修改" + node.FrameNode.Name;
            else
                _message = "正在比较" + node.FrameNode.Name;
            BackgroundTaskContainer.SetMessage(_BackgroundTaskID, _message);

            if (!data.Contains(node.FrameNode.Name))
                return;

            int state = 1;
            if (back)
                state = -1;

            System.Data.DataTable dt = feedback.EmpInfo;
            string table_name = "Emp";
            Salary.DataConfig.Field.ExtTable et = new Salary.DataConfig.Field.ExtTable(node.FrameNode.Name, context);

            DataRow[] rows = dt.Select("stat<>'忽略'");
            TimeScope ts = new TimeScope(context);
            RuntimeInfo ri = new RuntimeInfo();
            ri.Time = new TimeScope(context);
            // The node's etype and condition narrow ri, so dutyperson holds only employees in the
            // node's scope. Its entries are compared by their first element.
            if (!node.FrameNode.IsEtypeNull())
                ri.EC = new EtypeSelection(node.FrameNode.Etype).AllEtypes;
            if (!node.FrameNode.IsConditionNull())
                ri.AddtionalCondition =new Expression(node.FrameNode.Condition);
            int[][] dutyperson = ri.QuickIDs(Salary.Common.Field.DataTable.EmployeeFix, context);
            
            for (int i = 0; i < rows.Length; i++)
            {
                int id = int.Parse(rows[i]["emp_id"].ToString());
            

                DataRow[] myDr = match.Tables[table_name].Select("emp_id=" + id + " and emp_id_match<>0");
                if (myDr.Length == 1)
                {
                    bool newFlag = false;
                    int id1 = (int)myDr[0]["emp_id_match"];

                     // newFlag decides between whole-set acceptance or removal and the per-row
                     // logic below.
                     if ((string)rows[i]["stat"] == "全信息" || (string)rows[i]["stat"] == "增加") 
                        newFlag = true;

                    // The node rows are re-keyed in memory to the matched employee id while they
                    // are written, and get their source id back afterwards.
                    myDr = data.GetNodeData(node.FrameNode.Name, "emp_id=" + id + " and state="+state, "sort_index,implement_date");

                    for (int j = 0; j < myDr.Length; j++)
                        myDr[j]["emp_id"] = id1;

                    // With no rows, a non-new employee is skipped. A new one continues only if it
                    // is in dutyperson, and on import only if it has no state -1 rows. It then
                    // proceeds with an empty row set.
                    if (myDr.Length == 0)
                        if (newFlag)
                        {
                            bool _inScope=false; 
                            for(int j=0;j<dutyperson.Length;j++)
                                if (id1 == dutyperson[j][0])
                                {
                                    _inScope = true;
                                    break;
                                }
                             if (!_inScope)
                                      continue;

                            if (state == 1)
                            {

                                DataRow[] undoRows = data.GetNodeData(node.FrameNode.Name, "emp_id=" + id + " and state = -1", "sort_index,implement_date");
                                
                                if(undoRows.Length>0)
                                     continue;
                            }
                        }
                        else
                        {
                            continue;
                        }

                    // The extension property is built for the matched employee, using the update's
                    // context and a fresh time scope.
                    ExtProperties eps = new ExtProperties(id1, new TimeScope(update.Context), update.Context);
                    ExtProperty ep = new ExtProperty(eps, et, update.Context);
                    // Missing extension-field columns are added to the node's shared table, so the
                    // field reads below do not fail. The added columns remain for later employees.
                    for (int j = 0; j < ep.ExtTable.Fields.Count; j++)
                    {
                        for (int k = 0; k < myDr.Length; k++)
                            if(!myDr[k].Table.Columns.Contains(ep.ExtTable.Fields[j].Name))
                                myDr[k].Table.Columns.Add(ep.ExtTable.Fields[j].Name);
                    }

                    if (eif != null)
                        ep.SetExeInfo(eif.DocumentElement);
                    // Without write permission, the whole task stops with an ApplicationException
                    // naming the local employee id and the table.
                    if (!ep.CanWrite(context))
                        throw new SystemFramework.ApplicationException(string.Format(
                            "没有修改人员({0})的{1}的权限", id1, ep.ExtTable.TableName));
                    if (!back)
                    {
                        if (newFlag)
                        {
                            DataRowsToIMatrix imatrix = new DataRowsToIMatrix(myDr);
                            ep.AcceptMatrix(imatrix, update.Context);
                        }
                        else
                        {
                            for (int j = 0; j < myDr.Length; j++)
                                if ((DateTime)myDr[j]["disable_date"] > ts.FromDate)
                                {
                                    ListDictionary ls = new ListDictionary();
                                    // The dictionary is keyed by each field's Desc, with the value
                                    // taken from the column of the field's Name.
                                    for (int k = 0; k < et.Fields.Count; k++)
                                        ls[et.Fields[k].Desc] = myDr[j][et.Fields[k].Name];
                                    ep.AcceptSingleListDictionary(ls, context);
                                }
                                else
                                 ep.Delete(ep.getSortIndex(myDr[j]));
                            // As on the undo path below, check mode only appends the execution
                            // info instead of saving.
                            if(!CheckMode)
                                ep.SaveDirect(context);
                            else
                                ep.AppendExeInfo();
                        }
                    }
                    else
                    {
                        if (newFlag)
                        {
                            // Undoing a new employee removes every row the import added.
                            for (int j = 0; j < myDr.Length; j++)
                                ep.Delete(ep.getSortIndex(myDr[j]));
                        }
                        else
                        {
                            // Undo is the mirror of the import: rows still in force are deleted,
                            // and rows already disabled are written back.
                            for (int j = 0; j < myDr.Length; j++)
                                if ((DateTime)myDr[j]["disable_date"] > ts.FromDate)
                                  ep.Delete(ep.getSortIndex(myDr[j]));
                                else
                                {
                                    ListDictionary ls = new ListDictionary();
                                    for (int k = 0; k < et.Fields.Count; k++)
                                        ls[et.Fields[k].Desc] = myDr[j][et.Fields[k].Name];
                                    ep.AcceptSingleListDictionary(ls, context);
                                }
                        }
                        if(!CheckMode)
                               ep.SaveDirect(context);
                        else
                              ep.AppendExeInfo();
                    }
                    // Otherwise a later employee whose source id is id1 would pick these rows up.
                    for (int j = 0; j < myDr.Length; j++)
                        myDr[j]["emp_id"] = id;
                }
            }
        }

        #region IBackgroundTask 成员

        /// <summary>
        /// Set by the container; used as the key for every SetMessage, TaskFinished and
        /// TaskException call.
        /// </summary>
        Guid _BackgroundTaskID;
        public Guid BackgroundTaskID
        {
            get { return _BackgroundTaskID; }
            set
            {
                _BackgroundTaskID = value;
            }
        }

        /// <summary>
        /// Wraps the work for the container. Success ends the update, or cancels it in CheckMode,
        /// and reports TaskFinished. Any exception cancels the update and is reported through
        /// TaskException instead of being rethrown.
        /// </summary>
        public void Run()
        {
            try
            {
                update.BeginUpdate();
                Receive();
                if (!CheckMode)
                    update.EndUpdate();
                else
                    update.CancelUpdate();

                BackgroundTaskContainer.TaskFinished(BackgroundTaskID);
            }
            catch (System.Exception err)
            {
                update.CancelUpdate();
                BackgroundTaskContainer.TaskException(_BackgroundTaskID, err);
            }
        }
        #endregion
    }
}
