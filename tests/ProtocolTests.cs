/*
 * Tests the receiving layers on their own: ReceiverBuffer, fed six-byte frames byte by byte and
 * drained as the serial side does, and CommChannel, which splits the GUI's TCP stream into
 * commands ended by a NUL character.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using OptimaCommands;
using Xunit;

namespace EcOnPc.Tests
{
	public class ProtocolTests
	{
		/// <summary>
		/// Unlike the serial tests' Frame, cmd is a raw byte here, so any value can be sent.
		/// </summary>
		static byte[] Frame(byte receiver, byte cmd, byte sender, byte b1, byte b2)
		{
			return new byte[] { receiver, cmd, sender, b1, b2, (byte)(receiver ^ cmd ^ sender ^ b1 ^ b2) };
		}

		static void Put(ReceiverBuffer buffer, params byte[][] parts)
		{
			foreach (byte[] part in parts)
				foreach (byte b in part)
					buffer.PutByte(b);
		}

		/// <summary>
		/// Takes the frames out of the buffer as OM1CommCtrl does after each read; counts the
		/// garbage released.
		/// </summary>
		static int Drain(ReceiverBuffer buffer, System.Collections.Generic.List<OptimaCmdHeader> frames)
		{
			int garbage = 0;
			// Runs until the buffer holds neither garbage nor a ready frame, so a partial frame
			// stays for the next read; the garbage count adds up what each release returns.
			for (;;)
			{
				ReceiverBuffer.TBufferStatus status = buffer.EvaluateBufferStatus();
				if (status == ReceiverBuffer.TBufferStatus.bsGarbage)
					garbage += buffer.ReleaseGarbage();
				else if (status == ReceiverBuffer.TBufferStatus.bsSixPackReady)
					frames.Add(buffer.GetSixPack());
				else
					return garbage;
			}
		}

		[Fact]
		public void ReceiverBufferFindsAFrameSplitOverTwoReadsBehindGarbage()
		{
			ReceiverBuffer buffer = new ReceiverBuffer();
			System.Collections.Generic.List<OptimaCmdHeader> frames = new System.Collections.Generic.List<OptimaCmdHeader>();
			byte[] frame = Frame(42, 50, 40, 0x31, 0x00);
			// Three junk bytes, one of them 42 like the frame's receiver, precede a frame split
			// over two reads; only the junk may be released.
			Put(buffer, new byte[] { 7, 42, 99 }, new byte[] { frame[0], frame[1], frame[2] });
			int garbage = Drain(buffer, frames);
			Put(buffer, new byte[] { frame[3], frame[4], frame[5] });
			garbage += Drain(buffer, frames);
			Assert.Equal(3, garbage);
			Assert.Single(frames);
			Assert.Equal(50, frames[0].CmdId);
			Assert.Equal(0x31, frames[0].DataByte1);
			Assert.Equal(0, buffer.UnprocessedLen);
		}

		[Fact]
		public void ReceiverBufferTakesAFrameWithABadChecksumAsGarbage()
		{
			ReceiverBuffer buffer = new ReceiverBuffer();
			byte[] frame = Frame(42, 50, 40, 1, 2);
			// Flipping the checksum byte makes the frame garbage; one byte is released, and the
			// five left cannot make up a frame.
			frame[5] ^= 0xFF;
			Put(buffer, frame);
			Assert.Equal(ReceiverBuffer.TBufferStatus.bsGarbage, buffer.EvaluateBufferStatus());
			Assert.Equal(1, buffer.ReleaseGarbage());
			Assert.Equal(ReceiverBuffer.TBufferStatus.bsUndef, buffer.EvaluateBufferStatus());
		}

		[Fact]
		public void ReceiverBufferGivesTwoFramesOfOneReadInTurn()
		{
			ReceiverBuffer buffer = new ReceiverBuffer();
			Put(buffer, Frame(42, 95, 40, 3, 0), Frame(42, 97, 40, 1, 2));
			Assert.Equal(ReceiverBuffer.TBufferStatus.bsSixPackReady, buffer.EvaluateBufferStatus());
			Assert.Equal(95, buffer.GetSixPack().CmdId);
			Assert.Equal(ReceiverBuffer.TBufferStatus.bsSixPackReady, buffer.EvaluateBufferStatus());
			Assert.Equal(97, buffer.GetSixPack().CmdId);
			Assert.Equal(0, buffer.UnprocessedLen);
		}

		[Fact]
		public void CommChannelSplitsTwoCommandsOfOneRead()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// Port 0 lets the system pick a free port; the listener stops once its single client
			// is accepted.
			TcpClient gui = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			CommChannel channel = new CommChannel(listener.AcceptTcpClient());
			listener.Stop();
			string first = "<GUICommand name=\"Calibrate\"><expectedFootState value=\"efsDown\"/></GUICommand>\0";
			string second = "<GUICommand name=\"GetImpressum\"/>\0";
			byte[] bytes = Encoding.ASCII.GetBytes(first + second);
			gui.GetStream().Write(bytes, 0, bytes.Length);
			// Each command is returned with its NUL, though both came in one write.
			Assert.Equal(first, channel.WaitForChannelInput());
			Assert.Equal(second, channel.WaitForChannelInput());
			gui.Close();
			// Once the GUI closes the connection, the channel gives an empty string.
			Assert.Equal("", channel.WaitForChannelInput());
			channel.Close();
		}
	}
}
