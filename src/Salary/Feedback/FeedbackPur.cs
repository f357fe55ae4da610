namespace Salary.Feedback
{
	/// <summary>
	/// Purpose of a feedback operation: display, collect back, or filter.
	/// </summary>
	public enum FeedbackPur
	{
		/// <summary>
		/// 展示。
		/// </summary>
		Disp_pur,
		/// <summary>
		/// 回收。
		/// </summary>
		Reci_pur,
		/// <summary>
		/// 筛选。
		/// </summary>
		Slct_pur
	} 
}
