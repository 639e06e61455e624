// Stand-in for the sewing machine (NM, 41) and its embroidery module (SRM, 40) on a serial line:
// one end of a socat pty pair. It answers each frame of EcOnPc through the program's own
// DemoEngine, takes the fragment bytes that follow ocnSendExpFragment and checks their checksum,
// and sends what the module sends while embroidering: progress as command 98 from 40 to 41
// (followed by the NM's state, 50 from 41 to 40), fragment requests, the section-change stop
// (ocnResetMainDrive with psMainDriveBrake, then the device state with psPositionReached) and the
// end. It also writes the registry entries of the USB cable that FirmDown looks for, naming the
// program's end of the pty as the port, and removes them when it ends.
//
// Usage: mono EcOnPcMachine.exe <machine end of the pty> <program end of the pty>
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EcOnPc;
using Microsoft.Win32;
using OptimaCommands;

namespace EcOnPcMachine
{
	/// <summary>
	/// The USB cable's entries, as FirmDown.RetrieveVcpInterface reads them outside Windows NT.
	/// </summary>
	public static class CableRegistry
	{
		const string kDynEntry = @"Config Manager\Enum\EcOnPcCable";
		const string kDevice = @"FTDIBUS\VID_0403+PID_6001+ECONPC";
		const string kHardwareKey = kDevice + @"\0000";

		public static void Write(string port)
		{
			using (RegistryKey key = Registry.DynData.CreateSubKey(kDynEntry))
				key.SetValue("HardWareKey", kHardwareKey);
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Enum\" + kHardwareKey))
				key.SetValue("PortName", port);
		}

		public static void Remove()
		{
			Registry.DynData.DeleteSubKeyTree(kDynEntry, false);
			Registry.LocalMachine.DeleteSubKeyTree(@"Enum\" + kDevice, false);
		}
	}

	public class Machine
	{
		const int kTickMs = 100;
		readonly DemoEngine mEngine = new DemoEngine();
		readonly FileStream mInput;
		readonly FileStream mOutput;
		readonly List<byte> mReceived = new List<byte>();
		bool mTakingFragment;

		public Machine(string port)
		{
			mEngine.Demo = true;
			mInput = new FileStream(port, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
			mOutput = new FileStream(port, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
		}

		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("usage: EcOnPcMachine <machine end of the pty> <program end of the pty>");
				return 2;
			}
			CableRegistry.Write(args[1]);
			Console.CancelKeyPress += delegate { CableRegistry.Remove(); };
			try
			{
				new Machine(args[0]).Run();
			}
			catch (IOException)
			{
				// the line has gone
			}
			finally
			{
				CableRegistry.Remove();
			}
			return 0;
		}

		/// <summary>
		/// Answers frames until the line closes; embroiders on a timer of its own.
		/// </summary>
		public void Run()
		{
			Thread ticker = new Thread(Tick);
			ticker.IsBackground = true;
			ticker.Start();
			byte[] buffer = new byte[4096];
			int n;
			while ((n = mInput.Read(buffer, 0, buffer.Length)) > 0)
			{
				for (int i = 0; i < n; i++)
					mReceived.Add(buffer[i]);
				Process();
			}
		}

		private void Tick()
		{
			for (;;)
			{
				Thread.Sleep(kTickMs);
				mEngine.DriveDemoEngine(kTickMs);
				OptimaCmdHeader hdr = new OptimaCmdHeader();
				while (mEngine.GetNextRequest(ref hdr))
				{
					if (hdr.CmdId == (byte)TOptimaCmdId.ocnPCException && hdr.DataByte1 == (byte)TPcExceptionType.exEmbroideryProgress)
					{
						// the module asks the NM for its speed with its stitch counter, one more
						int counter = mEngine.ProgressCounter + 1;
						Send(Frame(41, TOptimaCmdId.ocnSendNMSpeed, 40, counter >> 8, counter));
						Send(Frame(40, TOptimaCmdId.ocnSendDeviceState, 41, (int)mEngine.DemoNMStatus, (int)(mEngine.DemoNMStatus >> 8)));
					}
					else if (hdr.CmdId == (byte)TOptimaCmdId.ocnPCException && hdr.DataByte1 == (byte)TPcExceptionType.exSSSectionChange)
					{
						ulong state = mEngine.DemoESStatus;
						ulong brake = state | (ulong)TSMStatusID.psMainDriveBrake;
						ulong reached = state | (ulong)TSMStatusID.psPositionReached;
						Send(Frame(41, TOptimaCmdId.ocnResetMainDrive, 40, (int)brake, (int)(brake >> 8)));
						Send(Frame(41, TOptimaCmdId.ocnGetDeviceState, 40, (int)reached, (int)(reached >> 8)));
					}
					else
					{
						Send(hdr);
					}
				}
			}
		}

