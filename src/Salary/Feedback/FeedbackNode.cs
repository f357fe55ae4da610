/*
 * Wraps a feedback frame row, rewriting its name so ASCII percent signs and parentheses become
 * full-width forms, and picks a builder by the row's type to produce a DataTable. Each Build call
 * creates the builder, hands it the row, then runs it; only the extension-table builder also gets
 * the employee table.
 */
using System;
using System.Data;
namespace Salary.Feedback
{
	[Serializable]
	public class FeedbackNode
	{
		private string etype;
		private Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode;
		private string type;
		/// <summary>
		/// Not serialized, so a deserialized node has no builder until Build runs again.
		/// </summary>
		[NonSerialized]
		private FeedbackNodeBuilder fnb;
		public string Etype
		{
			get
			{return etype;}
		}
		public Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow FrameNode
		{
			get
			{return framenode;}
		}
		public string Type
		{
			get
			{return type;}
		}

		public int nodeCount=-1;

		internal FeedbackNodeBuilder FbNodeBuilder
		{
			get{return fnb;}
		}
		public FeedbackNode(Salary.Feedback.DataAccess.FeedbackFrame.FeedbackNodeRow framenode)
		{
			this.etype=framenode.Etype;
			this.framenode=framenode;
			this.type=framenode.Type;
			string name = framenode.Name;
			if (name.IndexOf("%")>=0)name = name.Replace("%","％");
			if (name.IndexOf("(")>=0)name = name.Replace("(","（");
			if (name.IndexOf(")")>=0)name = name.Replace(")","）");
			// The rewritten name is stored back into the row itself, so for example "Rate(%)"
			// becomes "Rate（％）" for every holder of that row.
			framenode.Name = name;
		}
		public DataTable Build(Salary.DataAccess.RuntimeInfo info,DateTime LastFeedbackTime,
			Salary.Common.Context.Context context,DataTable empInfo)
		{
			switch(type)
			{
				case "更新":
					fnb=new FeedbackNodeUpdateBuilder();
					break;
				case "增加":
					fnb=new FeedbackNodeInsertBuilder();
					break;
				case "删除":
					fnb=new FeedbackNodeDeleteBuilder();
					break;
				case "全信息":
					fnb=new FeedbackNodeFullBuilder();
					break;
				case "扩展表":
					FeedbackNodeExtBuilder fe =new FeedbackNodeExtBuilder();
					fe.EmpInfo =empInfo;
					fnb=fe;
					break;
				default:
					break;
			}
			// The row must be set on the builder before its Build runs.
			fnb.SetFrameNode(framenode);
			return fnb.Build(context,info,LastFeedbackTime);
		}
	}
}
