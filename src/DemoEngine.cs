/*
 * Simulates the sewing machine and its embroidery module so the command path can run without
 * hardware. DemoSendAndGetReply turns each command header into the machine's reply frame and
 * updates the status words, hoop position, colour and stitch index. DemoSendExpFragment stores the
 * fragment data that follows an ocnSendExpFragment header under that header's colour and packet.
 * DriveDemoEngine, called once per timer interval, works through the stored fragments, moves the
 * hoop and queues fragment requests, progress reports and stop frames, which GetNextRequest hands
 * out first in, first out. The command path and the timer share these fields, so the methods that
 * change them lock on the instance.
 */
using System;
using System.Collections;
using OptimaCommands;

namespace EcOnPc
{
	/// <summary>
	/// Plays the sewing machine (NM, 41) and its embroidery module (SRM, 40) in demo mode: answers
	/// each command with the frame that OM1CommCtrl waits for, keeps the state words, the hoop
	/// position, colour and stitch index, takes the design fragments and embroiders them on each
	/// DriveDemoEngine tick. Positions are in 1/10 mm.
	/// </summary>
	public class DemoEngine
	{
		const byte kPcId = 42;
		/// <summary>
		/// At 500 stitches per second, a 100 ms tick earns 100 * 500 / 1000 = 50 stitches of
		/// credit.
		/// </summary>
		const int kStitchesPerSecond = 500;
		// progress goes out at most this often, as the supervision of OM1CommCtrl sends it
		const double kProgressIntervalMs = 200;
		const int kMajorVersion = 2;
		const int kMinorVersion = 5;

		bool mDemo;
		ulong mNMStatus = (ulong)TNMStatusID.psDownState;
		/// <summary>
		/// The hoop code is ORed into the same word as the status bits, so it travels in the state
		/// replies.
		/// </summary>
		ulong mESStatus = (ulong)TSMStatusID.psNeedleUp | (ulong)THoopCode.hcMiddleHoop;
		ulong mPCStatus;
		/// <summary>
		/// The same start position that ocnSRMCalibrate sets again.
		/// </summary>
		Coordinate mXYPosAbsolute = new Coordinate(500, 1065);
		sbyte mKorrX;
		sbyte mKorrY;
		/// <summary>
		/// Index within the current colour layer; it goes back to 0 when the layer changes.
		/// </summary>
		uint mStitchIndex;
		uint mColorIndex;
		int mProgressCounter;

		// design as the module holds it
		int mNbOfColors;
		int mFragmentColor;
		int mFragmentPacket;
		// key colour * 65536 + packet, value ExpFragment[]
		Hashtable mFragments = new Hashtable();
		/// <summary>
		/// Keys already asked for, so each fragment is requested only once per run; it is cleared
		/// together with mFragments on ocnSendExpLength.
		/// </summary>
		Hashtable mRequested = new Hashtable();
		bool mEmbroidering;
		/// <summary>
		/// Fractional stitches owed from the elapsed time; only whole stitches are embroidered.
		/// </summary>
		double mStitchCredit;
		double mProgressTime;
		bool mProgressDue;
		/// <summary>
		/// Frames the module sends without being asked; GetNextRequest drains them.
		/// </summary>
		Queue mRequests = new Queue();

		#region properties

		public bool Demo
		{
			get { return mDemo; }
			set { mDemo = value; }
		}

		public ulong DemoNMStatus
		{
			get { return mNMStatus; }
			set { mNMStatus = value; }
		}

		public ulong DemoESStatus
		{
			get { return mESStatus; }
			set { mESStatus = value; }
		}

		public ulong DemoPCStatus
		{
			get { return mPCStatus; }
			set { mPCStatus = value; }
		}

		public Coordinate XYPosAbsolute
		{
			// Returns a copy taken under the lock, so a caller never holds the field that the
			// timer replaces.
			get { lock (this) return new Coordinate(mXYPosAbsolute); }
		}

		public uint StitchIndex
		{
			get { return mStitchIndex; }
		}

		public uint ColorIndex
		{
			get { return mColorIndex; }
		}