		/// <summary>
		/// Takes the frames, or the fragment, out of what was received.
		/// </summary>
		private void Process()
		{
			for (;;)
			{
				if (mTakingFragment)
				{
					if (!TakeFragment())
						return;
					continue;
				}
				if (mReceived.Count < 6)
					return;
				OptimaCmdHeader hdr = new OptimaCmdHeader();
				hdr.ReceiverId = mReceived[0];
				hdr.CmdId = mReceived[1];
				hdr.SenderId = mReceived[2];
				hdr.DataByte1 = mReceived[3];
				hdr.DataByte2 = mReceived[4];
				hdr.CmdChecksum = mReceived[5];
				if (!ReceiverBuffer.VerifyChecksum(ref hdr))
				{
					Console.Error.WriteLine("machine: garbage byte " + mReceived[0]);
					mReceived.RemoveAt(0);
					continue;
				}
				mReceived.RemoveRange(0, 6);
				OptimaCmdHeader reply = mEngine.DemoSendAndGetReply(hdr);
				mTakingFragment = hdr.CmdId == (byte)TOptimaCmdId.ocnSendExpFragment;
				if (reply.CmdId == (byte)TOptimaCmdId.ocnSendHoopPositionY || reply.CmdId == (byte)TOptimaCmdId.ocnPositionYReached)
				{
					// X is reported before Y
					int raw = 2 * mEngine.XYPosAbsolute.X + 9999;
					TOptimaCmdId x = reply.CmdId == (byte)TOptimaCmdId.ocnSendHoopPositionY ? TOptimaCmdId.ocnSendHoopPositionX : TOptimaCmdId.ocnPositionXReached;
					Send(Frame(42, x, reply.SenderId, raw >> 8, raw));
				}
				if (reply.CmdId != 0)
					Send(reply);
			}
		}

		/// <summary>
		/// The fragment is complete when its last four bytes are the checksum of the elements
		/// before them, high byte first; false while it is not.
		/// </summary>
		private bool TakeFragment()
		{
			int elements = (mReceived.Count - 4) / 4;
			for (int count = 0; count <= elements && count <= ExpFragmentBuffer.kMaxElements; count++)
			{
				uint sum = 0;
				for (int i = 0; i < count * 4; i++)
					sum += mReceived[i];
				int c = count * 4;
				uint received = (uint)(mReceived[c] << 24 | mReceived[c + 1] << 16 | mReceived[c + 2] << 8 | mReceived[c + 3]);
				if (sum != received)
					continue;
				ExpFragmentBuffer buffer = new ExpFragmentBuffer();
				buffer.expFragment = new ExpFragment[ExpFragmentBuffer.kMaxElements];
				for (int i = 0; i < count; i++)
				{
					buffer.expFragment[i].deltaX = mReceived[4 * i];
					buffer.expFragment[i].deltaY = mReceived[4 * i + 1];
					buffer.expFragment[i].RPM = mReceived[4 * i + 2];
					buffer.expFragment[i].code = mReceived[4 * i + 3];
				}
				buffer.expFragmentChecksum.ChecksumHest = mReceived[c];
				buffer.expFragmentChecksum.ChecksumH = mReceived[c + 1];
				buffer.expFragmentChecksum.ChecksumL = mReceived[c + 2];
				buffer.expFragmentChecksum.ChecksumLest = mReceived[c + 3];
				if (mEngine.DemoSendExpFragment(ref buffer, count) != count * 4 + 4)
					Console.Error.WriteLine("machine: fragment refused");
				mReceived.RemoveRange(0, c + 4);
				mTakingFragment = false;
				return true;
			}
			if (mReceived.Count >= ExpFragmentBuffer.kMaxElements * 4 + 4)
			{
				Console.Error.WriteLine("machine: fragment with a bad checksum");
				mReceived.Clear();
				mTakingFragment = false;
			}
			return false;
		}

		private void Send(OptimaCmdHeader hdr)
		{
			byte[] bytes = { hdr.ReceiverId, hdr.CmdId, hdr.SenderId, hdr.DataByte1, hdr.DataByte2, hdr.CmdChecksum };
			lock (mOutput)
			{
				mOutput.Write(bytes, 0, bytes.Length);
				mOutput.Flush();
			}
		}

		private static OptimaCmdHeader Frame(int receiver, TOptimaCmdId cmd, int sender, int dataByte1, int dataByte2)
		{
			OptimaCmdHeader hdr = new OptimaCmdHeader();
			hdr.ReceiverId = (byte)receiver;
			hdr.CmdId = (byte)cmd;
			hdr.SenderId = (byte)sender;
			hdr.DataByte1 = (byte)dataByte1;
			hdr.DataByte2 = (byte)dataByte2;
			hdr.CmdChecksum = (byte)(hdr.ReceiverId ^ hdr.CmdId ^ hdr.SenderId ^ hdr.DataByte1 ^ hdr.DataByte2);
			return hdr;
		}
	}
}
