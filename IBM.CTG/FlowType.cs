using System;
using System.Linq;

namespace IBM.CTG
{
	/// <summary>
	/// Every member has an explicit number from 1 to 11, so default(FlowType), which is 0, matches
	/// no member.
	/// </summary>
	internal enum FlowType
	{
		Request = 1,//sent from client, may LOGON or LOGOFF implicitly in GATEWAY
		Confirm = 2,//sent from client on ECI application
		Reply = 3,//sent from client on ECI application
		Error = 4,//sent from client towards TCP/IP resource manager or error back to caller
		Handshake = 5,//sent at start of session and response
		Exception = 6,//sent from client TCP/IP resource manager
		Ping = 7,//sent from gateway over datagram connection
		Pong = 8,//sent to gateway over datagram connection
		ConfirmCallback = 9,//sent from server to client on callback connection
		Close = 10,//sent to gateway on registry port instructing it to close all connections
		RequestAuthorized = 11 //sent from client, contains JWT token for ECI header 2.
	}
}