		/// <summary>
		/// stitches embroidered since the start stitch of the design that the last
		/// ocnSendExpLength announced
		/// </summary>
		public int ProgressCounter
		{
			get { return mProgressCounter; }
		}

		#endregion

		/// <summary>
		/// The frame that the machine answers to a command, addressed to the PC; an all-zero header
		/// where it answers nothing.
		/// </summary>
		public OptimaCmdHeader DemoSendAndGetReply(OptimaCmdHeader hdr)
		{
			lock (this)
			{
				// The reply's sender is the device that was addressed; StateReply uses it to
				// choose between the NM and ES status.
				byte device = hdr.ReceiverId;
				byte b1 = hdr.DataByte1;
				byte b2 = hdr.DataByte2;
				switch ((TOptimaCmdId)hdr.CmdId)
				{
					case TOptimaCmdId.ocnGetDeviceState:
						return StateReply(TOptimaCmdId.ocnSendDeviceState, device);
					case TOptimaCmdId.ocnGetVersion:
						return Reply(TOptimaCmdId.ocnSendVersion, device, kMajorVersion, kMinorVersion);
					case TOptimaCmdId.ocnNMTransmitOff:
						return StateReply(TOptimaCmdId.ocnAckNMTransmitOff, device);
					case TOptimaCmdId.ocnNMTransmitOn:
						return StateReply(TOptimaCmdId.ocnAckNMTransmitOn, device);
					case TOptimaCmdId.ocnSetNMtoOM1Mode:
						return StateReply(TOptimaCmdId.ocnAckNMtoOM1Mode, device);
					case TOptimaCmdId.ocnClrNMtoOM1Mode:
						return StateReply(TOptimaCmdId.ocnAckClrNMtoOM1Mode, device);
					case TOptimaCmdId.ocnResetNM:
						return StateReply(TOptimaCmdId.ocnAckResetNM, device);
					case TOptimaCmdId.ocnSetSRMtoOM1Mode:
						return StateReply(TOptimaCmdId.ocnAckSRMtoOM1Mode, device);
					case TOptimaCmdId.ocnClrSRMtoOM1Mode:
						return StateReply(TOptimaCmdId.ocnAckClrSRMtoOM1Mode, device);
					case TOptimaCmdId.ocnResetSRM:
						mEmbroidering = false;
						return StateReply(TOptimaCmdId.ocnAckResetSRM, device);
					case TOptimaCmdId.ocnSRMCalibrate:
						mESStatus |= (ulong)TSMStatusID.psCalibrated;
						mXYPosAbsolute = new Coordinate(500, 1065);
						return StateReply(TOptimaCmdId.ocnSendDeviceState, device);
					case TOptimaCmdId.ocnSRMVerifyHoop:
						return StateReply(TOptimaCmdId.ocnSendDeviceState, device);
					case TOptimaCmdId.ocnStartSRM:
					case TOptimaCmdId.ocnStartMainDrive:
					case TOptimaCmdId.ocnReleaseMainDriveBrake:
						// Clears the start-button and 8-stitch-stop bits when the run starts.
						mESStatus &= ~((ulong)(TSMStatusID.psSewingStartButtonPressed | TSMStatusID.psStopAfter8Stitches));
						mEmbroidering = true;
						// Requests the fragment that holds the current stitch; nothing is sent if
						// it was already requested or the colour is past mNbOfColors.
						RequestFragment(mColorIndex, mStitchIndex);
						// ocnStartSRM is acknowledged with ocnAckStartSRM; the main-drive commands
						// echo their own id.
						return StateReply((TOptimaCmdId)hdr.CmdId == TOptimaCmdId.ocnStartSRM ? TOptimaCmdId.ocnAckStartSRM : (TOptimaCmdId)hdr.CmdId, device);
					case TOptimaCmdId.ocnStopSRM:
						mEmbroidering = false;
						return StateReply(TOptimaCmdId.ocnResetMainDrive, device);
					case TOptimaCmdId.ocnSetMainDriveBrake:
					case TOptimaCmdId.ocnResetMainDrive:
						// the start / stop button of the machine, pressed in the demo
						mEmbroidering = false;
						return StateReply((TOptimaCmdId)hdr.CmdId, device);
					case TOptimaCmdId.ocnSetSRMColor:
						mColorIndex = b1;
						return Reply(TOptimaCmdId.ocnAckSetSRMColor, device, b1, b2);
					case TOptimaCmdId.ocnSetSRMStitchNb:
						// High byte first: b1 = 1, b2 = 44 gives stitch 300.
						mStitchIndex = (uint)(b1 * 256 + b2);
						return Reply(TOptimaCmdId.ocnAckSetSRMStitchNb, device, b1, b2);
					case TOptimaCmdId.ocnGetSRMColor:
						return Reply(TOptimaCmdId.ocnSendSRMColor, device, (byte)mColorIndex, 0);
					case TOptimaCmdId.ocnGetSRMStitch:
						return Reply(TOptimaCmdId.ocnSendSRMStitch, device, (byte)(mStitchIndex >> 8), (byte)mStitchIndex);
					case TOptimaCmdId.ocnMoveSRMHoop:
						// Relative move with signed bytes: b1 = 0xFE moves X by -2.
						mXYPosAbsolute = mXYPosAbsolute + new Coordinate((sbyte)b1, (sbyte)b2);
						return PositionReply(TOptimaCmdId.ocnPositionYReached, device, mXYPosAbsolute.Y);
					case TOptimaCmdId.ocnMoveSRMHoopX:
						// Absolute position, high byte first, read as a short: 0xFF, 0x38 gives
						// -200.
						mXYPosAbsolute = new Coordinate((short)(b1 * 256 + b2), mXYPosAbsolute.Y);
						return StateReply(TOptimaCmdId.ocnAcqMoveSRMHoop, device);
					case TOptimaCmdId.ocnMoveSRMHoopY:
						mXYPosAbsolute = new Coordinate(mXYPosAbsolute.X, (short)(b1 * 256 + b2));
						return PositionReply(TOptimaCmdId.ocnPositionYReached, device, mXYPosAbsolute.Y);
					case TOptimaCmdId.ocnGetHoopPosition:
						return PositionReply(TOptimaCmdId.ocnSendHoopPositionY, device, mXYPosAbsolute.Y);
					case TOptimaCmdId.ocnGetSRMKorrValues:
						return Reply(TOptimaCmdId.ocnSendSRMKorrValues, device, (byte)mKorrX, (byte)mKorrY);
					case TOptimaCmdId.ocnSetSRMKorrValues:
						mKorrX = (sbyte)b1;
						mKorrY = (sbyte)b2;
						return Reply(TOptimaCmdId.ocnAckSetSRMKorrValues, device, b1, b2);
					case TOptimaCmdId.ocnSetAbsolutPosition:
						mKorrX = (sbyte)b1;
						mKorrY = (sbyte)b2;
						return Reply(TOptimaCmdId.ocnAckSetAbsolutPosition, device, b1, b2);
					case TOptimaCmdId.ocnSendExpLength:
						// a new run: the counter starts again and the fragments come anew
						mProgressCounter = 0;
						mFragments.Clear();
						mRequested.Clear();
						// These announcements get no reply and fall through to the all-zero
						// header.
						break;
					case TOptimaCmdId.ocnSendExpColorInfo:
						mNbOfColors = b1;
						break;
					case TOptimaCmdId.ocnSendExpFragment:
						mFragmentColor = b1;
						mFragmentPacket = b2;
						break;
					case TOptimaCmdId.ocnSendDeviceState:
						// Here b1 is the low byte and b2 the high byte, the reverse of the stitch
						// index.
						mPCStatus = (ulong)(b2 * 256 + b1);
						break;
				}
				// CmdId 0 marks "no reply"; DriveDemoEngine uses the same value to mean "no stop".
				return new OptimaCmdHeader();
			}
		}

