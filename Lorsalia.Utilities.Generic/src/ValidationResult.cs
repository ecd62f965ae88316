/*
 * Collects the problem messages from a validation and derives its status from them; each query
 * rescans Messages on every call, so it reflects whatever callers have added to the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorsalia.Utilities.Generic
{
	[Serializable]
	[RequiresBackwardCompatibility]
	public class ValidationResult
	{
		/// <summary>
		/// True only when the list is empty, so a result that holds nothing but warnings is not Ok.
		/// </summary>
		public bool Ok
		{
			get { return this.Messages.Count == 0; }
		}
		public bool HasWarnings {
			get
			{
				return this.Messages.Any(m => m.ProblemMessageErrorType == ProblemMessageErrorType.Warning);
			}
		}
		public bool HasErrors {
			get
			{
				return this.Messages.Any(m => m.ProblemMessageErrorType == ProblemMessageErrorType.Error);
			}
		}
		public int ErrorCount {
			get
			{
				return this.Messages.Count(m => m.ProblemMessageErrorType == ProblemMessageErrorType.Error);
			}
		}
		public List<ProblemMessage> Messages { get; private set; }
		public ValidationResult()
		{
			this.Messages = new List<ProblemMessage>();
		}
		public override string ToString()
		{
			return string.Format("<ValidationResult Count={0}, {1}>", this.Messages.Count, ListUtilities.ConcatenateToString(this.Messages, "\n"));
		}
		public void SetAllSourceIdsToNull()
		{
			foreach (var m in this.Messages)
			{
				m.SetSourceIdToNull();
			}
		}
	}
}
