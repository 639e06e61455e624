using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using EcOnPcMachine;
using OptimaCommands;
using Xunit;
using static EcOnPc.Tests.GuiSession;

namespace EcOnPc.Tests
{
	/// <summary>
	/// The program on the serial line: the machine stand-in on a pty pair, the firmware download.
	/// </summary>
	public class MachineModeTests
	{
		/// <summary>
		/// The checksum is the XOR of the five bytes before it; for receiver 42, a command whose
		/// value is 50, sender 40 and data 0x31, 0 it is 0x2A ^ 0x32 ^ 0x28 ^ 0x31 ^ 0 = 0x01.
		/// </summary>
		static byte[] Frame(byte receiver, TOptimaCmdId cmd, byte sender, byte b1, byte b2)
		{
			return new byte[] { receiver, (byte)cmd, sender, b1, b2, (byte)(receiver ^ (byte)cmd ^ sender ^ b1 ^ b2) };
		}

		/// <summary>
		/// Writes the frames in one go from the machine's end of the line.
		/// </summary>
		static void Send(FileStream machine, params byte[][] frames)
		{
			// Joining the frames into one Write puts them on the line back to back, so the reader
			// can receive several frames in a single read; Flush pushes out anything the stream
			// still holds.
			List<byte> bytes = new List<byte>();
			foreach (byte[] frame in frames)
				bytes.AddRange(frame);
			machine.Write(bytes.ToArray(), 0, bytes.Count);
			machine.Flush();
		}

		[Fact]
		public void TheSessionRunsOnTheSerialLineWithTheMachine()
		{
			string design = TestDesign.Write("serial", TestDesign.Small);
			using (PtyPair line = new PtyPair())
			{
				ProcessStartInfo start = new ProcessStartInfo("mono", "EcOnPcMachine.exe " + line.MachineEnd + " " + line.ProgramEnd);
				start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
				start.UseShellExecute = false;
				Process machine = Process.Start(start);
				Thread.Sleep(1000);
				using (GuiSession gui = new GuiSession(false))
				{
					Assert.Equal("FirmDownDone", gui.Request(Command("GetConnectionStatus")).GetAttribute("value"));
					Assert.Equal("V 2.05", gui.Request(Command("GetImpressum")).SelectSingleNode("Versions/@embroideryModul").Value);
					Assert.Equal("2", gui.Request(Command("Calibrate", "expectedFootState", "efsDown")).GetAttribute("hoopCode"));
					XmlElement reply = gui.Request(Command("SetHoopPosition", "xPos", "-130", "yPos", "70", "relative", "false"));
					Assert.Equal("True", reply.GetAttribute("properMove"));
					Assert.Equal("-130", reply.GetAttribute("xPos"));
					gui.Request(Command("LoadDesign", "file", design));
					Assert.Equal("true", gui.Request(Command("StartEmbroidery", "colorIndex", "0", "stitchIndex", "0", "xPos", "0", "yPos", "0")).GetAttribute("value"));
					gui.WaitForEvent("embroideryFinished");
					gui.WaitForEvent("embroideryProgress");
					reply = gui.Request(Command("GetCurrentHoopCode", "expectedFootState", "efsDown"));
					// the design ends 25 right of and 423 below its centre
					Assert.Equal("25", reply.GetAttribute("xPos"));
					Assert.Equal("-423", reply.GetAttribute("yPos"));
				}
				line.Dispose();
				Assert.True(machine.WaitForExit(10000));
			}
		}

		[Fact]
		public void ReceiverBufferTakesTheCounterOfASpeedFrameThatTheNMsStateFollows()
		{
			ReceiverBuffer buffer = new ReceiverBuffer();
			foreach (byte b in Frame(41, TOptimaCmdId.ocnSendNMSpeed, 25, 1, 2))
				buffer.PutByte(b);
			foreach (byte b in Frame(40, TOptimaCmdId.ocnSendDeviceState, 41, 0, 0))
				buffer.PutByte(b);
			Assert.Equal(ReceiverBuffer.TBufferStatus.bsSixPackReady, buffer.EvaluateBufferStatus());
			OptimaCmdHeader speed = buffer.GetSixPack();
			Assert.Equal(40, speed.SenderId);
			int counter = 0;
			Assert.True(buffer.GetProgressCounter(ref counter));
			// The counter is the speed frame's data bytes taken high then low: 1 * 256 + 2 = 257.
			Assert.Equal(257, counter);
			// Taking the counter leaves none for a second call, which returns false.
			Assert.False(buffer.GetProgressCounter(ref counter));
			Assert.Equal(ReceiverBuffer.TBufferStatus.bsSixPackReady, buffer.EvaluateBufferStatus());
			Assert.Equal(50, buffer.GetSixPack().CmdId);
		}

