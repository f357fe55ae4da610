/*
 * Holds a FeedbackFrame, either loaded from a frame file or supplied directly. It also holds the
 * XmlDocument passed to Read, which FeedbackDoc returns afterwards and which is null before.
 */
using System;
using System.Xml;

namespace Salary.Feedback.DataAccess
{
	public class FeedbackDataAccess
	{
		private XmlDocument xmldoc;
		public FeedbackFrame FeedbackFrame
		{
			get
			{
				return frame;
			}
		}
		public XmlDocument FeedbackDoc
		{
			get
			{
				return xmldoc;
			}
		}
		/// <summary>
		/// This initializer builds a fresh frame; the constructor that takes a FeedbackFrame
		/// replaces it.
		/// </summary>
		private FeedbackFrame frame = new FeedbackFrame();
		public FeedbackDataAccess(string framefile)
		{
			frame.ReadXml(framefile);
		}
		public FeedbackDataAccess(FeedbackFrame frame)
		{
			this.frame = frame;
		}
		/// <summary>
		/// Validate returns true for every document, so Read never throws here.
		/// </summary>
		public void Read(XmlDocument xmldoc)
		{
			if(Validate(xmldoc))
				this.xmldoc = xmldoc;
			else
				throw new Exception("指定文档不是  报批数据");
		}
		private bool Validate(XmlDocument xmldoc)
		{
			return true;
		}
	}
}
