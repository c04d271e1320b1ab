/*
 * Parsing exception that carries the token and the OPath text along with the message, and writes
 * both into serialization data so they survive a round trip.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Solvotor.Opf3.Query.OPathParser
{
	[Serializable]
	public sealed class OPathException : Exception
	{
		private string _token = null;
		private string _oPath = null;

		public OPathException(string message, string token, string oPath)
			: base(message)
		{
			this._token = token;
			this._oPath = oPath;
		}

		public OPathException(string message, string token, string oPath, Exception inner)
			: base(message, inner)
		{
			this._token = token;
			this._oPath = oPath;
		}

		/// <summary>
		/// Restores the two extra fields from the "token" and "oPath" keys that GetObjectData
		/// writes.
		/// </summary>
		private OPathException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this._token = info.GetString("token");
			this._oPath = info.GetString("oPath");
		}

		/// <summary>
		/// Adds token and oPath after the base data; these keys must match the ones the
		/// serialization constructor reads.
		/// </summary>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("token", this.Token);
			info.AddValue("oPath", this.OPath);
		}

		public string Token
		{
			get
			{
				return this._token;
			}
		}

		public string OPath
		{
			get
			{
				return this._oPath;
			}
		}

		/// <summary>
		/// The format indexes reorder the arguments, so Message, though passed first, comes last:
		/// token x with path y gives "Parsing error in Token: 'x' and OPath: 'y'. " followed by the
		/// message.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Parsing error in Token: '{1}' and OPath: '{2}'. {0}", this.Message, this._token, this._oPath);
		}
	}
}
