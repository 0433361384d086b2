/*
 * Builds numbered, timestamped message records from a message code and format arguments. The text
 * comes from a resource string looked up by code. Both Alloc overloads fill the same fields from
 * one shared static counter; they differ only in ObjectID.
 */
using System;
using System.Text;

namespace MelviRix.Message
{
	public struct InstantMessage
	{
		/// <summary>
		/// Shared by both Alloc overloads, so numbers start at 0 and increase across all messages.
		/// </summary>
		static long messageNo;

		public long MessageNo { get; set; }
		public string Message { get; set; }
		public InstantMessageCode Code { get; set; }

		public InstantMessageType Type
		{
			get
			{
				// Integer division maps each block of 100 codes to one type, e.g. code 205 gives
				// type value 2.
				return (InstantMessageType)((int)Code / 100);
			}
		}

		public DateTime Time { get; set; }
		public long ObjectID { get; set; }
		public object[] Args { get; set; }

		public string GetDisplayMessage()
		{
			// Re-reads the resource string on each call, unlike Message, which is formatted once
			// in Alloc.
			return String.Format(ResourceHelper2.Helper.GetString(this.Code), this.Args);
		}

		public static InstantMessage Alloc(InstantMessageCode code, params object[] args)
		{
			InstantMessage message = new InstantMessage();

			message.MessageNo = messageNo++;
			message.Message = String.Format(ResourceHelper2.Helper.GetString(code), args);
			message.Code = code;
			message.Time = DateTime.Now;
			// -1 marks a message not tied to any object.
			message.ObjectID = -1;
			message.Args = args;

			return message;
		}

		public static InstantMessage Alloc(long objectID, InstantMessageCode code, params object[] args)
		{
			InstantMessage message = new InstantMessage();

			message.MessageNo = messageNo++;
			message.Message = String.Format(ResourceHelper2.Helper.GetString(code), args);
			message.Code = code;
			message.Time = DateTime.Now;
			message.ObjectID = objectID;
			message.Args = args;

			return message;
		}
	}
}
