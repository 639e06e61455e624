using System;
using System.ComponentModel;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Timers;
using Sax.Communications;

namespace EcOnPc
{
	using OptimaCmdHeader = OptimaCommands.OptimaCmdHeader;
	using THoopCode = OptimaCommands.THoopCode;
	using TCalibrationState = OptimaCommands.TCalibrationState;
	using TPcExceptionType = OptimaCommands.TPcExceptionType;
	using TFootState = OptimaCommands.TFootState;
	using TTransporterState = OptimaCommands.TTransporterState;
	using TNeedlePosition = OptimaCommands.TNeedlePosition;
	using TFreiarmCode = OptimaCommands.TFreiarmCode;
	using TNoThreadSewing = OptimaCommands.TNoThreadSewing;
	using T8StitchStop = OptimaCommands.T8StitchStop;
	using TSingleColor = OptimaCommands.TSingleColor;
	using ExpFragmentBuffer = OptimaCommands.ExpFragmentBuffer;
	using ExpFragment = OptimaCommands.ExpFragment;
	using ExpFragmentChecksum = OptimaCommands.ExpFragmentChecksum;

	/// <summary>
	/// Summary description for OM1CommCtrl.
	/// </summary>
	public class OM1CommCtrl : System.Windows.Forms.UserControl
	{
		#region structures and types

        /// <summary>
        /// This one static event is shared by all instances and is the wait point for every
        /// synchronous echo.
        /// </summary>
        private static ManualResetEvent m_Semaphore = new ManualResetEvent(true);

		/// <summary>
		/// defines the serial communication protocol to the Optima M1 NM and ES processors
        /// mode Synchron :waits for reply, checks echo, verifies checksum, and provides event for all events not part of the echo
        /// mode Asynchron : sends only output from NM and ES processors to PC
        /// 
		/// </summary>

		private struct DCB 
		{
			public uint DCBlength;
			private uint BaudRate;
			private uint fBinary; 
			private uint fParity; 
			private uint fOutxCtsFlow;
			private uint fOutxDsrFlow;
			private uint fDtrControl; 
			private uint fDsrSensitivity; 
			private uint fTXContinueOnXoff; 
			private uint fOutX; 
			private uint fInX; 
			private uint fErrorChar; 
			private uint fNull; 
			private uint fRtsControl; 
			private uint fAbortOnError; 
			private uint fDummy2;
			private ushort wReserved; 
			private ushort XonLim;
			private ushort XoffLim;
			private byte ByteSize; 
			private byte Parity;
			private byte StopBits; 
			private byte XonChar; 
			private byte XoffChar; 
			private byte ErrorChar;
			private byte EofChar; 
			private byte EvtChar; 
			private ushort wReserved1; 
		}
		public enum TReceiveMode : int	
		{ 
			rmSync,
			rmAsync	
		};

		public enum HoopRelocationType: int	
		{ 
			origin,
			hoopChange,
            lowerThreadBobbinChange,
			backToOrigin
		};


		#endregion

		#region Constructor / Destructor

        public OM1CommCtrl()
		{
			m_LogOutput = new Logger("LogOutput");
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			m_DemoEngine = new DemoEngine();

            m_NMState = (ulong)TNMStatusID.psDownState;
			m_ESState = (ulong)TSMStatusID.psDownState;
			m_HoopCode = THoopCode.hcUndef;

			m_KorrValue = new Coordinate(0, 0);
			m_XYPosAbsolute = new Coordinate(0, 0);

			// provide frame to holt event objects
			m_ReceiverCollection = new OptimaCmdCollection();
			m_ReceiverBuffer = new ReceiverBuffer();

			// The supervision thread starts in the constructor and runs until Stop or Dispose
			// aborts it.
			m_Supervisor = new System.Threading.Thread(new ThreadStart(SupervisionOfSyncComm));
			m_Supervisor.Start();
			System.Threading.Thread.Sleep(0);
		}