		/// <summary>
		/// Takes the fragment announced by the last ocnSendExpFragment; returns the bytes taken,
		/// all of them with the checksum only when the checksum holds.
		/// </summary>
		public int DemoSendExpFragment(ref ExpFragmentBuffer fragmentBuffer, int validElements)
		{
			// Adds the four fields of each element into a uint, which wraps on overflow.
			uint checkSum = 0;
			for (int i = 0; i < validElements; i++)
			{
				checkSum += (uint)(fragmentBuffer.expFragment[i].deltaX + fragmentBuffer.expFragment[i].deltaY
					+ fragmentBuffer.expFragment[i].RPM + fragmentBuffer.expFragment[i].code);
			}
			ExpFragmentChecksum sum = fragmentBuffer.expFragmentChecksum;
			// The received checksum is read with ChecksumLest as the lowest byte and ChecksumHest
			// as the highest.
			uint received = (uint)(sum.ChecksumLest + (sum.ChecksumL << 8) + (sum.ChecksumH << 16) + (sum.ChecksumHest << 24));
			int bytes = validElements * 4;
			if (checkSum != received)
			{
				// On a mismatch nothing is stored, and the count leaves out the 4 checksum bytes.
				return bytes;
			}
			ExpFragment[] elements = new ExpFragment[validElements];
			// Copies only the valid elements, so reusing the buffer later does not change the
			// stored packet.
			Array.Copy(fragmentBuffer.expFragment, elements, validElements);
			lock (this)
			{
				// Stored under the colour and packet of the latest ocnSendExpFragment header, so
				// that header has to arrive before its data.
				mFragments[FragmentKey(mFragmentColor, mFragmentPacket)] = elements;
			}
			return bytes + 4;
		}

