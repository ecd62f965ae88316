/*
 * Carries one validation problem as a translatable message, an error type, a property-set key
 * name, and a source type and id, and gives it value equality so that equal problems compare and
 * hash alike. ToString wraps the five values in angle brackets, while Report joins them with
 * spaces.
 */
using System;

namespace Lorsalia.Utilities.Generic
{
	[Serializable]
	[RequiresBackwardCompatibility]
	public class ProblemMessage
	{
		public TranslatableMessage TranslatableMessage { get; private set; }
		public ProblemMessageErrorType ProblemMessageErrorType { get; private set; }
		public string PropertySetKeyName { get; set;	}
		public string SourceType { get; private set; }
		public string SourceId { get; private set; }
		public ProblemMessage(TranslatableMessage translatableMessage, ProblemMessageErrorType problemMessageErrorType, string propertySetKeyName,
			string sourceType, string sourceId)
		{
			this.TranslatableMessage = translatableMessage;
			this.ProblemMessageErrorType = problemMessageErrorType;
			this.PropertySetKeyName = propertySetKeyName;
			this.SourceType = sourceType;
			this.SourceId = sourceId;
		}
		public override string ToString()
		{
			return string.Format("<ProblemMessage {0}, {1}, {2}, {3}, {4}>", this.ProblemMessageErrorType, this.PropertySetKeyName, this.TranslatableMessage, this.SourceType, this.SourceId);
		}
		public string Report()
		{
			return string.Format("{0} {1} {2} {3} {4}", this.ProblemMessageErrorType, this.PropertySetKeyName, this.TranslatableMessage, this.SourceType, this.SourceId);
		}
		/// <summary>
		/// Strings are compared by value with ==, so two null names match; the translatable message
		/// is compared last, through its own Equals.
		/// </summary>
		public override bool Equals(object obj)
		{
			return (obj is ProblemMessage)
				&& ((ProblemMessage)obj).ProblemMessageErrorType == this.ProblemMessageErrorType
				&& ((ProblemMessage)obj).PropertySetKeyName == this.PropertySetKeyName
				&& ((ProblemMessage)obj).SourceType == this.SourceType
				&& ((ProblemMessage)obj).SourceId == this.SourceId
				&& ((ProblemMessage)obj).TranslatableMessage.Equals(this.TranslatableMessage);
		}
		/// <summary>
		/// XORs the five hashes, with a null string contributing 0, so objects equal under Equals
		/// hash alike; setting PropertySetKeyName or clearing SourceId after storing the message in
		/// a hashed collection changes this value.
		/// </summary>
		public override int GetHashCode()
		{
			return this.TranslatableMessage.GetHashCode()
				^ (this.PropertySetKeyName == null ? 0 : this.PropertySetKeyName.GetHashCode())
				^ this.ProblemMessageErrorType.GetHashCode()
				^ (this.SourceType == null ? 0 : this.SourceType.GetHashCode())
				^ (this.SourceId == null ? 0 : this.SourceId.GetHashCode());
		}
		// Used by ValidationResult to clear the SourceId, so that the PropertySetKeyName identifies the property instead.
		// This method is internal to limit uses of it to inside of G.U.
		internal void SetSourceIdToNull()
		{
			this.SourceId = null;
		}
	}
}