		//implemented dispose with finalize override and virtual dispose
		protected override void Dispose( bool disposing )
		{
			if(disposed)
				return;

			// The flag is set first, so a second Dispose returns at once.
			disposed = true;

			// The supervision thread is aborted before the port closes.
			if (null != m_Supervisor)
				m_Supervisor.Abort();
		
			if (serialConnection1.IsOpen)
				serialConnection1.Close();

            // Setting the event releases any sender still waiting for an echo. Its flag stays
            // false, so that send reports failure.
            m_Semaphore.Set();
			
			m_LogOutput.WriteLogLineEx("Close / Dispose");
			serialConnection1.Dispose();
	
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		public void Stop()
		{
            if (null != m_Supervisor)
                m_Supervisor.Abort();
        }
 
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(OM1CommCtrl));
			this.DemoTimer = new System.Timers.Timer();
			this.serialConnection1 = new Sax.Communications.SerialConnection(this.components);
			((System.ComponentModel.ISupportInitialize)(this.DemoTimer)).BeginInit();
			// 
			// DemoTimer
			// 
			this.DemoTimer.Enabled = true;
			this.DemoTimer.SynchronizingObject = this;
			this.DemoTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.DemoTimer_Elapsed);
			// 
			// serialConnection1
			// 
			this.serialConnection1.Break = false;
			this.serialConnection1.Encoding = ((System.Text.Encoding)(resources.GetObject("serialConnection1.Encoding")));
			this.serialConnection1.Options = new Sax.Communications.SerialOptions("COM11", 19200, Sax.Communications.Parity.None, 8, Sax.Communications.CommStopBits.One, false, false, false, false, false, false);
			this.serialConnection1.TransferPath = null;
			this.serialConnection1.TransferProtocol = (Sax.Communications.TransferProtocol)1;
			this.serialConnection1.DataAvailable += new Sax.Communications.Connection.DataAvailableEventHandler(this.serialConnection1_DataAvailable);
			// 
			// OM1CommCtrl
			// 
			this.Name = "OM1CommCtrl";
			this.Size = new System.Drawing.Size(208, 208);
			((System.ComponentModel.ISupportInitialize)(this.DemoTimer)).EndInit();

		}
		#endregion
		#region public methods
		/// <summary>
		/// absolute X & Y position of the hoop, corrected for free arm mode
		/// </summary>
		public Coordinate XYPosAbsolute
		{
			get
			{
				// The position is valid only after a Y report has followed an X report. Until then
				// this getter throws.
				if (!m_XYPosAbsoluteValid)
					throw new EmptyAccessException("m_XYPosAbsolute not valid");
				// In free-arm mode the reported position is shifted by (-350, 800). For example, a
				// stored (100, 200) reads as (-250, 1000).
				if (OM1GetFreeArmMode() == TFreiarmCode.mcFreiarm)
					return m_XYPosAbsolute + new Coordinate(-350, 800);
				return m_XYPosAbsolute;
			}
		}

		public int ProgressCounter
		{
			get
			{
				// In demo mode the counter is refreshed from the demo engine on each read.
				if (Demo)
					m_LocalProgressCounter = m_DemoEngine.ProgressCounter;
				return m_LocalProgressCounter;
			}
		}

		public bool OM1EmbroideryStopForHoopMoving
		{
			get { return m_EmbroideryStopForHoopMoving; }
		}

		public bool OM1HoopChangePossible
		{
			get { return m_HoopChangePossible; }
		}

		public string VersionNM
		{
			get { return m_VersionNM; }
		}

		public string VersionEM
		{
			get { return m_VersionEM; }
		}

		public TConnectionStatus ConnectionStatus
		{
			get { return m_ConnectionStatus; }
			set { m_ConnectionStatus = value; }
		}

		public bool HandsOffFromComm
		{
			get { return m_HandsOffFromComm; }
		}

		public uint ZeitSinceLastSuccessfullComm()
		{
			// GetTickCount wraps after about 49.7 days. The unsigned subtraction still gives the
			// right interval across one wrap.
			return GetTickCount() - zeitMessung;
		}

        public bool Demo
        {
            get { return m_DemoEngine.Demo; }
            set { m_DemoEngine.Demo = value; }
        }

        public event System.EventHandler OM1Command;

        /// <summary>
        /// Raises the <see cref="OM1Command" /> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs" /> that contains the event data.</param>
        protected virtual void OnOM1Command(System.EventArgs e)
        {
            // Invokes the delegates.
            if (OM1Command != null)
                OM1Command(this, e);
        }

		/// <summary>
		/// true if firmware download is done and communication to NM and SRM succeeded
		/// </summary>
		public bool ComToEsOKEx()
		{
			if (m_ConnectionStatus != TConnectionStatus.FirmDownDone)
				return false;
			if (!m_ComOKToSRM)
				return false;
			if (!m_ComOKToNM)
				return false;
			return true;
		}

		/// <summary>
		/// provides public interface to create the serial port object
		/// </summary>
		/// <param name="com">name </param>
		/// <returns>true if success</returns>	
		public bool OM1Open (string com) 
		{
			// A hands-off state set after a failure blocks reopening until OM1EnableComm clears
			// it.
			if (m_HandsOffFromComm)	// open only if not forced by NahtImport
				return false;
			// A new options object is assigned, because only the port name changes.
			if (serialConnection1.Options.PortName != com)
			{
				SerialOptions so;
				so = serialConnection1.Options;
				so.PortName = com;
				serialConnection1.Options = new Sax.Communications.SerialOptions(so);
			}
			// Demo mode never opens the port.
			if (m_DemoEngine.Demo)
				return true;
			else
				return OM1Open();
		}

		/// <summary>
		/// This guy can disable enabling the Comm Port by NahtImport
		/// </summary>
		public void OM1EnableComm()
		{
			m_HandsOffFromComm = false;
		}

		public bool OM1Open()
		{
			if (m_HandsOffFromComm)	// open only if not forced by NahtImport
				return false;
			try
			{
				if (!serialConnection1.IsOpen)
				{
					serialConnection1.Open();
					// Input left from earlier sessions is discarded right after opening.
					serialConnection1.Flush(true);
					m_LogOutput.WriteLogLineEx("Open");
				}
			}
			catch (System.Exception ex) 
			{
				// An open failure is logged, the port is closed if it is half open, and false is
				// returned.
				m_LogOutput.WriteError(ex.Message,0);
				if (serialConnection1.IsOpen)
				{
					serialConnection1.Flush(true);
					serialConnection1.Close();
				}
			}
			return serialConnection1.IsOpen;
		}
		
		/// <summary>
		/// returns an integer value of trailing integer values in a string
		/// </summary>
		/// <param name="str">string to convert</param>
		/// <returns>int value</returns>
		/// 
		public static int StringToInt (string str)
		{
			// '-' anywhere before the digits makes the result negative. The first non-digit after
			// a digit or '-' stops the scan. For example, "abc-12x3" gives -12, and an empty
			// string or one without digits gives 0.
			int val = 0;
			int sign = 1;
			bool bDigitFound = false;
			for (int i=0; i<str.Length;i++)
			{
				char c = str[i];
				if (c == '-')
				{
					sign = -1;
					bDigitFound = true;
				}
				else
				{
					// GetNumericValue returns -1 for characters that are not numeric, and that is
					// what ends a run of digits.
					int iTmp = (int)System.Char.GetNumericValue(c);
					if (iTmp >= 0)
					{
						val = val * 10 + iTmp;
						bDigitFound = true;
					}
					else
					{
						if (bDigitFound)
							break;
					}
				}
			}
				
			val *= sign;
			return val;
		}
	
		public bool OM1Close ()
		{
			// close handles but NEVEEEEEEEER close Optima ES fingernails: they are longer than handles ;-)
			bool res = serialConnection1.IsOpen;
			if (res)
			{
				serialConnection1.Flush(true);
				serialConnection1.Close();
				m_LogOutput.WriteLogLineEx("Close regular");
				res = serialConnection1.IsOpen;
			}
			return res;
		}

		public void OM1CloseAndSetHandsOffFlag()
		{
			if (!serialConnection1.IsOpen)
				return;

			// The flag is set before closing, so OM1Open refuses until OM1EnableComm is called.
			// Exceptions from closing are ignored.
			m_HandsOffFromComm = true;
			try
			{
				OM1Close();
			}
			catch (System.Exception)
			{
			}
		}

		public bool OM1GetCommState()
		{
			if (serialConnection1.IsOpen)
			{
                // 
                // Get the DCB block for the serial port...
                // 
                unsafe
                {
                    DCB dcb = new DCB();
                    // DCBlength must hold the struct size for GetCommState. A zero return means
                    // the handle no longer answers.
                    dcb.DCBlength = (uint)sizeof(DCB);
                    uint res2 = GetCommState(serialConnection1.Handle, ref dcb);
                    if (res2 == 0)
                        return false;	// some mayor error communuication failiure
                    else
                        return true;	// ok! or not open
                }
			}
			else
				return true;
		}

		/// <summary>
		/// Pings NM and ES to return info whether M1 on line. ES-ping implicit.
		/// </summary> 
		/// <returns>true if Optima M1 alive</returns>
		/// 
		public bool OM1OptimaAlive () 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnSendDeviceState;
			// Every status command carries the 16-bit PC state, low byte first, so the device
			// always gets the current PC flags.
			m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1, TOptimaCmdId.ocnGetDeviceState, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			return m_ComOKToNM;
		}

		/// <summary>
		/// Pings Embroidery Frame to return availability. Uses PC state to supervise pressure foot down.
		/// </summary> 
		/// <returns>true if embroidery frame is alive</returns>

		public bool OM1EmbroideryFrameAlive () 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnSendDeviceState;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnGetDeviceState, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// Set SRM to OM1 mode which will reset SRM to save calibrated state.
		/// </summary> 
		/// <returns>true if com succeeded</returns>

		public bool OM1SetSRMtoOM1Mode () 
		{	
			m_ExpectedEcho = TOptimaCmdId.ocnAckSRMtoOM1Mode;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSetSRMtoOM1Mode, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// Clear SRM to OM1 mode which will disable SRM reset until sewing finished.
		/// </summary> 
		/// <returns>true if com succeeded</returns>

		public bool OM1ClrSRMtoOM1Mode () 
		{	
			m_ExpectedEcho = TOptimaCmdId.ocnAckClrSRMtoOM1Mode;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnClrSRMtoOM1Mode, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// Call before start of embroidering won't start the NM / Optima M1 anyhow.
		/// </summary> 
		/// <returns>true if com succeeded</returns>

		public bool OM1StartSRM () 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnAckStartSRM;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnStartSRM, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// Call before embroidery finished. Resets the NM / Optima M1.
		/// Tries several times because it is critical if failed.
		/// </summary> 
		/// <returns>true if com succeeded</returns>

		public bool OM1StopSRM () 
		{
			// A stop is acknowledged with ocnResetMainDrive rather than its own ack. Up to three
			// attempts are made, 100 ms apart.
			m_ExpectedEcho = TOptimaCmdId.ocnResetMainDrive;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnStopSRM, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			if (!m_ComOKToSRM)
			{
				System.Threading.Thread.Sleep(100);
				m_ExpectedEcho = TOptimaCmdId.ocnResetMainDrive;
				m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnStopSRM, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
				if (!m_ComOKToSRM)
				{
					System.Threading.Thread.Sleep(100);
					m_ExpectedEcho = TOptimaCmdId.ocnResetMainDrive;
					m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnStopSRM, (byte)m_PCState, (byte)(m_PCState>>8),
						TReceiveMode.rmSync);
					if (!m_ComOKToSRM)
					{
						m_LogOutput.WriteError("failed to ocnResetMainDrive 3 mal", 3);
					}
				}
			}
			// The state is refreshed afterwards, with one retry, so the mirrors reflect the
			// stopped machine.
			if (!OM1UpdateStatus())
			{
				System.Threading.Thread.Sleep(100);
				OM1UpdateStatus();
			}
			OM1IsTalking();

			return m_ComOKToSRM;
		}

		/// <summary>
		/// Start the hoop calibration.
		/// </summary> 
		/// <returns>true if com succeeded</returns>
		/// 
		public bool OM1SRMCalibrate () 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnSendDeviceState;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSRMCalibrate, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// Start the hoop verify.
		/// </summary> 
		/// <returns>true if com succeeded</returns>
		/// 
		public bool OM1SRMVerifyHoop () 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnSendDeviceState;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSRMVerifyHoop, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			// A successful verify blocks further hoop changes until the presser foot is lifted
			// again.
			if (m_ComOKToSRM)
				m_HoopChangePossible = false;
			return m_ComOKToSRM;
		}

		/// <summary>
		/// After embroidery has been repositioned calling this operation will setup embroider engine at current color
		/// </summary> 
		/// <param name="colorIndex">current ColorIndex</param>
		/// <returns>true if com succeeded</returns>

		public bool OM1SetSRMColorIdx (uint colorIndex) 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnAckSetSRMColor;
			// Only the low byte of the color index is sent.
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSetSRMColor, (byte)colorIndex, 0, 
					TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// After embroidery has been repositioned calling this operation can set the start stitch
		/// Note: several destinations in AS200 and NM will do that if necessary
		/// </summary> 
		/// <param name="stitchIndex">number of stitch to start</param>
		/// <returns>true if com succeeded</returns>

		public bool OM1SetSRMStitchIdx (uint stitchIndex) 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnAckSetSRMStitchNb;
			// The stitch index is sent high byte first, so only values up to 65535 fit.
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSetSRMStitchNb, (byte)(stitchIndex>>8), 
				(byte) stitchIndex, TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		public bool OM1GetSRMColor () 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnSendSRMColor;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnGetSRMColor, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		public bool OM1GetSRMStitch () 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnSendSRMStitch;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnGetSRMStitch, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// Temporary color and stitch index are wherever. NOT DEFINED - might have been changed while CTRL-R or CTRL-Y was pressed
		/// </summary>
		/// <param name="colorIndex"></param>
		/// <param name="stitchIndex"></param>
		/// <returns></returns>
		public bool OM1GetSRMColorAndStitchIndex (ref uint colorIndex, ref uint stitchIndex)
		{
			// Each query is tried at most twice. The values come from fields set by SetDeviceState
			// when the reply is applied.
			bool res = OM1GetSRMColor();
			if (!res)
				res = OM1GetSRMColor();
			
			if (!res)
				return false;

			colorIndex = m_ColorIndex;

			res = OM1GetSRMStitch();
			if (!res)
				res = OM1GetSRMStitch();
			
			if (!res)
				return false;

			stitchIndex = m_StitchIndex;

			return m_ComOKToSRM;
		}

		/// <summary>
		/// moves the hoop by a short X & Y step
		/// </summary>
		/// <param name="xPos"></param>
		/// <param name="yPos"></param>
		/// <returns>true if successful</returns>
		public bool OM1MoveSRMHoopShort (sbyte xPos, sbyte yPos) 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnPositionYReached;
			// The short move passes signed steps as raw bytes, and its completion is the Y-reached
			// echo.
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnMoveSRMHoop, (byte)xPos, (byte)yPos,
					TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// retrieves the absolute X & Y position of the hoop in M1 coordinate system
		/// </summary>
		/// <param name="co"></param>
		/// <returns>true if successful</returns>
		public bool OM1GetHoopPositionAbsolute(out Coordinate co)
		{
			m_ExpectedEcho = TOptimaCmdId.ocnSendHoopPositionY;
			// The request is answered by X and then Y position reports. The echo awaited is the Y
			// report, after which XYPosAbsolute holds the pair; without a valid pair the result is
			// false.
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnGetHoopPosition, (byte)m_PCState, (byte)(m_PCState>>8),
				TReceiveMode.rmSync);
			co = m_XYPosAbsoluteValid ? XYPosAbsolute : null;
			return m_ComOKToSRM && co != null;
		}

		public Coordinate OM1GetRelocationPosition(HoopRelocationType relocationType)
		{
			int x,y;
			// For a bobbin change the hoop moves 2550 back in Y. Every other type goes back by
			// (500, 1065). Both read XYPosAbsolute, which throws if no valid position has been
			// received yet.
			if (relocationType == HoopRelocationType.lowerThreadBobbinChange)
			{
				x = XYPosAbsolute.X;
				y = XYPosAbsolute.Y - 2550;	// new calibrated SRM value 2007.08.07 before  1940;
			}
			else	// back to last start
			{
				x = XYPosAbsolute.X-500;
				y = XYPosAbsolute.Y-1065;
			}
			return new Coordinate(x, y);
		}
		/// <summary>
		/// moves the hoop to the absolute X & Y position
		/// </summary>
		/// <param name="xPos"></param>
		/// <param name="yPos"></param>
		/// <returns>true if successful</returns>
		public bool OM1MoveSRMHoop (short xPos, short yPos) 
		{
			// The X move answers with ocnAcqMoveSRMHoop. Y is sent only if X was acknowledged, and
			// the whole move completes on the Y-reached echo.
			m_ExpectedEcho = TOptimaCmdId.ocnAcqMoveSRMHoop;
			// x Coordinate 
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnMoveSRMHoopX, (byte)(xPos>>8), (byte)xPos,
					TReceiveMode.rmSync);
			
			if (m_ComOKToSRM)
			{
				m_ExpectedEcho = TOptimaCmdId.ocnPositionYReached;
				// y Coordinate
				m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnMoveSRMHoopY,
					(byte)(yPos>>8), (byte)yPos, TReceiveMode.rmSync);
			}
			return m_ComOKToSRM;
		}

		/// <summary>
		/// changes the gauge offset (sets state in NM)
		/// </summary>
		/// <param name="xPos"></param>
		/// <param name="yPos"></param>
		/// <returns></returns>
		public bool OM1GaugeCenterOfHoop (sbyte xPos, sbyte yPos) 
		{
			m_LogOutput.WriteLogLine("SETZEN Korr-Wert: "+xPos.ToString()+" / "+yPos.ToString());
			m_ExpectedEcho = TOptimaCmdId.ocnAckSetAbsolutPosition;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSetAbsolutPosition, (byte)xPos, (byte)yPos,
				TReceiveMode.rmSync);
			m_LogOutput.WriteLogLine("Korrwert = "+m_KorrValue.X.ToString()+" / "+m_KorrValue.Y.ToString());
			return m_ComOKToSRM;
		}

		public bool OM1SetSRMKorrValues (sbyte xPos, sbyte yPos) 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnAckSetSRMKorrValues;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSetSRMKorrValues, (byte)xPos, (byte)yPos,
				TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		public bool OM1GetSRMKorrValues (out Coordinate gaugeOffset) 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnSendSRMKorrValues;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnGetSRMKorrValues, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmSync);
			m_LogOutput.WriteLogLine("Korrwert = "+m_KorrValue.X.ToString()+" / "+m_KorrValue.Y.ToString());
			gaugeOffset = m_KorrValue;
			return m_ComOKToSRM;
		}

		public bool OM1ResetSRM () 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnAckResetSRM;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnResetSRM, 
				(byte)m_PCState, (byte)(m_PCState>>8), TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		public bool OM1ResetNM () 
		{
			m_ExpectedEcho = TOptimaCmdId.ocnAckResetNM;
			m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1, TOptimaCmdId.ocnResetNM, 
				(byte)m_PCState, (byte)(m_PCState>>8), TReceiveMode.rmSync);
			return m_ComOKToNM;
		}

		/// <summary>
		/// Send the number of colors to the SRM.
		/// </summary> 
		/// <returns>true if com succeeded</returns>

		public bool OM1SendExpColorInfo (int nbOfColor) 
		{	
			// Only the low byte of the color count is sent.
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSendExpColorInfo, (byte) nbOfColor, 0,
					TReceiveMode.rmAsync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// Send the current status values to the SRM.
		/// </summary> 
		/// <returns>true if com succeeded</returns>

		public bool OM1SendDeviceState () 
		{	
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSendDeviceState, (byte)m_PCState, (byte)(m_PCState>>8),
				TReceiveMode.rmAsync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// Send number of Stitches to SRM
		/// </summary> 
		/// <param name="nbOfStiches"></param>
		/// <returns>true if com succeeded</returns>
		public bool OM1SendExpLength (int nbOfStiches)
		{	
			// The length is sent high byte first. nbOfStiches / 256 is truncated to a byte, so
			// lengths above 65535 lose their top bits.
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSendExpLength, (byte)(nbOfStiches/256), (byte)nbOfStiches,
					TReceiveMode.rmAsync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// switches the status transmission of the NM off
		/// </summary>
		/// <returns></returns>
		public bool OM1NMTransmitOff()
		{
			m_ExpectedEcho = TOptimaCmdId.ocnAckNMTransmitOff;
			m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1, TOptimaCmdId.ocnNMTransmitOff, 
				(byte)m_PCState, (byte)(m_PCState>>8), TReceiveMode.rmSync);
			return m_ComOKToNM;
		}

		/// <summary>
		/// switches the status transmission of the NM on
		/// </summary>
		/// <returns></returns>
		public bool OM1NMTransmitOn()
		{
			m_ExpectedEcho = TOptimaCmdId.ocnAckNMTransmitOn;
			m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1, TOptimaCmdId.ocnNMTransmitOn, 
				(byte)m_PCState, (byte)(m_PCState>>8), TReceiveMode.rmSync);
			return m_ComOKToNM;
		}

		/// <summary>
		/// in demo mode sends the given command to the SRM
		/// </summary>
		/// <param name="id"></param>
		/// <param name="after8Stitches"></param>
		/// <returns>true if successful</returns>
		public bool OM1QrButtonPressed (TOptimaCmdId id, bool after8Stitches) 
		{
			// Outside demo mode this does nothing and reports success.
			if (!m_DemoEngine.Demo)
				return true;

			// The 8-stitch flag is mirrored into the demo ES state before the command, so the demo
			// engine reacts to it.
			if (after8Stitches)
				m_ESState |= (ulong)TSMStatusID.psStopAfter8Stitches;
			else
				m_ESState &= ~((ulong)TSMStatusID.psStopAfter8Stitches);
			m_DemoEngine.DemoESStatus = m_ESState;
			
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, id, (byte)m_PCState, (byte)(m_PCState>>8),
					TReceiveMode.rmAsync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// set NM to Optima M1 mode (pressure foot control: mode:polling - event)
		/// </summary>
		/// <returns></returns>
		public bool OM1SetNMtoOM1Mode ()
		{	
			m_ExpectedEcho = TOptimaCmdId.ocnAckNMtoOM1Mode;
			m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1, TOptimaCmdId.ocnSetNMtoOM1Mode, 
				(byte)m_PCState, (byte)(m_PCState>>8), TReceiveMode.rmSync);
			return m_ComOKToNM;
		}

		/// <summary>
		/// clear NM to Optima M1 mode (pressure foot control: mode:manual (button, jog)
		/// </summary>
		/// <returns></returns>
		public bool OM1ClrNMtoOM1Mode ()
		{	
			m_ExpectedEcho = TOptimaCmdId.ocnAckClrNMtoOM1Mode;
			m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1, TOptimaCmdId.ocnClrNMtoOM1Mode, 
				(byte)m_PCState, (byte)(m_PCState>>8), TReceiveMode.rmSync);
			return m_ComOKToNM;
		}
		/// <summary>
		/// loads the version of NM Code (String in format V x.xx)
		/// </summary>
		public bool OM1LoadVersionNM ()
		{	
			m_ExpectedEcho = TOptimaCmdId.ocnSendVersion;
			m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1, TOptimaCmdId.ocnGetVersion, 
				(byte)m_PCState, (byte)(m_PCState>>8), TReceiveMode.rmSync);
			return m_ComOKToNM;
		}

		/// <summary>
		/// loads the version of Optima M1 Code (String in format V x.xx)
		/// </summary>
		public bool OM1LoadVersionSRM()
		{	
			m_ExpectedEcho = TOptimaCmdId.ocnSendVersion;
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnGetVersion, 
				(byte)m_PCState, (byte)(m_PCState>>8), TReceiveMode.rmSync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// is the System calibrated or NOT
		/// </summary>
		/// <returns></returns>
		public TCalibrationState OM1GetCalibrated ()
		{
			if ((m_ESState & (ulong)TSMStatusID.psCalibrated) != 0)
				return TCalibrationState.pcCalibrated;

			else
				return TCalibrationState.pcUncal;
		}

		public bool OM1UpdateStatus()
		{
			// When the NM acknowledges transmit-off, the reply carries its state. The SRM is then
			// pinged for its own state. The result only reports whether both links and the
			// firmware download are fine.
			if (OM1NMTransmitOff())
			{
				OM1EmbroideryFrameAlive();
			}
			if (!ComToEsOKEx())
				return false;
			else 
				return true;
		}
		/// <summary>
		/// check general precondition for all calibration steps
		/// - optima alive
		/// - pressure foot in normal position
		/// - feed dog in down position
		/// - needle in upper position
		/// </summary>
		/// <returns></returns>

		public bool OM1PreconditionForCalibration()
		{
			if (!OM1UpdateStatus())
				return false;
			if (OM1GetPresserFootStatus() ==  TFootState.fsUp)
			{	// pressure foot is up: TFootState.fsUp;
				CreatePcException(TPcExceptionType.exPressureFootInWrongPosition, 2);	// par 2 pressure foot up
				return false;
			}
			if (OM1GetFeedDogStatus() ==  TTransporterState.tsUp)
			{	// feed dog is up: TTransporterState.tsUp; TTransporterState.tsDown
				CreatePcException(TPcExceptionType.exFeedDogUp, 0);
				return false;
			}
			if (OM1GetNeedlePosition() == TNeedlePosition.npImStoff)
			{	// needle is down
				CreatePcException(TPcExceptionType.exNeedleDown, 0);
				return false;
			}
			return true;
		}
		/// <summary>
		/// check general precondition for all hoop check steps
		/// - optima alive
		/// - pressure foot in lowered position or hoop is smaller than middle section
		/// 
		/// - feed dog in down position
		/// - needle in upper position
		/// </summary>
		/// <returns></returns>

		public bool OM1PreconditionForHoopCheck(bool forceHoopCheckWithLoweredPressureFoot, bool sendEvent)
		{
			if (!OM1UpdateStatus())
				return false;
            // Any mega-hoop section other than 0 allows a hoop change even with the foot down.
            if (MegaHoop.GetMegaHoopSection(OM1GetHoopCode()) != 0)
			{	
				// small and middle hoop enables hoop change also when presser foot down
				m_HoopChangePossible = true;	// with only small and middle hoop pressure foot might stay down as hoop will not exceed pressure foot at update position
			}
			// A raised foot blocks only when a hoop change is possible and no check with the foot
			// lowered is forced.
			if (OM1GetPresserFootStatus() ==  TFootState.fsUp && m_HoopChangePossible && !forceHoopCheckWithLoweredPressureFoot)
			{
				if (sendEvent)
					CreatePcException(TPcExceptionType.exPressureFootInWrongPosition, 2);	// par 2 pressure foot up
				return false;
			}
			if (OM1GetFeedDogStatus() ==  TTransporterState.tsUp)
			{	// feed dog is up: TTransporterState.tsUp; TTransporterState.tsDown
				if (sendEvent)
					CreatePcException(TPcExceptionType.exFeedDogUp, 0);
				return false;
			}
			if (OM1GetNeedlePosition() == TNeedlePosition.npImStoff)
			{	// needle is down
				if (sendEvent)
					CreatePcException(TPcExceptionType.exNeedleDown, 0);
				return false;
			}
			return true;
		}



		/// <summary>
		/// check general precondition for each embroidery section
		/// - optima alive
		/// - pressure foot in lowered position
		/// - feed dog in down position
		/// - needle in upper position
		/// </summary>
		/// <returns></returns>

		public bool OM1PreconditionForEmbroidering()
		{
			if (!OM1UpdateStatus())
				return false;
			if (OM1GetPresserFootStatus() ==  TFootState.fsUp)
			{	// pressure foot is up: TFootState.fsUp;
				CreatePcException(TPcExceptionType.exPressureFootInWrongPosition, 3);
				return false;
			}
			if (OM1GetFeedDogStatus() ==  TTransporterState.tsUp)
			{	// feed dog is up: TTransporterState.tsUp; TTransporterState.tsDown
				CreatePcException(TPcExceptionType.exFeedDogUp, 0);
				return false;
			}
			if (OM1GetNeedlePosition() == TNeedlePosition.npImStoff)
			{	// needle is down
				CreatePcException(TPcExceptionType.exNeedleDown, 0);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads status of the Optima M1 transporter (feed dog) from
		/// Optima M1 feedback.
		/// </summary> 
		/// <returns>current status of feed dog</returns>

		public TTransporterState OM1GetFeedDogStatus ()
		{
			if ((m_NMState & (ulong)TNMStatusID.psTransporterUp) != 0)
				return TTransporterState.tsUp;

			else return TTransporterState.tsDown;
		}

		public void OM1SetFeedDogStatus(TTransporterState status)
		{
			// The Set methods here change the state mirrors only in demo mode. In live mode the
			// state comes from the device.
			if (!m_DemoEngine.Demo)
				return;

			if (TTransporterState.tsUp == status)
				m_NMState |= (ulong)TNMStatusID.psTransporterUp;
			else
				m_NMState &= ~((ulong)TNMStatusID.psTransporterUp);

			m_DemoEngine.DemoNMStatus = m_NMState;
		}

		/// <summary>
		/// Reads status of the Optima M1 presser foot from
		/// Optima M1 feedback.
		/// </summary> 
		/// <returns>current status of presser foot</returns>

		public TFootState OM1GetPresserFootStatus ()
		{
			if ((m_NMState & (ulong)TNMStatusID.psFootUp) != 0)
				return TFootState.fsUp;

			else
				return TFootState.fsDown;
		}

		public void OM1SetPresserFootStatus(TFootState state)
		{
			if (!m_DemoEngine.Demo)
				return;

			if (state == TFootState.fsUp)
			{
				m_NMState |= (ulong)TNMStatusID.psFootUp;
				m_DemoEngine.DemoNMStatus = m_NMState;
				// The demo foot change also raises the same event a real status transition would.
				CreatePcException(TPcExceptionType.exPressureFootUp, 0);
			}
			else
			{
				m_NMState &= ~((ulong)TNMStatusID.psFootUp);
				m_DemoEngine.DemoNMStatus = m_NMState;
				CreatePcException(TPcExceptionType.exPressureFootDown, 0);
			}
		}

		/// <summary>
		/// Returns true if upper thread was lost.
		/// </summary> 
		/// <returns></returns>

		public bool OM1UpperThreadIsBroken () 
		{
			// In demo mode a broken upper thread is always reported.
			if (m_DemoEngine.Demo)
				return true;

			if ((m_NMState & (ulong)TNMStatusID.psThreadMiss) != 0)	// bit during output transport
				return true;

			return false;
		}

		/// <summary>
		/// Returns needle position as described in TNeedlePosition enum type.
		/// </summary> 
		/// <returns></returns>

		public TNeedlePosition OM1GetNeedlePosition ()
		{
			// A cleared needle-up bit counts as needle in fabric, including before the first
			// status arrives.
			if ((m_ESState & (ulong)TSMStatusID.psNeedleUp) != 0)
				return TNeedlePosition.npFrei;

			else
				return TNeedlePosition.npImStoff;
		}

		public void OM1SetNeedlePosition (TNeedlePosition pos)
		{
			if (!m_DemoEngine.Demo)
				return;

			if (TNeedlePosition.npFrei == pos)	// Optima stopped needle in upper position
				m_ESState |= (ulong)TSMStatusID.psNeedleUp;
			else
				m_ESState &= ~((ulong)TSMStatusID.psNeedleUp);

			m_DemoEngine.DemoESStatus = m_ESState;
		}


		/// <summary>
		/// Returns current freehand mode status as described in type TFreiamCode.
		/// </summary> 
		/// <returns></returns>

		public TFreiarmCode OM1GetFreeArmMode()
		{
			if ((m_ESState & (ulong)TSMStatusID.psFreehand) != 0)
				return TFreiarmCode.mcFreiarm;
			else
				return TFreiarmCode.mcNormal;
		}

		/// <summary>
		/// Returns freehand mode status as described in type TFreiamCode.
		/// </summary> 
		/// <returns>freehand status</returns>

		public bool OM1GetFreeArm() 
		{
			if (TFreiarmCode.mcFreiarm == OM1GetFreeArmMode())
				return true;
			else
				return false;
		}
		/// <summary>
		/// sets the freehand mode in demo mode
		/// </summary> 
		/// <param name="code"></param>
		public void OM1SetFreeArmMode (TFreiarmCode code) 
		{
			if (!m_DemoEngine.Demo)
				return;

			if (TFreiarmCode.mcFreiarm == code)
				m_ESState |= (ulong)TSMStatusID.psFreehand;
			else
				m_ESState &= ~((ulong)TSMStatusID.psFreehand);

			m_DemoEngine.DemoESStatus = m_ESState;
		}

		public void OM1SetUpperThreadSupervision (TNoThreadSewing code)
		{
			if (TNoThreadSewing.ntAllowed == code)
				m_PCState |= (ulong)TPCStatus.psNoThreadSewing;
			else
				m_PCState &= ~((ulong)TPCStatus.psNoThreadSewing);

			m_DemoEngine.DemoPCStatus = m_PCState;
		}
		public bool OM1NoThreadSewingAllowed ()
		{
			// The method returns true whenever the psNoThreadSewing bit is set.
			if ((m_PCState & (ulong)TPCStatus.psNoThreadSewing) == (ulong)TPCStatus.psNoThreadSewing)
				return true;
			else
				return false;
		}

		public void OM1Set8StitchStop (T8StitchStop code)
		{
			if (T8StitchStop.stIgnored == code)
				m_PCState |= (ulong)TPCStatus.psStopAfter8Stitches;
			else
				m_PCState &= ~((ulong)TPCStatus.psStopAfter8Stitches);

			m_DemoEngine.DemoPCStatus = m_PCState;
		}

		public void OM1SetSingleColor (TSingleColor code)
		{
			if (TSingleColor.scSingleColor == code)
				m_PCState |= (ulong)TPCStatus.psSingleColorProgram;
			else
				m_PCState &= ~((ulong)TPCStatus.psSingleColorProgram);

			m_DemoEngine.DemoPCStatus = m_PCState;
		}


		/// <summary>
		/// is the stop after 8 stitches enabled
		/// </summary> 
		/// <returns>true if the stop after 8 stitches is not ignored</returns>
		/// 
		public bool OM18StitchStopEnabled() 
		{
			// The bit means the 8-stitch stop is ignored, so a set bit reports the stop as
			// disabled.
			if ((m_PCState & (ulong)TPCStatus.psStopAfter8Stitches) == (ulong)TPCStatus.psStopAfter8Stitches)
				return false;
			else
				return true;
		}

		/// <summary>
		/// can be called while SSU button is pressed. will stop the machine or start it again.
		/// Depending on state
		/// </summary> 
		public void OM1StartStopPressed()
		{
			// Each call toggles the start-again bit. The new PC state goes out with the next
			// command that carries m_PCState.
			if ((m_PCState & (ulong)TPCStatus.psStartAgain) == (ulong)TPCStatus.psStartAgain)
				m_PCState &= ~((ulong)TPCStatus.psStartAgain);
			else
				m_PCState |= (ulong)TPCStatus.psStartAgain;
		}

		private bool SendPcStateToSrm()
		{
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSendDeviceState, 
				(byte)m_PCState, (byte)(m_PCState>>8), TReceiveMode.rmAsync);
			return m_ComOKToSRM;
		}

		/// <summary>
		/// retrieves selected hoop from ESU 
		/// </summary>
		/// <returns></returns>
		public THoopCode OM1GetHoopCode ()
		{
			THoopCode hoop = THoopCode.hcUndef;
			if (OM1GetCalibrated() == TCalibrationState.pcCalibrated)
				hoop = (THoopCode)(int)(m_ESState & 0xf);

			switch (hoop)
			{
				case THoopCode.hcNoHoop: 
				case THoopCode.hcMiddleHoop: 
				case THoopCode.hcMegaHoopLower:
				case THoopCode.hcMegaHoopMiddle:
				case THoopCode.hcMegaHoopUpper: 
				case THoopCode.hcSmallHoop:
				case THoopCode.hcLargeHoop:
				case THoopCode.hcUndef:
					m_HoopCode = hoop;
					break;
				// An unknown code is logged and replaced by the last valid one. That code is also
				// written back into the low 4 bits of m_ESState, so later reads see a valid value.
				default:
					m_LogOutput.WriteError("hoop code out of scope", (int)hoop);
					hoop = m_HoopCode;
					m_ESState &= ~((ulong)0xf);
					m_ESState |= (ulong)m_HoopCode;
					break;
			}
			return hoop;
		}
		/// <summary>
		/// writes the current hoop code
		/// </summary>
		/// <param name="code"></param>
		public void OM1SetHoopCode (THoopCode code)
		{
			if (!m_DemoEngine.Demo)
				return;

			// clr the hoop code bits;
			m_ESState &= ~((ulong)0xf);
			m_ESState |= (ulong)code;

			m_DemoEngine.DemoESStatus = m_ESState;
		}
		#endregion

		#region protected methods
		/// <summary>
		/// The event read is called whenever bytes are received at the port.
		/// The read function uses the serial port object to determine the number
		/// of bytes that have been received. It then uses the read function provided
		/// by the serial port object to read in that number of bytes into the buffer.
		/// If any errors are encountered, the appropriate error message is written to the 
		/// log.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private unsafe void serialConnection1_DataAvailable(object sender, System.EventArgs e)
		{
			int len = serialConnection1.Available;
			// 12000 or more pending bytes is only logged. The data is still read below.
			if (len >= 12000) // garbage lost
				m_ReceiverBuffer.LogInput.WriteError(" = unprocessed", len);

			int totalLen = len + m_ReceiverBuffer.UnprocessedLen;
			// Frames are 6-byte headers. Reading continues while the bytes waiting on the port
			// plus those left in the receive buffer could hold at least one more frame.
			while (totalLen >= sizeof(OptimaCmdHeader))	// is there a cmd header inside
			{
				byte[] byteBuffer = new byte [len];
				//	read it
				int numBytes = serialConnection1.Read(byteBuffer, 0,  byteBuffer.Length);
				// store it
				for (int i = 0; i < numBytes; i++)
				{
					byte data = (byte)byteBuffer[i];
					// Once the receive buffer reports full, the rest of this read is not stored.
					// The evaluation loop below frees space before the next read.
					if (ReceiverBuffer.TBufferStatus.bsFull == m_ReceiverBuffer.PutByte (data))
						break;	// buffer is full and more data must be processed
				}

				ReceiverBuffer.TBufferStatus status = ReceiverBuffer.TBufferStatus.bsFull;
				// Frames are taken out of the buffer until it reports neither garbage nor a
				// complete frame.
				while (status != ReceiverBuffer.TBufferStatus.bsUndef)
				{
					status = m_ReceiverBuffer.EvaluateBufferStatus();
					switch (status)
					{
						case ReceiverBuffer.TBufferStatus.bsGarbage:
							// log garbage data
							m_ReceiverBuffer.ReleaseGarbage();
							break;
						case ReceiverBuffer.TBufferStatus.bsSixPackReady:
							OptimaCmdHeader hdr = m_ReceiverBuffer.GetSixPack();

							bool bRepostMessage = false;	// ocnGetDeviceState from NM 41 stated active
							// Frames not addressed to the PC (42) are dropped, except device-state
							// and main-drive commands. Those still pass so the state mirrors stay
							// current.
							if (hdr.ReceiverId != 42)
							{
								switch ((TOptimaCmdId)hdr.CmdId)
								{
									case TOptimaCmdId.ocnGetDeviceState:
									case TOptimaCmdId.ocnSendDeviceState:
									case TOptimaCmdId.ocnStartMainDrive:
									case TOptimaCmdId.ocnResetMainDrive:
									case TOptimaCmdId.ocnSetMainDriveBrake:
									case TOptimaCmdId.ocnReleaseMainDriveBrake:
										// convert NM status to event and post it to the ES asynchronous (ex ESview and PixelGrav will suffer) etc
										bRepostMessage = true;			// for all Master Action ocnMain assigns also 41==42 in case of sending
										break;
									default:
										break;
								}
								if (!bRepostMessage)
									break;
							}

							// The awaited echo is accepted only when it is not addressed to 40. It
							// is handed to the waiting sender, which then applies SetDeviceState
							// itself.
							if (m_ExpectedEcho == (TOptimaCmdId)hdr.CmdId && hdr.ReceiverId != 40) 
							{
						 		m_ExpectedEcho = TOptimaCmdId.ocnNotSet;
								m_Echo = hdr;	// post data to sync
								m_SemaphoreSignaled = true;
								m_Semaphore.Set();
							}
							else if (m_ExpectedEcho == TOptimaCmdId.ocnNotSet)	// no echo awaited
							{
								SetDeviceState (ref hdr);	// set ES or NM State requested by master action of PC to the receivers
								if (hdr.ReceiverId == 42 && hdr.CmdId != 50)
								{
									lock (this) 
										m_ReceiverCollection.Add (hdr);
									// generate event to application
									System.EventArgs args = new System.EventArgs();
									OnOM1Command(args);
								}
							}
							else // not expected echo or expected echo with 40 as receiver
							{
								// While a different echo is awaited, only commands 76, 73, 77 and
								// 74 and the X half of a position, which comes before the awaited Y
								// half, update the state. All other frames in that window are neither
								// applied nor queued.
								if (hdr.CmdId == (byte)TOptimaCmdId.ocnSendHoopPositionX || hdr.CmdId == (byte)TOptimaCmdId.ocnPositionXReached)
									SetDeviceState (ref hdr);
								if (hdr.CmdId == 76)
									SetDeviceState (ref hdr);
								if (hdr.CmdId == 73)
									SetDeviceState (ref hdr);
								if (hdr.CmdId == 77)
									SetDeviceState (ref hdr);
								if (hdr.CmdId == 74)
									SetDeviceState (ref hdr);
							}
							break;
						default:
							status = ReceiverBuffer.TBufferStatus.bsUndef;	// leave
							break;
					} // Switch

					// Sleep(0) yields the time slice between frames so other threads, such as a
					// sender waiting for its echo, can run.
					System.Threading.Thread.Sleep(0);
				}
				len = serialConnection1.Available;
				totalLen = len + m_ReceiverBuffer.UnprocessedLen;
			}
			// Leftover bytes that cannot form a frame trigger a port check. A port that no longer
			// answers is closed and reported as exComFailed.
			if (totalLen > 0)
			{
				if (!OM1GetCommState()) 
				{
					m_LogOutput.WriteError("OM1CloseAndSetHandsOffFlag start from serialConnection1_DataAvailable", 0);
					OM1CloseAndSetHandsOffFlag();
					CreatePcException(TPcExceptionType.exComFailed, 0);
				}
			} 
		}

		public bool OM1IsTalking()
		{
			return m_ReceiverBuffer.EmSmIsTalking;
		}


		#endregion

		#region private methods
		private static byte CalcChecksum (OptimaCmdHeader hdr)
		{
			// The checksum is the XOR of the five payload bytes and does not include the checksum
			// field itself. VerifyChecksum on the receive side has to use the same rule.
			return (byte)(hdr.ReceiverId ^ hdr.CmdId ^ hdr.SenderId ^ hdr.DataByte1 ^ hdr.DataByte2);
		}

		private void SetDeviceState (ref OptimaCmdHeader hdr)
		{
			ulong state;
			short pos;

			// The state word is little-endian, DataByte1 low and DataByte2 high. Positions and
			// stitch numbers below are high byte first.
			state = (ulong)(hdr.DataByte2 * 256 + hdr.DataByte1);

			TOptimaCmdId cmd = (TOptimaCmdId)hdr.CmdId;

			switch (cmd)
			{
				case TOptimaCmdId.ocnAckNMTransmitOff: 
				case TOptimaCmdId.ocnAckNMTransmitOn: 
				case TOptimaCmdId.ocnAckNMtoOM1Mode: 
				case TOptimaCmdId.ocnAckClrNMtoOM1Mode: 
				case TOptimaCmdId.ocnNMException:
					// LogNMStatusChange compares against the old m_NMState, so it must run before
					// the assignment below, which it also performs itself.
					LogNMStatusChange(state);
					m_NMState = state;
					break;
				case TOptimaCmdId.ocnSendDeviceState:
					// Sender 41 is the NM and sender 40 the SRM. The same command updates a
					// different mirror depending on who sent it.
					if (hdr.SenderId == 41)	// NM state
					{
						LogNMStatusChange(state);
						m_NMState = state;
					}
					else if (hdr.SenderId == 40) // SRM device state
					{
						LogSRMStatusChange(state);
						m_ESState = state;
					}
					break;
				case TOptimaCmdId.ocnGetDeviceState:
					if (hdr.SenderId == 40) 
					{
						//  delay until embroidery has completed the color
						if (HoopSectionChangeException.ResetMainDriveForHoopSectionChange && (state & (ulong)TSMStatusID.psPositionReached) != 0)
						{
							CreatePcException(TPcExceptionType.exSSSectionChange, 0);
							HoopSectionChangeException.ResetMainDriveForHoopSectionChange = false;
						}

						// only allow to update SRM device state: only the ocnSendDeviceState of NM contain the full state flags
						LogSRMStatusChange(state);
						m_ESState = state;
					}
					break;
				case TOptimaCmdId.ocnSendVersion:
					if (hdr.SenderId == 41)	// NM
					{
						// The version is built as "V major.minor" with the minor padded to two
						// digits. For example, bytes 1 and 5 give "V 1.05", and 1 and 12 give "V
						// 1.12".
						m_VersionNM = "V " + hdr.DataByte1.ToString() + ".";
						if (hdr.DataByte2 < 10)
						{
							m_VersionNM = m_VersionNM + '0' + hdr.DataByte2.ToString();
						}
						else
						{
							m_VersionNM = m_VersionNM + hdr.DataByte2.ToString();
						}
					}
					else if (hdr.SenderId == 40)
					{
						m_VersionEM = "V " + hdr.DataByte1.ToString() + ".";
						if (hdr.DataByte2 < 10)
						{
							m_VersionEM = m_VersionEM + '0' + hdr.DataByte2.ToString();
						}
						else
						{
							m_VersionEM = m_VersionEM + hdr.DataByte2.ToString();
						}
					}
					break;
				case TOptimaCmdId.ocnSendSRMKorrValues: 
				case TOptimaCmdId.ocnAckSetAbsolutPosition: 
					// The correction values are signed bytes, so 0xFF reads as -1.
					m_KorrValue = new Coordinate((sbyte)hdr.DataByte1, (sbyte)hdr.DataByte2);
					break;
				case TOptimaCmdId.ocnPositionXReached: 
				case TOptimaCmdId.ocnSendHoopPositionX: 
					// The position word arrives high byte first and is offset and doubled. For
					// example, raw 10401 gives (10401 - 10000 + 1) / 2 = 201, and raw 9999 gives
					// 0. Integer division truncates toward zero, so raw 9998 also gives 0.
					pos = (short)(hdr.DataByte1 * 256 + hdr.DataByte2);
					pos = (short)((pos - 10000 + 1) /2);
					// An X report marks the position invalid until a Y report completes it. X must
					// therefore arrive before Y, or XYPosAbsolute throws even though both halves
					// were received.
					m_XYPosAbsoluteValid = false;
					m_XYPosAbsolute = new Coordinate((int)pos, 0);
					break;
				case TOptimaCmdId.ocnPositionYReached: 
				case TOptimaCmdId.ocnSendHoopPositionY: 
					pos = (short)(hdr.DataByte1 * 256 + hdr.DataByte2);
					// This uses the same decoding as the X axis: (raw - 10000 + 1) / 2, truncated
					// toward zero.
					pos = (short)((pos - 10000 + 1) /2);
					m_XYPosAbsolute = new Coordinate(m_XYPosAbsolute.X,(int)pos);
					// Only a Y report makes the pair valid, and it keeps the X stored by the last
					// X report.
					m_XYPosAbsoluteValid = true;
					break;
				case TOptimaCmdId.ocnSendSRMColor: 
					// Only the low byte is kept, so color indexes wrap above 255.
					m_ColorIndex = hdr.DataByte1;	// Byte1 contains the low byte MSB is ignored
					break;
				case TOptimaCmdId.ocnSendSRMStitch: 
					// The stitch number is high byte first, 0 to 65535.
					m_StitchIndex = hdr.DataByte1 * 256u + hdr.DataByte2;
					break;
				// states in normal RUN sequence
				case TOptimaCmdId.ocnAckSRMtoOM1Mode:
				case TOptimaCmdId.ocnAckClrSRMtoOM1Mode:
				case TOptimaCmdId.ocnAckStartSRM:
				case TOptimaCmdId.ocnAckStopSRM:
				case TOptimaCmdId.ocnEmbroideryFinished:
				case TOptimaCmdId.ocnSRMException:
				case TOptimaCmdId.ocnAcqMoveSRMHoop:
				case TOptimaCmdId.ocnStopNM:
					LogSRMStatusChange(state);
					m_ESState = state;
					break;
				// this status transition will stop the SSU button blinking and send a restart position request to embroider engine
				// the embroider engine will set PositionRestartAfterPause() relocate needle position clear the pending start / stop request return to NormalStitching
				case TOptimaCmdId.ocnStartMainDrive:
				case TOptimaCmdId.ocnReleaseMainDriveBrake:
					CreatePcException(TPcExceptionType.exSSContinue, 0);
					m_EmbroideryStopForHoopMoving = false;
					LogSRMStatusChange(state);
					m_ESState = state;
					break;
				// this status transition indicates a hoop change or an stop of the start / stop unit button pressed
				// will stop the embroidering de facto double both states brake released than setting brake again
				case TOptimaCmdId.ocnSetMainDriveBrake:
					LogSRMStatusChange(state);
					m_ESState = state;
					// Forcing progress makes the next supervision cycle report progress even if
					// the line count is not a multiple of 5.
					forceProgress = true;	// enforce sending progress in regular turns to avoid just the stop message wo any progress
					m_EmbroideryStopForHoopMoving = true;
					CreatePcException(TPcExceptionType.exSSPauseAutoContinue, 0);	// is a status change from running to stop request
					break;
				case TOptimaCmdId.ocnResetMainDrive:
					forceProgress = true;
					// log any changes
					LogSRMStatusChange(state);
					// a resett main drive changed the state while embroidery is running
					m_ESState = state;
					if ((state & (ulong)TSMStatusID.psThreadMiss) != 0)
					{	// Oberfadenfehler waehrend des näheNs melden
						CreatePcException(TPcExceptionType.exUpperthreadLost, 0);
					}
					else if ((state & (ulong)TSMStatusID.psMainDriveBrake) != 0)
					{
						// until the machine might run cool down time to move the mechanics to a wider area it has to wait  until embroidery has completed the color
						HoopSectionChangeException.ResetMainDriveForHoopSectionChange = true;
					}
					else if ((state & (ulong)TSMStatusID.psSewingStartButtonPressed) != 0)
					{	// from running to holt
						CreatePcException(TPcExceptionType.exSSPause, 0);
					}
					else if ((state & (ulong)TSMStatusID.psStopAfter8Stitches) != 0)
					{	// stop after 8 stitches
						CreatePcException(TPcExceptionType.exStopAfter8Stitches, 0);
					}
					else
						m_ESState = state;	// undetected exemption
					break;
				case TOptimaCmdId.ocnGetVersion:
				case TOptimaCmdId.ocnSetSRMtoOM1Mode:
				case TOptimaCmdId.ocnClrSRMtoOM1Mode:
				case TOptimaCmdId.ocnStartSRM:
				case TOptimaCmdId.ocnStopSRM:
				case TOptimaCmdId.ocnSRMCalibrate:
				case TOptimaCmdId.ocnSRMVerifyHoop:
				case TOptimaCmdId.ocnMoveSRMHoopX:
				case TOptimaCmdId.ocnMoveSRMHoopY:
				case TOptimaCmdId.ocnGetHoopPosition:
				case TOptimaCmdId.ocnGetSRMColor:
				case TOptimaCmdId.ocnGetSRMStitch:
				case TOptimaCmdId.ocnGetSRMKorrValues:
				case TOptimaCmdId.ocnSetSRMKorrValues:
				case TOptimaCmdId.ocnAckSetSRMKorrValues:
				case TOptimaCmdId.ocnSetAbsolutPosition:
				case TOptimaCmdId.ocnResetSRM:
				case TOptimaCmdId.ocnAckResetSRM:
				case TOptimaCmdId.ocnNMTransmitOff:
				case TOptimaCmdId.ocnNMTransmitOn:
				case TOptimaCmdId.ocnSetNMtoOM1Mode:
				case TOptimaCmdId.ocnClrNMtoOM1Mode:
				case TOptimaCmdId.ocnSendNMSpeed:
				default:
					break;
			}
		}

		private void LogNMStatusChange (ulong newStatus)
		{
			// The XOR gives the bits that changed. Events are raised only on transitions, so
			// repeating the same state raises nothing.
			ulong diff = m_NMState ^ newStatus;
			m_NMState = newStatus;

			if ((diff & (ulong)TNMStatusID.psTransporterUp) != 0)
			{
				if ((newStatus & (ulong)TNMStatusID.psTransporterUp) != 0)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Transporter Up");
					CreatePcException(TPcExceptionType.exFeedDogUp, 0);
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Transporter Down");
					CreatePcException(TPcExceptionType.exFeedDogDown, 0);
				}
			}
			if ((diff & (ulong)TNMStatusID.psFootUp) != 0)
			{
				if ((newStatus & (ulong)TNMStatusID.psFootUp) != 0)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Foot Up");
					CreatePcException(TPcExceptionType.exPressureFootUp, 0);
					// Lifting the presser foot allows a hoop change again. Hoop verify clears
					// this.
					m_HoopChangePossible = true;
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Foot Down");
					CreatePcException(TPcExceptionType.exPressureFootDown, 0);
				}
			}
			if ((diff & (ulong)TNMStatusID.psMasterDriveErr) != 0)
			{
				if ((newStatus & (ulong)TNMStatusID.psMasterDriveErr) != 0)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Motor Failed");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Motor OK");
				}
			}
			if ((diff & (ulong)TNMStatusID.psSewingStartButtonPressed) != 0)
			{
				if ((newStatus & (ulong)TNMStatusID.psSewingStartButtonPressed) != 0)
				{
					CreatePcException(TPcExceptionType.exSSButtonPressed, 0);
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Start / Stop pressed");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Start / Stop released");
				}
			}
			if ((diff & (ulong)TNMStatusID.psSewingMachineRuns) != 0)
			{
				if ((newStatus & (ulong)TNMStatusID.psSewingMachineRuns) != 0)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Embroidery Running");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Embroidery Stopped");
				}
			}

			if ((diff & (ulong)TNMStatusID.psThreadMiss) != 0)
			{
				if ((newStatus & (ulong)TNMStatusID.psThreadMiss) != 0)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Thread Missing");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Thread OK");
				}
			}

			if ((diff & (ulong)TNMStatusID.psException) != 0)
			{
				// The exception field is taken from the new state and shifted down by 9 bits
				// before logging.
				diff = (newStatus & (ulong)TNMStatusID.psException) >> 9;
				m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Exception " + diff.ToString());
			}
		}

		private void LogSRMStatusChange(ulong newStatus)
		{
			ulong diff = m_ESState ^ newStatus;
			// The low 4 bits of the SRM state hold the hoop code.
			if ((diff & (ulong)0xF) != 0 )
			{
				THoopCode code = (THoopCode)(newStatus & (ulong)0xF);
				m_ReceiverBuffer.LogInput.WriteLogLine("Status change SRM: Hoop= " + code.ToString());
			}
			if ((diff & (ulong)TSMStatusID.psEncoderXErr) != 0)
			{
				if ((newStatus & (ulong)TSMStatusID.psEncoderXErr) != 0)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status change SRM: XSensor Failed");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status change SRM: XSensor OK");
				}
			}
			if ((diff & (ulong)TSMStatusID.psEncoderYErr) != 0)
			{
				if ((newStatus & (ulong)TSMStatusID.psEncoderYErr) != 0)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Y-Sensor Failed");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Y-Sensor OK");
				}
			}
			if ((diff & (ulong)TSMStatusID.psPositionReached) != 0)
			{
				if ((newStatus & (ulong)TSMStatusID.psPositionReached) != 0)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Move Finished");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Move");
				}
			}
			if ((diff & (ulong)TSMStatusID.psFreehand) != 0)
			{
				if ((newStatus & (ulong)TSMStatusID.psFreehand) != 0)
				{
					CreatePcException(TPcExceptionType.exFreeArmFlagChanged, 1);
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Freihand");
				}
				else
				{
					CreatePcException(TPcExceptionType.exFreeArmFlagChanged, 0);
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Normal");
				}
			}
			if ((diff & (ulong)TSMStatusID.psCalibrated) != 0)
			{
				if ((newStatus & (ulong)TSMStatusID.psCalibrated) == (ulong)TSMStatusID.psCalibrated)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Calibrated");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Uncal");
				}
			}
			if ((diff & (ulong)TSMStatusID.psNeedleUp) != 0)
			{
				if ((newStatus & (ulong)TSMStatusID.psNeedleUp) != 0)
				{
					CreatePcException(TPcExceptionType.exNeedleUp, 0);
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Nadel Frei");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Nadel im Stoff");
					CreatePcException(TPcExceptionType.exNeedleDown, 0);
				}
			}
			// These four conditions test the new state rather than the change, so they are logged
			// on every update while set.
			if ((newStatus & (ulong)TSMStatusID.psMainDriveBrake) != 0)
			{
				m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM Exception: Mega Hoop Section Change");
			}
			if ((newStatus & (ulong)TSMStatusID.psSewingStartButtonPressed) != 0)
			{
				m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM Exception: SSU Stop");
			}
			if ((newStatus & (ulong)TSMStatusID.psThreadMiss) != 0)
			{
				m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM Exception: Stop wegen fehlendem Oberfaden");
			}
			if ((newStatus & (ulong)TSMStatusID.psStopAfter8Stitches) != 0)
			{
				m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM Exception: Stop nach 8 Stichen");
			}
			if ((diff & (ulong)TSMStatusID.psSewingStartBlink) != 0)
			{
				if ((newStatus & (ulong)TSMStatusID.psSewingStartBlink) != 0)
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("SSU Button sollte blinken");
				}
				else
				{
					m_ReceiverBuffer.LogInput.WriteLogLine("SSU Button passiv");
				}
			}
		}

		private unsafe bool SendCommand (TOptimaM1ComMember receiver, TOptimaCmdId cmd, 
			byte byte1, byte byte2, TReceiveMode mode)
		{
			// Asynchronous sends expect no echo. Clearing m_ExpectedEcho makes incoming frames go
			// to the normal event path instead of being taken as a reply.
			if (mode == TReceiveMode.rmAsync)
				m_ExpectedEcho = TOptimaCmdId.ocnNotSet;

			OptimaCmdHeader hdr;

			hdr.ReceiverId = (byte)receiver;
			hdr.CmdId = (byte)cmd;
			hdr.DataByte1 = byte1;
			hdr.DataByte2 = byte2;
			// 42 identifies the PC. Received frames addressed to 42 are the ones queued as events.
			hdr.SenderId = 42;	// PC ID
			// ocnMain assigns also 41==42 in case of sending so ReceiverId 42 receives also ocnGetDeviceState and ocnSendState
			// => don't put them to buffer via Event but via status adjust. Will set the pauses / breaks correctly.
			if (cmd == TOptimaCmdId.ocnStartMainDrive)
				hdr.SenderId = 41;	// will override Optima NM ID ocmOptimaM1
			// The field is zeroed so the header holds a defined value before the real checksum
			// replaces it.
			hdr.CmdChecksum = 0;

			hdr.CmdChecksum = CalcChecksum(hdr);
			// The mode is kept in a field so DemoSend can tell whether a synchronous echo is
			// awaited.
			m_ReceiveMode = mode;	// provides info for synch and asynvro receive receive handler : if the echo arrives too delayed

			m_SendCounter += sizeof(OptimaCmdHeader);
			int res = 0;

			if (m_DemoEngine.Demo)
			{
				DemoSend(hdr);
				return true;
			}

			if (!serialConnection1.IsOpen)
			{
				return false;
			}

			byte[] senderBuffer = new byte [sizeof(OptimaCmdHeader)];
    		senderBuffer[0] = (byte)hdr.ReceiverId;	
    		senderBuffer[1] = (byte)hdr.CmdId;
    		senderBuffer[2] = (byte)hdr.SenderId;
    		senderBuffer[3] = (byte)hdr.DataByte1;
    		senderBuffer[4] = (byte)hdr.DataByte2;
    		senderBuffer[5] = (byte)hdr.CmdChecksum;

			switch (m_ReceiveMode)
			{
				// wait for ack only if bytes sent: no acks => exception => create PC exception and dispatch PC event
				case TReceiveMode.rmSync: 
					// Holding the lock for the whole send-and-wait means only one synchronous
					// command is outstanding at a time. Event queue access takes another lock, so
					// the receive thread can queue events while it delivers the echo.
					lock (m_Semaphore)
					{
						// preset semaphores and flags
						m_SemaphoreSignaled = false;
						// The event is reset before sending so a stale signal from an earlier
						// reply cannot satisfy this wait.
						m_Semaphore.Reset();
						// set up timers
						uint ZeitSinceLastSuccessfullComm = 0;
						zeitMessung = GetTickCount();
						res = SendBufferSave(senderBuffer, sizeof(OptimaCmdHeader));
						m_LogOutput.WriteHeader(ref hdr, res, "bytes sent sync");
						// The default reply timeout is 2 s. A Y move waits 7 s and calibration or
						// hoop verify waits 18 s, because these reply only after the mechanics
						// finish.
						int TO = 2000;
						if (cmd == TOptimaCmdId.ocnMoveSRMHoopY)
							TO = 7000;
						// calibration takes longer and verifyHoop too
						if (   cmd == TOptimaCmdId.ocnSRMCalibrate 
							|| cmd == TOptimaCmdId.ocnSRMVerifyHoop)
							TO = 18000;

						if (res == sizeof(OptimaCmdHeader))
						{
							TimeSpan timeOut = new TimeSpan(0,0,0,0,TO);
							// signaled by the receiving method
							if (m_Semaphore.WaitOne(timeOut, false))
							{
								// The flag separates a real echo from a Set done elsewhere, for
								// example by Dispose. In that case the command counts as failed.
								if (m_SemaphoreSignaled)
								{
									// The echo is applied here on the calling thread. The receive
									// handler only stores it and signals.
									SetDeviceState(ref m_Echo);
									ZeitSinceLastSuccessfullComm = GetTickCount() - zeitMessung;
									zeitMessung = GetTickCount();
									m_LogOutput.WriteLog("Sync receive " + m_Echo.CmdId.ToString() + " " + ZeitSinceLastSuccessfullComm.ToString() + "msec");
									return true;
								}
								else 	// event trigered but no event signaled
								{
									// m_SemaphoreSignaled not set
									m_LogOutput.WriteError("m_SemaphoreSignaled not set", 0);
								}
							}
						}
						else if (res > 0)
						{
							// sent partly
							m_LogOutput.WriteError("partly sent!", res);
						}
						// time out in semaphores: 
						ZeitSinceLastSuccessfullComm = GetTickCount() - zeitMessung;
						m_LogOutput.WriteError("Sync command failed " + m_ExpectedEcho.ToString() + " " + ZeitSinceLastSuccessfullComm.ToString() + "msec", (int)cmd);
						// On timeout the port is probed. A failed GetCommState closes it, sets the
						// hands-off flag and reports exComFailed, and hoop change is allowed
						// again.
						if (!OM1GetCommState()) 
						{
							OM1CloseAndSetHandsOffFlag();
							CreatePcException(TPcExceptionType.exComFailed, 0);
							m_HoopChangePossible = true;
						}
					}
					break;
				// send something delayed prepared e.g. SRM COLOR call will happen later
				case TReceiveMode.rmAsync:
					res = SendBufferSave(senderBuffer, sizeof(OptimaCmdHeader));
					// An asynchronous send succeeds as soon as all 6 bytes are written. No reply
					// is checked.
					if (res == sizeof(OptimaCmdHeader))
					{
						m_LogOutput.WriteHeader(ref hdr, res, "bytes sent ASYNC");
						return true;
					}
					break;
				default: 
					break;
			}
			return false;
		}

		// tests if COM Port is still open
		private int SendBufferSave(byte[] buffer, int LEN)
		{
			// At most LEN bytes are sent, and never more than the buffer holds.
			int sendLimit = buffer.Length;
			// only take first element from buffer
			if (LEN < sendLimit)
				sendLimit = LEN;

			int relPos = 0;
			int count = 0;
			int attempt = 0;
			while (sendLimit > 0)
			{
				attempt++;
				count = serialConnection1.Write(buffer, relPos, sendLimit);
				// A zero-byte write leads to a port probe. If the port is gone it is closed and 0
				// is returned; otherwise the send ends with the bytes sent so far.
				if (count == 0)
				{
					if (!OM1GetCommState()) 
					{
						m_LogOutput.WriteError("Failed to send buffer", count);;
						OM1CloseAndSetHandsOffFlag();
						return count;
					}
					else
						m_LogOutput.WriteError("No Bytes sent BUT NO ERROR detected", count);
					break;
				}
				if (attempt>1)
					m_LogOutput.WriteError("mehrfach senden nötig", 0);
				// There is a 10 ms pause after every write, including the last, to pace the
				// device.
				System.Threading.Thread.Sleep(10);
				sendLimit -= count;
				relPos += count;
			}
			// The value returned is the count of all bytes sent.
			return relPos;
		}

		/// <summary>
		/// if anything else than all bytes sent create exception that must be handled by event supervision
		/// </summary>
		/// <param name="fragmentBuffer"></param>
		/// <param name="validElements"></param>
		/// <param name="clrIndex"></param>
		/// <param name="paket"></param>
		/// <returns></returns>
		public unsafe bool SendExpFragment (ExpFragmentBuffer fragmentBuffer, int validElements, int clrIndex, int paket)
		{
			byte[] ExpBuffer = new byte [400];

			// send header
			m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnSendExpFragment, 
				(byte)clrIndex, (byte)paket, TReceiveMode.rmAsync);
			if (!m_ComOKToSRM)
				return false;
			// The longer write timeout covers the bulk transfer. Both exit paths below set it
			// back to 1000.
			serialConnection1.WriteTimeOut = 10000;

			// The short pause gives the receiver time to handle the fragment header before the
			// stitch bytes follow.
			System.Threading.Thread.Sleep(5);
			// add up elements fast
			ulong checkSum = 0;
			for (int i = 0; i < validElements; i++)
			{
				checkSum += (ulong)fragmentBuffer.expFragment[i].deltaX;
				checkSum += (ulong)fragmentBuffer.expFragment[i].deltaY;
				checkSum += (ulong)fragmentBuffer.expFragment[i].RPM;
				checkSum += (ulong)fragmentBuffer.expFragment[i].code;
			}
			// The 32-bit running sum is split low byte first. For example, a sum of 0x12345 gives
			// Lest 0x45, L 0x23, H 0x01 and Hest 0x00. Anything above 32 bits is dropped.
			fragmentBuffer.expFragmentChecksum.ChecksumLest = (byte)checkSum;
			checkSum /= 256;
			fragmentBuffer.expFragmentChecksum.ChecksumL = (byte)checkSum;
			checkSum /= 256;
			fragmentBuffer.expFragmentChecksum.ChecksumH = (byte)checkSum;
			checkSum /= 256;
			fragmentBuffer.expFragmentChecksum.ChecksumHest = (byte)checkSum;
			
			int cnt = 0;
			if (m_DemoEngine.Demo)
			{
				// demo engine verifies checksum 
				cnt = m_DemoEngine.DemoSendExpFragment (ref fragmentBuffer, validElements);
			}
			else
			{
				int sent = 0;
				// Elements go out in batches of at most 100. At 4 bytes each that fills the
				// 400-byte ExpBuffer exactly, so a larger batch would overrun it.
				for (int i = 0; i < validElements; i += 100)
				{
					int count = 100;
					if (validElements - i < count)
						count = validElements - i;
					// pack up to 100 elements
					for (int j = 0; j < count; j++)
					{
						// Each element is packed as deltaX, deltaY, RPM, code. The checksum loop
						// above adds the same four fields, so both places must change together.
						ExpBuffer[j*4] = fragmentBuffer.expFragment[i+j].deltaX;
						ExpBuffer[j*4+1] = fragmentBuffer.expFragment[i+j].deltaY;
						ExpBuffer[j*4+2] = fragmentBuffer.expFragment[i+j].RPM;
						ExpBuffer[j*4+3] = fragmentBuffer.expFragment[i+j].code;
					}
					// send and add up bytes sent
					sent = SendBufferSave (ExpBuffer, sizeof(ExpFragment) * count);
					// wait a little bit that receiver can get rid of the data
					System.Threading.Thread.Sleep(1);
					// A short write ends the batch loop. cnt then stays below the expected total,
					// so the checksum is not sent and the method reports failure.
					if (sent != sizeof(ExpFragment) * count)
						break;
					cnt += sent;
				}
				// send 
				if (cnt == validElements * sizeof(ExpFragment))
				{
					// delay to get rif of data
					System.Threading.Thread.Sleep(5);
					// The checksum goes out high byte first: Hest, H, L, then Lest. This is the
					// reverse of the order it was computed in.
					ExpBuffer[3] = fragmentBuffer.expFragmentChecksum.ChecksumLest;
					ExpBuffer[2] = fragmentBuffer.expFragmentChecksum.ChecksumL;
					ExpBuffer[1] = fragmentBuffer.expFragmentChecksum.ChecksumH;
					ExpBuffer[0] = fragmentBuffer.expFragmentChecksum.ChecksumHest;
					sent = SendBufferSave (ExpBuffer, sizeof(ExpFragmentChecksum));
					cnt += sent;
				}
			}
			
			// Success needs every element byte plus the 4 checksum bytes. In demo mode cnt comes
			// from the demo engine and has to match the same total.
			if (cnt == validElements * sizeof(ExpFragment) + sizeof (ExpFragmentChecksum))
			{
				m_SendCounter += cnt;
				m_LogOutput.WriteFragment(fragmentBuffer, validElements, 
					fragmentBuffer.expFragmentChecksum.ChecksumLest,
					fragmentBuffer.expFragmentChecksum.ChecksumL,
					fragmentBuffer.expFragmentChecksum.ChecksumH,
					fragmentBuffer.expFragmentChecksum.ChecksumHest);
				serialConnection1.WriteTimeOut = 1000;
				return true;
			}
			else
			{
				m_LogOutput.WriteError("SendExpFragment failed ", cnt);
				serialConnection1.WriteTimeOut = 1000;
				return false;
			}
		}

		public TOptimaCmdId GetNextOptimaEvent (ref int dat1, ref int dat2)
		{
			// The count is read before taking the lock, so an empty queue returns at once.
			if (0 == m_ReceiverCollection.Count)
				return TOptimaCmdId.ocnNotSet;

			OptimaCmdHeader hdr;
			lock (this)	// NM commands are ASYNC: thread update might communicate to ES while events are pulled by ES
			{
				// Queued frames not addressed to 42 are dropped until one for the PC is found. The
				// method expects at least one such frame in the queue.
				do
				{
					hdr = m_ReceiverCollection[0];
					m_ReceiverCollection.RemoveAt(0);
					// Any of these three requests means embroidery may resume after a hoop move.
					if (hdr.CmdId == (byte)TOptimaCmdId.ocnPositionRestartAfterPause 
						|| hdr.CmdId == (byte)TOptimaCmdId.ocnExpPositionGauge
						|| hdr.CmdId == (byte)TOptimaCmdId.ocnExpPositionAtEnd)
					{
						m_EmbroideryStopForHoopMoving = false;	// allow resume embroidery
						m_LogOutput.WriteHeader(ref hdr, m_ReceiverCollection.Count, "exp len request GetNextOptimaEvent");
					}
				}
				while (hdr.ReceiverId != 42);	// messages from NM to SRM that might be passed accidentially like ocnGetDeviceState
			}
			dat1 = hdr.DataByte1;
			dat2 = hdr.DataByte2;
			return (TOptimaCmdId)hdr.CmdId;
		}
		/// <summary>
		/// this methods supervise the embroidery progress / stitchcounter from line to line.
		/// it announces progress such that every 200msec a progress is computed
		/// This is the key for all the graphic presentation in ES 
		/// </summary>
		private void SupervisionOfSyncComm()
		{
			Thread.CurrentThread.Name = "SupervisionOfSyncComm";	// for debugging until core dump is clarified
			uint oldActivityTick  = GetTickCount();
			uint newActivityTick = oldActivityTick;

			for (;;)
			{
				// The loop polls every 200 ms and runs for the life of the control. Only Abort in
				// Stop or Dispose ends it.
				Thread.Sleep(200);
				newActivityTick = GetTickCount();

				// cyclical status update: polling take the HEAD status of exemption => create event
				int progressCounter = 0;	// device progress in lines [0-maxLine]
				if (m_ReceiverBuffer.GetProgressCounter(ref progressCounter))
				{
					m_LocalProgressCounter = progressCounter;
					// in case of hoop change during embroidery a single progress event will do the job
					if ((m_LocalProgressCounter % 5 == 0) || forceProgress)
					{
						forceProgress = false;
						CreatePcException(TPcExceptionType.exEmbroideryProgress, progressCounter);	// number of line is stored in status program
					}
				}
				oldActivityTick = newActivityTick;
			}
		}

		private void DemoTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			if (m_DemoEngine.Demo)
			{
				// The timer is paused while demo frames are pumped, so a slow handler cannot
				// re-enter.
				DemoTimer.Enabled = false; 
				m_DemoEngine.DriveDemoEngine(DemoTimer.Interval);
				OptimaCmdHeader hdr = new OptimaCmdHeader();
				while (m_DemoEngine.GetNextRequest(ref hdr))
				{
					// any demo request will be passed to event
					lock (this)
						m_ReceiverCollection.Add (hdr);
					// generate event to application
					System.EventArgs args = new System.EventArgs();
					OnOM1Command(args);
				}
				DemoTimer.Enabled = true;
			}
		}

		private void	DemoSend (OptimaCmdHeader hdr)
		{
			OptimaCmdHeader demoEcho = m_DemoEngine.DemoSendAndGetReply (hdr);
			if (ReceiverBuffer.VerifyChecksum (ref demoEcho))
			{
				// A demo reply matching the awaited echo is applied at once. The demo path never
				// waits on the semaphore.
				if (m_ReceiveMode == TReceiveMode.rmSync && m_ExpectedEcho == (TOptimaCmdId)demoEcho.CmdId)
				{
					m_ExpectedEcho = TOptimaCmdId.ocnNotSet;
					SetDeviceState(ref demoEcho);
				}
				else
				{
					// any demo request will be passed to event
					SetDeviceState(ref demoEcho);	// as there is no send device state in case there might be an activity that ES might ignore
					lock (this)
						m_ReceiverCollection.Add (demoEcho);
					// generate event to application
					System.EventArgs args = new System.EventArgs();
					OnOM1Command(args);
				}
			}
			// The demo engine's position, indexes and progress overwrite the mirrors after every
			// demo send.
			m_XYPosAbsolute = m_DemoEngine.XYPosAbsolute;
			m_StitchIndex = m_DemoEngine.StitchIndex;
			m_ColorIndex = m_DemoEngine.ColorIndex;
			m_LocalProgressCounter = m_DemoEngine.ProgressCounter;
		}

		#endregion
		/// <summary>
		/// Local conditions are queued as ocnPCException frames from 42 to 42, carrying the type in
		/// DataByte1 and a parameter byte in DataByte2. The frame is checksummed the same way as
		/// device frames.
		/// </summary>
		private void CreatePcException(TPcExceptionType exception, int par)
		{
			OptimaCmdHeader hdr = new OptimaCmdHeader();
			hdr.ReceiverId = 42;
			hdr.SenderId = 42;
			hdr.DataByte1 = (byte)exception;
			hdr.DataByte2 = (byte)par;
			hdr.CmdId = (byte) TOptimaCmdId.ocnPCException;
			hdr.CmdChecksum = 0;
			hdr.CmdChecksum = CalcChecksum(hdr);

			// any demo request will be passed to event
			lock (this)
			{
				m_ReceiverCollection.Add (hdr);
			}
			// generate event to application
			System.EventArgs args = new System.EventArgs();
			OnOM1Command(args);
		}

		#region private attributes and members

		private uint zeitMessung;
		private OptimaCmdCollection m_ReceiverCollection;
		private TReceiveMode m_ReceiveMode;
		private TOptimaCmdId m_ExpectedEcho;
		private OptimaCmdHeader m_Echo;
		private ulong m_NMState;
		private ulong m_ESState;
		private ulong m_PCState;
		private THoopCode m_HoopCode;
		private Coordinate m_KorrValue;
		private Coordinate m_XYPosAbsolute;
		private bool m_XYPosAbsoluteValid;
		private uint m_StitchIndex;
		private uint m_ColorIndex;
		private int m_LocalProgressCounter;
		private bool m_EmbroideryStopForHoopMoving;
		private int m_SendCounter;
		private System.Threading.Thread m_Supervisor;
		private TConnectionStatus m_ConnectionStatus;
		private bool m_ComOKToNM;
		private bool m_ComOKToSRM;
		private bool m_HandsOffFromComm;
		private Logger m_LogOutput;
		private DemoEngine m_DemoEngine;
		private Sax.Communications.SerialConnection serialConnection1;
		private ReceiverBuffer m_ReceiverBuffer;
		private System.Timers.Timer DemoTimer;
		/// <summary>
		/// This is static like the semaphore. It is set only by the receive handler when the
		/// awaited echo arrives.
		/// </summary>
		private static bool m_SemaphoreSignaled;
		private System.ComponentModel.IContainer components;
		private bool disposed;
		private bool forceProgress = true;
		private bool m_HoopChangePossible = true;
		private string m_VersionNM = "demo";
		private string m_VersionEM = "demo";

		[DllImport("Kernel32.dll")]
		private static extern uint GetTickCount();
		
		[DllImport("Kernel32.dll")]
		private static extern uint GetCommState(IntPtr handle, ref DCB dcb);

		[DllImport("Kernel32.dll")]
		private static extern uint CloseHandle(IntPtr handle);

		#endregion
	}
}
