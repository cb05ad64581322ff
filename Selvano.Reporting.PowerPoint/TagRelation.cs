namespace Selvano.Reporting.PowerPoint
{
	/// <summary>
	/// The values follow the same order as the handlers built in Utils.GetHandlers
	/// </summary>
	public enum SlideType
	{
		Flowchart,
		Scorecard,
		Strategymap,
		Scorecardgraph,
		Analysis
	}

	/// <summary>
	///     Slide tag relation information to figure out which Tag Attribute to replace with the element that's being
	///     exported
	///     Also used to retrieve the type of slide being exported
	/// </summary>
	struct TagRelation
	{
		/// <summary>
		///     The type of the element being exported
		/// </summary>
		public SlideType Type;

		/// <summary>
		///     The element to replace in the tag attribute
		/// </summary>
		public string Element;

		/// <summary>
		///     The options to send to the receiver
		/// </summary>
		public string Options;
	}
}