		/// <summary>
		/// Embroiders the stitches of one timer interval while the module runs.
		/// </summary>
		public void DriveDemoEngine(double intervalMs)
		{
			lock (this)
			{
				if (!mEmbroidering)
				{
					return;
				}
				mStitchCredit += intervalMs * kStitchesPerSecond / 1000;
				int done = 0;
				// the end or the section-change stop, told after the progress
				OptimaCmdHeader stop = new OptimaCmdHeader();
				while (mEmbroidering && mStitchCredit >= 1)
				{
					// Once the colour index passes the announced number of colours, the design is
					// finished.
					if (mColorIndex >= mNbOfColors)
					{
						mEmbroidering = false;
						stop = StateReply(TOptimaCmdId.ocnEmbroideryFinished, (byte)TOptimaM1ComMember.ocmSRMA200);
						break;
					}
					ExpFragment[] packet = (ExpFragment[])mFragments[FragmentKey((int)mColorIndex, (int)mStitchIndex / ExpFragmentBuffer.kMaxElements)];
					if (packet == null)
					{
						// wait for the fragment
						RequestFragment(mColorIndex, mStitchIndex);
						// Drops the credit, so the stitches are not made up in one burst once the
						// fragment arrives.
						mStitchCredit = 0;
						break;
					}
					int index = (int)mStitchIndex % ExpFragmentBuffer.kMaxElements;
					// An index past the packet's length means the layer's last, shorter fragment
					// is used up.
					if (index >= packet.Length)
					{
						// the layer ends with its last, shorter fragment
						mColorIndex++;
						mStitchIndex = 0;
						continue;
					}
					ExpFragment stitch = packet[index];
					// The hoop moves opposite to the needle's delta.
					mXYPosAbsolute = mXYPosAbsolute - new Coordinate((sbyte)stitch.deltaX, (sbyte)stitch.deltaY);
					mStitchIndex++;
					mProgressCounter++;
					mStitchCredit--;
					done++;
					// Halfway through a full packet, mStitchIndex + kMaxElements falls in the next
					// packet, so that packet is requested early.
					if (index == ExpFragmentBuffer.kMaxElements / 2 && packet.Length == ExpFragmentBuffer.kMaxElements)
					{
						// ask for the next fragment before this one runs out
						RequestFragment(mColorIndex, mStitchIndex + ExpFragmentBuffer.kMaxElements);
					}
					// The stitch carrying hoopMoveM5 is counted first; then the run stops with a
					// section-change exception.
					if (stitch.code == (byte)EExpCodes.hoopMoveM5)
					{
						mEmbroidering = false;
						stop = PcException(TPcExceptionType.exSSSectionChange);
					}
				}
				mProgressDue |= done > 0;
				mProgressTime += intervalMs;
				// Reports at most once per kProgressIntervalMs, or right away when the run stops,
				// so the final count goes out.
				if (mProgressDue && (mProgressTime >= kProgressIntervalMs || !mEmbroidering))
				{
					mRequests.Enqueue(PcException(TPcExceptionType.exEmbroideryProgress));
					mProgressDue = false;
					mProgressTime = 0;
				}
				if (!mEmbroidering)
				{
					// No credit carries over into the next start.
					mStitchCredit = 0;
				}
				// The stop frame is queued after the progress frame, so the PC sees the final
				// count first.
				if (stop.CmdId != 0)
				{
					mRequests.Enqueue(stop);
				}
			}
		}

