/*
 * Holds a version's fields, required versions, two dates, builder and comment text.
 */
using System;

namespace Salary.Feedback
{
	public  class DTOComment
	{
		public string Version;
		public string[] NeedVersions; 
		public DateTime BuildDate;
		public DateTime WorkingDate;
		public string Builder;
		public string Comment;
	}
}
