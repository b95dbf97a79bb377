/*
 * Plain container of string fields describing one feedback record; it has no logic or validation,
 * and callers set and read each property directly.
 */
namespace BririDex.Model
{
	public class Payload
	{
		public Payload()
		{
		}

		public string FeedbackType { get; set; }
		public string SourceId { get; set; }
		public string PcTargetId { get; set; }
		public string ModelNumber { get; set; }
		public string ContextId_newSourcePoint { get; set; }
		public string ContextRevision_newContext { get; set; }
		public string QuestionaireInfo { get; set; }
		public string Comments { get; set; }
		public string DateCollected { get; set; }
	}
}
