/*
 * Exception for malformed or truncated Ogg input, with short codes as messages.
 */
using System;

namespace QOgg
{
	public class InvalidStream : System.Exception
	{
		public InvalidStream(string msg) : base(msg)
		{
		}
		public InvalidStream() : base()
		{
		}
	}
}
