namespace Salary.Feedback
{
	/// <summary>
	/// Values are explicit: update and refuse are negative, request is zero, accept is one.
	/// </summary>
	internal enum FeedbackState
	{
		/// <summary>
		/// 接受并通知有变化。
		/// </summary>
		update	= -2,
		/// <summary>
		/// 拒绝。
		/// </summary>
		refuse	= -1,
		/// <summary>
		/// 反馈请求。
		/// </summary>
		request = 0,
		/// <summary>
		/// 接受变化并通知系统。
		/// </summary>
		accept	= 1
	}; 
}