		[Fact]
		public void TheSupervisionTurnsTheCounterOnTheLineIntoAProgressEvent()
		{
			using (PtyPair line = new PtyPair())
			using (OM1CommCtrl om1 = new OM1CommCtrl())
			using (FileStream machine = new FileStream(line.MachineEnd, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
			{
				ManualResetEvent progress = new ManualResetEvent(false);
				// On each notification the handler drains the whole event queue, until
				// GetNextOptimaEvent returns ocnNotSet, so no queued event is skipped.
				om1.OM1Command += delegate
				{
					int dat1 = 0, dat2 = 0;
					while (om1.GetNextOptimaEvent(ref dat1, ref dat2) != TOptimaCmdId.ocnNotSet)
						if (dat1 == (int)TPcExceptionType.exEmbroideryProgress)
							progress.Set();
				};
				Assert.True(om1.OM1Open(line.ProgramEnd));
				// The line carries the counter 0 * 256 + 101 = 101, yet ProgressCounter is
				// expected to read 100 once the device-state frame has followed.
				Send(machine, Frame(41, TOptimaCmdId.ocnSendNMSpeed, 40, 0, 101), Frame(40, TOptimaCmdId.ocnSendDeviceState, 41, 0, 0));
				Assert.True(progress.WaitOne(2000));
				Assert.Equal(100, om1.ProgressCounter);
				om1.OM1Close();
			}
		}

		[Fact]
		public void ACommandThatGetsNoAnswerFailsAfterItsTimeout()
		{
			using (PtyPair line = new PtyPair())
			using (OM1CommCtrl om1 = new OM1CommCtrl())
			{
				Assert.True(om1.OM1Open(line.ProgramEnd));
				Stopwatch watch = Stopwatch.StartNew();
				// Nobody answers on the machine end, so the alive check must give up between 2 and
				// 3 seconds after it starts.
				Assert.False(om1.OM1OptimaAlive());
				Assert.InRange(watch.ElapsedMilliseconds, 2000, 3000);
				// no position has come yet
				Coordinate position;
				Assert.False(om1.OM1GetHoopPositionAbsolute(out position));
				om1.OM1Close();
			}
		}

		[Fact]
		public void MainDriveFramesRaiseTheirChangesAlsoWhileARequestWaitsForItsEcho()
		{
			using (PtyPair line = new PtyPair())
			using (OM1CommCtrl om1 = new OM1CommCtrl())
			using (FileStream machine = new FileStream(line.MachineEnd, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
			{
				List<TPcExceptionType> exceptions = new List<TPcExceptionType>();
				ManualResetEvent paused = new ManualResetEvent(false);
				om1.OM1Command += delegate
				{
					int dat1 = 0, dat2 = 0;
					TOptimaCmdId cmd;
					while ((cmd = om1.GetNextOptimaEvent(ref dat1, ref dat2)) != TOptimaCmdId.ocnNotSet)
						if (cmd == TOptimaCmdId.ocnPCException)
						{
							exceptions.Add((TPcExceptionType)dat1);
							if (dat1 == (int)TPcExceptionType.exSSPauseAutoContinue)
								paused.Set();
						}
				};
				Assert.True(om1.OM1Open(line.ProgramEnd));
				// The reset frame brings the needle-up state and the brake frame adds the freehand
				// flag; from the two the handler must see a needle-up event, a free-arm change and
				// the pause with automatic continue, which releases the wait.
				Send(machine, Frame(42, TOptimaCmdId.ocnResetMainDrive, 40, (byte)TSMStatusID.psNeedleUp, 0),
					Frame(42, TOptimaCmdId.ocnSetMainDriveBrake, 40, (byte)(TSMStatusID.psNeedleUp | TSMStatusID.psFreehand), 0));
				Assert.True(paused.WaitOne(2000));
				Assert.Contains(TPcExceptionType.exNeedleUp, exceptions);
				Assert.Contains(TPcExceptionType.exFreeArmFlagChanged, exceptions);

				// the brake frame raises its event on the receive thread while the request waits
				Thread answer = new Thread(delegate ()
				{
					// The delay lets OM1GetHoopPositionAbsolute send its request and start
					// waiting, so the brake frame arrives during the wait and the positions answer
					// it.
					Thread.Sleep(300);
					// Positions go high byte then low: 10199 is sent as 39 and 215, since 39 * 256
					// + 215 = 10199, and the test expects it to read back as x 100, and 9899 as y
					// -50.
					Send(machine, Frame(42, TOptimaCmdId.ocnSetMainDriveBrake, 40, 0, 0),
						Frame(42, TOptimaCmdId.ocnSendHoopPositionX, 40, 10199 / 256, 10199 % 256),
						Frame(42, TOptimaCmdId.ocnSendHoopPositionY, 40, 9899 / 256, 9899 % 256));
				});
				answer.Start();
				Coordinate position;
				Assert.True(om1.OM1GetHoopPositionAbsolute(out position));
				Assert.Equal(100, position.X);
				Assert.Equal(-50, position.Y);
				om1.OM1Close();
			}
		}

		[Fact]
		public void TheDownloadReaches100WithTheCableAndFailsWithout()
		{
			// RetrieveVcpInterface is called after each registry change, and Comport and VcpStatus
			// are checked against what that call found.
			CableRegistry.Write("/tmp/econpc-cable");
			FirmDown.RetrieveVcpInterface();
			Assert.Equal("/tmp/econpc-cable", FirmDown.Comport);
			using (FirmDownCtrl download = new FirmDownCtrl(false))
			{
				download.DoFirmDown();
				Assert.Equal(TFirmDownStatus.fdNoError, FirmDownCtrl.FirmDownStatus);
				Assert.Equal(100, FirmDownCtrl.Progress);
			}
			CableRegistry.Remove();
			FirmDown.RetrieveVcpInterface();
			Assert.NotEqual(TVcpStatus.vsVcp, FirmDown.VcpStatus);
			// FirmDownStatus and Progress are static, so this download's status replaces the first
			// one's; without a cable it must be fdNotConnected.
			using (FirmDownCtrl download = new FirmDownCtrl(false))
			{
				download.DoFirmDown();
				Assert.Equal(TFirmDownStatus.fdNotConnected, FirmDownCtrl.FirmDownStatus);
			}
		}
	}
}
