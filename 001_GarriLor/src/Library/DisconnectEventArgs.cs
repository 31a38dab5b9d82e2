/*
 * Event data for a disconnect: a code, message, cause and initiator. The one-argument constructor
 * sets only Message, leaving Code at 0 and Cause and Initiator null.
 */
using System;
namespace GarriLor.Library
{
	public class DisconnectEventArgs : EventArgs
	{
        public int Code;
        public string Message;
        public string Cause;
        public string Initiator;
        public DisconnectEventArgs(string message)
		{
			Message = message;
		}

        public DisconnectEventArgs(int code, string message, string cause, string initiator)
		{
            Code = code;
			Message = message;
            Cause = cause;
            Initiator = initiator;

        }
	}
}
