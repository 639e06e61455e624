using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace EcOnPc
{
	public class CommChannel
	{
		private const int packetSize = 4096;
		private NetworkStream mGuiCommNetworkStreamns = null;
		public Logger mLogCommChannel;
		private int messageLength = 0;
		private bool disableEvents = false;
		[System.Runtime.InteropServices.DllImport("Kernel32.dll")]
		private static extern uint GetTickCount();
		private long mTimeStamp = 0;
		private string mMultipleCommandQueue = "";
		public bool DisableEvents
		{
			get{return disableEvents;}
			set{disableEvents = value;}
		}

		public CommChannel(TcpClient tcpClient)
		{
			mGuiCommNetworkStreamns = tcpClient.GetStream();
			mLogCommChannel = new Logger("LogMain");
			mLogCommChannel.WriteLogLine("Start EcOnPc");
		}

		public string WaitForChannelInput()
		{
			int bytesRead = 0;
			string str = ""; 
			byte[] myReadBuffer = new byte[packetSize];
			// Commands split off an earlier read are handed out first, one per call, before the
			// socket is read again.
			string cmdString = SearchForMultipleCommands("");		// there are some multiple request in queue.
			if(cmdString.Length > 0){
				mLogCommChannel.WriteLogLineEx(cmdString);
				return cmdString;
			}
			// A read of zero bytes means the peer closed the stream; the loop otherwise keeps
			// reading until the last byte received is the zero terminator.
			do
			{
				// Read the input from the socket
				bytesRead = mGuiCommNetworkStreamns.Read(myReadBuffer, 0, packetSize);
				if(bytesRead == 0){
					break;
				}
				else{
					str += Encoding.ASCII.GetString(myReadBuffer, 0, bytesRead);
				}
			}
			while(str[str.Length-1] != 0);

			// check if two commands are delivered in one
			cmdString = SearchForMultipleCommands(str);
			mLogCommChannel.WriteLogLineEx(cmdString);
			return cmdString;
		}
		
		private string SearchForMultipleCommands(string cmdInXml){
			if(cmdInXml.Length == 0)		// no command string => check queu
			{
				if(mMultipleCommandQueue.Length == 0){
					return cmdInXml;
				}
				cmdInXml = mMultipleCommandQueue;
				mMultipleCommandQueue = "";
			}
			// Only the first boundary is split, and the first command keeps its zero:
			// "<a/>\0<b/>\0" returns "<a/>\0" and queues "<b/>\0".
			int index = cmdInXml.IndexOf(">\0<", StringComparison.Ordinal);
			if(index < 0)
				return cmdInXml;
			// multiple request found
			mLogCommChannel.WriteError("multiple command found", 0);
			// The rest may hold further commands; later calls split them off in turn.
			mMultipleCommandQueue += cmdInXml.Substring(index+2);	// keep the rest
			cmdInXml = cmdInXml.Substring(0, index+2);				//  only the first packet
			return cmdInXml;
		}

		public bool PutToChannelAsync(string message)
		{
			// Events are dropped while disabled but still report success.
			if(disableEvents)
				return true;		// ignore events during program close
			DoMinimalSleep();
			return PutToChannelWorkHorse(message);
		}
		public bool PutToChannelAsyncUnconditional(string message)
		{
			DoMinimalSleep();
			return PutToChannelWorkHorse(message);
		}
		public bool PutToChannelWorkHorse(string message)
		{
			string protocollMessage = message;	// save message for protocol
			messageLength += message.Length;
			bool returnValue = true;
			try{
				// The lock keeps a message and its zero terminator from interleaving with another
				// thread's send.
				lock(this)
				{
					if(mGuiCommNetworkStreamns.CanWrite)
					{
						// Send the message to the connected TcpServer, but TcpServer requires 0 terminated string
						// So lets fix this...
						int len = System.Text.Encoding.ASCII.GetByteCount(message);
						System.Diagnostics.Trace.Assert(len == message.Length, "length mismatch");
						Byte[] sendBytes = new Byte[len];
						sendBytes = System.Text.Encoding.ASCII.GetBytes(message);
						mGuiCommNetworkStreamns.Write(sendBytes, 0, len);
						mGuiCommNetworkStreamns.WriteByte(0);
						// Progress events are matched on their first 62 characters and left out of
						// the log.
						if(protocollMessage.Length > 62)
						{
							string eventString = protocollMessage.Substring(0,62);
							if(eventString != "<Event source=\"EmbroideryModul\" exception=\"embroideryProgress\"")		// ignorethis event due to high traffic
								mLogCommChannel.WriteLogLineEx(protocollMessage);
						}
						else
						{
							mLogCommChannel.WriteLogLineEx(protocollMessage);
						}
					}
				}
			}
			catch(System.IO.IOException){
				// Only IOException is turned into false; other exceptions reach the caller.
				returnValue = false;
			}
			// The timestamp is taken even when the write failed or was skipped, so the next event
			// still waits.
			mTimeStamp = GetTickCount();
			return returnValue;
		}
		public bool PutToChannel(string message){
			bool sendRes = PutToChannelWorkHorse(message);
			return sendRes;
		}
		public void Close()
		{
			mGuiCommNetworkStreamns.Close();
		}

		private void DoMinimalSleep()
		{
			// This keeps sends at least 200 ms apart: a write 50 ms ago means sleeping 150 ms. The
			// difference is taken in uint, so it stays right when the tick count wraps.
			long passedTicks = GetTickCount() - (uint)mTimeStamp;
			passedTicks = 200 - passedTicks;
			if(passedTicks > 0)
				Thread.Sleep((int)passedTicks);
		}

	}
}