		/// <summary>
		/// What the module tells the PC, in order.
		/// </summary>
		public bool GetNextRequest(ref OptimaCmdHeader hdr)
		{
			lock (this)
			{
				if (mRequests.Count == 0)
				{
					return false;
				}
				hdr = (OptimaCmdHeader)mRequests.Dequeue();
				return true;
			}
		}

		#region private methods

		private static int FragmentKey(int color, int packet)
		{
			// Colour 2, packet 3 gives 131075; this keeps keys distinct only while packet stays
			// below 65536.
			return color * 65536 + packet;
		}

		private void RequestFragment(uint colorIndex, uint stitchIndex)
		{
			int packet = (int)stitchIndex / ExpFragmentBuffer.kMaxElements;
			int key = FragmentKey((int)colorIndex, packet);
			if (colorIndex >= mNbOfColors || mRequested.ContainsKey(key))
			{
				return;
			}
			mRequested[key] = true;
			// The request travels from the module to the PC and carries the colour and packet
			// numbers as its data bytes.
			mRequests.Enqueue(Reply(TOptimaCmdId.ocnGetExpFragment, (byte)TOptimaM1ComMember.ocmSRMA200, (byte)colorIndex, (byte)packet));
		}

		private OptimaCmdHeader PcException(TPcExceptionType exception)
		{
			// Only the low byte of the progress counter fits in DataByte2.
			OptimaCmdHeader hdr = Reply(TOptimaCmdId.ocnPCException, kPcId, (byte)exception, (byte)mProgressCounter);
			return hdr;
		}

		private OptimaCmdHeader StateReply(TOptimaCmdId cmd, byte device)
		{
			// ocmOptimaM1 gets the NM status and any other device the ES status, low byte first.
			ulong state = device == (byte)TOptimaM1ComMember.ocmOptimaM1 ? mNMStatus : mESStatus;
			return Reply(cmd, device, (byte)state, (byte)(state >> 8));
		}

		/// <summary>
		/// Positions go as 2 * position + 9999, high byte first.
		/// </summary>
		private static OptimaCmdHeader PositionReply(TOptimaCmdId cmd, byte device, int position)
		{
			// Y = 1065 gives 2 * 1065 + 9999 = 12129 = 0x2F61, sent as 0x2F, 0x61.
			int raw = 2 * position + 9999;
			return Reply(cmd, device, (byte)(raw >> 8), (byte)raw);
		}

		private static OptimaCmdHeader Reply(TOptimaCmdId cmd, byte sender, int dataByte1, int dataByte2)
		{
			OptimaCmdHeader hdr = new OptimaCmdHeader();
			hdr.ReceiverId = kPcId;
			hdr.CmdId = (byte)cmd;
			hdr.SenderId = sender;
			hdr.DataByte1 = (byte)dataByte1;
			hdr.DataByte2 = (byte)dataByte2;
			// The checksum is the XOR of the other five bytes.
			hdr.CmdChecksum = (byte)(hdr.ReceiverId ^ hdr.CmdId ^ hdr.SenderId ^ hdr.DataByte1 ^ hdr.DataByte2);
			return hdr;
		}

		#endregion
	}
}
