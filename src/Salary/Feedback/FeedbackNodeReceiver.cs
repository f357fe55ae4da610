using System.Xml;
using System.Data;

using Salary.Common.Context;
using Salary.DataAccess;
using Salary.Feedback.DataAccess;

namespace Salary.Feedback
{
	/// <summary>
	///		FeedbackNodeReceiver 接口
	/// </summary>
	public interface FeedbackNodeReceiver
	{
		/// <summary>
		/// 设置当前的FrameNode
		/// </summary>
		void SetFrameNode(FeedbackFrame.FeedbackNodeRow framenode);
		/// <summary>
		/// 接受一个数据对象的回写XML，返回数据处理过的XML
		/// </summary>
		XmlNode Receive(Context context,RuntimeInfo info,DataView receivedata);
	}
}
