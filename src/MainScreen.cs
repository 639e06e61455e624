using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using OptimaCommands;

namespace EcOnPc
{
	/// <summary>
	/// The program's start and its main window: connects to the embroidery software (the GUI) over
	/// TCP and answers its requests, connects the machine and forwards its events.
	/// </summary>
	public class MainScreen : System.Windows.Forms.Form
	{
		const string kRegistryLocation = @"Software\EcOnPc\EmbroideryLocation";

		static DirectoryInfo mWorkingFolder = ReadWorkingFolder();
		static SpeedCurve mSpeedCurve = new SpeedCurve(mWorkingFolder.FullName);

		public Logger m_Logger;
		private HoopManager mHoopManager;
		private EmbroideryLocation mEmbroideryLocation;
		private ExpDesignCollection mDesignList = new ExpDesignCollection();
		private int mActiveDesign = -1;
		// the design being embroidered, and the stitch of it where this run started
		private ExpDesign mEmbroideryDesign;
		private int mRunStart;
		private bool mStoppedForSectionChange;
		private FirmDownCtrl mFirmDownCtrl;
		private CommChannel mCommChannel;
		private AutoResetEvent mEventSignal = new AutoResetEvent(false);

		private string mGuiHost;
		private int mGuiPort;
		private string mSerialPort;
		private bool mDemo;
		private bool mLog;

		private OM1CommCtrl om1CommCtrl;
		private DesignAttributes designAttributes;

		#region properties

		public static DirectoryInfo WorkingFolder
		{
			get { return mWorkingFolder; }
		}

		/// <summary>
		/// the speed curve, loaded at start
		/// </summary>
		public static SpeedCurve SpeedCurve
		{
			get { return mSpeedCurve; }
		}

		public HoopManager HoopManager
		{
			get { return mHoopManager; }
		}

		private ExpDesign ActiveDesign
		{
			get { return mActiveDesign < 0 ? null : mDesignList[mActiveDesign]; }
		}

		#endregion

		[STAThread]
		static void Main()
		{
			Application.Run(new MainScreen());
		}

		public MainScreen()
		{
			InitializeComponent();

			NameValueCollection settings = ConfigurationManager.AppSettings;
			mGuiHost = settings["GuiHost"];
			mGuiPort = int.Parse(settings["GuiPort"]);
			mSerialPort = settings["SerialPort"];
			mDemo = bool.Parse(settings["Demo"]);
			mLog = bool.Parse(settings["Log"]);

			Logger.SetLoggerPath(WorkingFolder.FullName);
			m_Logger = new Logger("LogEcOnPc");
			m_Logger.EnableLog = mLog;
			// EmbroideryLocation opens this key and throws when it is missing
			Microsoft.Win32.Registry.CurrentUser.CreateSubKey(kRegistryLocation).Close();

			mHoopManager = new HoopManager();
			// the position manager reaches the hoops and moves through this window
			new PositionManager(this);
			mSpeedCurve.LoadSpeedCurveInformation();
			mEmbroideryLocation = new EmbroideryLocation(kRegistryLocation);
			om1CommCtrl.Demo = mDemo;
			mFirmDownCtrl = new FirmDownCtrl(mDemo);
		}

		private void InitializeComponent()
		{
			this.om1CommCtrl = new OM1CommCtrl();
			this.designAttributes = new DesignAttributes();
			this.SuspendLayout();
			this.om1CommCtrl.Location = new System.Drawing.Point(232, 0);
			this.om1CommCtrl.OM1Command += new System.EventHandler(this.om1CommCtrl_OM1Command);
			this.designAttributes.Location = new System.Drawing.Point(0, 0);
			this.ClientSize = new System.Drawing.Size(440, 208);
			this.Controls.Add(this.designAttributes);
			this.Controls.Add(this.om1CommCtrl);
			this.Name = "MainScreen";
			this.Text = "EcOnPc";
			this.ResumeLayout(false);
		}

		private static DirectoryInfo ReadWorkingFolder()
		{
			string folder = ConfigurationManager.AppSettings["WorkingFolder"];
			if (String.IsNullOrEmpty(folder))
			{
				folder = AppDomain.CurrentDomain.BaseDirectory;
			}
			return new DirectoryInfo(folder);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			try
			{
				mCommChannel = new CommChannel(new TcpClient(mGuiHost, mGuiPort));
			}
			catch (SocketException ex)
			{
				m_Logger.WriteException("no GUI at " + mGuiHost + ":" + mGuiPort, ex);
				Console.Error.WriteLine("EcOnPc: no GUI listens at " + mGuiHost + ":" + mGuiPort);
				om1CommCtrl.Stop();
				Close();
				return;
			}
			mCommChannel.mLogCommChannel.EnableLog = mLog;
			StartThread(new ThreadStart(ForwardEvents));
			StartThread(new ThreadStart(ConnectMachine));
			StartThread(new ThreadStart(AnswerRequests));
		}

		private static void StartThread(ThreadStart start)
		{
			Thread thread = new Thread(start);
			thread.IsBackground = true;
			thread.Start();
		}

		#region machine

		/// <summary>
		/// Firmware download, port, NM and SRM alive, versions, NM and SRM to OM1 mode.
		/// </summary>
		private void ConnectMachine()
		{
			if (!mDemo)
			{
				// the USB cable's port, when it is found
				FirmDown.RetrieveVcpInterface();
				if (FirmDown.VcpStatus == TVcpStatus.vsVcp)
				{
					mSerialPort = FirmDown.Comport;
				}
			}
			om1CommCtrl.ConnectionStatus = TConnectionStatus.FirmDownRunning;
			mFirmDownCtrl.DoFirmDown();
			if (FirmDownCtrl.FirmDownStatus == TFirmDownStatus.fdNoError)
			{
				om1CommCtrl.ConnectionStatus = TConnectionStatus.FirmDownDone;
			}
			else
			{
				om1CommCtrl.ConnectionStatus = TConnectionStatus.FirmDownFailed;
				m_Logger.WriteError("firmware download failed: " + FirmDownCtrl.FirmDownStatus, (int)FirmDownCtrl.FirmDownStatus);
			}
			if (om1CommCtrl.OM1Open(mSerialPort) && om1CommCtrl.OM1OptimaAlive() && om1CommCtrl.OM1EmbroideryFrameAlive()
				&& om1CommCtrl.OM1LoadVersionNM() && om1CommCtrl.OM1LoadVersionSRM()
				&& om1CommCtrl.OM1SetNMtoOM1Mode() && om1CommCtrl.OM1SetSRMtoOM1Mode())
			{
				m_Logger.WriteLogLine("machine connected");
			}
			else
			{
				m_Logger.WriteError("machine not connected at " + mSerialPort, 0);
			}
		}

		private void om1CommCtrl_OM1Command(object sender, EventArgs e)
		{
			mEventSignal.Set();
		}

		/// <summary>
		/// Sends each machine event to the GUI, on a thread of its own so that no sender waits.
		/// </summary>
		private void ForwardEvents()
		{
			for (;;)
			{
				mEventSignal.WaitOne();
				int dat1 = 0;
				int dat2 = 0;
				TOptimaCmdId id;
				while ((id = om1CommCtrl.GetNextOptimaEvent(ref dat1, ref dat2)) != TOptimaCmdId.ocnNotSet)
				{
					HandleOptimaEvent(id, dat1, dat2);
				}
			}
		}

		private void HandleOptimaEvent(TOptimaCmdId id, int dat1, int dat2)
		{
			string name = id.ToString().Substring(3);
			int value = dat1;
			if (id == TOptimaCmdId.ocnGetExpFragment)
			{
				SendExpFragment(dat1, dat2);
				return;
			}
			if (id == TOptimaCmdId.ocnEmbroideryFinished)
			{
				om1CommCtrl.OM1StopSRM();
				ReadHoopPosition(false);
			}
			if (id == TOptimaCmdId.ocnPCException)
			{
				TPcExceptionType exception = (TPcExceptionType)dat1;
				if (exception == TPcExceptionType.exEmbroideryProgress && mEmbroideryDesign != null)
				{
					SendProgress(mEmbroideryDesign);
					return;
				}
				if (exception == TPcExceptionType.exSSSectionChange && mHoopManager.AttachedHoop is MegaHoop)
				{
					// the module stopped where the design leaves the section
					SendProgress(mEmbroideryDesign);
					ReadHoopPosition(false);
					mStoppedForSectionChange = true;
					try
					{
						PositionManager.StartNextMegaHoopSectionChange();
					}
					catch (HoopSectionChangeException ex)
					{
						SendSectionChangeEvent(ex.HoopCode, true);
					}
					return;
				}
				name = exception.ToString().Substring(2);
				value = dat2;
			}
			SendEvent(Char.ToLower(name[0]) + name.Substring(1), value.ToString());
		}

		/// <summary>
		/// The module asks for a fragment of a colour layer: up to 2000 elements from packet x 2000
		/// on, each with its speed.
		/// </summary>
		private void SendExpFragment(int colorIndex, int packet)
		{
			ExpFragment[] layer = mEmbroideryDesign.ExpColorLayerList[colorIndex].ColorLayer;
			int first = packet * ExpFragmentBuffer.kMaxElements;
			int elements = Math.Max(0, Math.Min(ExpFragmentBuffer.kMaxElements, layer.Length - first));
			ExpFragmentBuffer buffer = new ExpFragmentBuffer();
			buffer.expFragment = new ExpFragment[ExpFragmentBuffer.kMaxElements];
			for (int i = 0; i < elements; i++)
			{
				buffer.expFragment[i] = layer[first + i];
				buffer.expFragment[i].RPM = mSpeedCurve.GetSpeed(layer[first + i].deltaX, layer[first + i].deltaY, layer[first + i].code);
			}
			om1CommCtrl.SendExpFragment(buffer, elements, colorIndex, packet);
		}

		/// <summary>
		/// The machine's stitch counter sets the design's progress, which goes out with the hoop
		/// position and is kept as the embroidery location.
		/// </summary>
		private void SendProgress(ExpDesign design)
		{
			design.SetProgress(mRunStart + om1CommCtrl.ProgressCounter);
			Coordinate position = new Coordinate(PositionManager.DesignOffsetFromHoopCenter);
			design.CalculatePositionOfCurrentStitch(position, false);
			mEmbroideryLocation.StoreProgress(design.NbOfStitchesOfCurrentColor - design.RemainingNbOfStitchesOfCurrentColor, design.ProgressColorIdx);
			mCommChannel.PutToChannelAsync("<Event source=\"EmbroideryModul\" exception=\"embroideryProgress\" "
				+ ExpToXml.GetProgressInXml(design, position) + "/>");
		}

		private void SendEvent(string name, string value)
		{
			mCommChannel.PutToChannelAsync("<Event source=\"EmbroideryModul\" exception=\"" + name + "\" value=\"" + value + "\"/>");
		}

		#endregion

		#region GUI requests

		/// <summary>
		/// Answers each request until the GUI closes the connection, then ends the program.
		/// </summary>
		private void AnswerRequests()
		{
			try
			{
				string request;
				while ((request = mCommChannel.WaitForChannelInput()).Length > 0)
				{
					mCommChannel.PutToChannel(HandleRequest(request.TrimEnd('\0')));
				}
			}
			catch (IOException ex)
			{
				m_Logger.WriteException("GUI connection", ex);
			}
			EndProgram();
		}

		private string HandleRequest(string request)
		{
			GuiRequestXmlWrapper reader = new GuiRequestXmlWrapper(request);
			string name = "GUICommand";
			try
			{
				name = reader.ExtractItem("GUICommand");
				switch (name)
				{
					case "GetConnectionStatus":
						return GuiRequestXmlWrapper.CreateReplyGetConectionStatus(om1CommCtrl.ConnectionStatus, FirmDownCtrl.Progress);
					case "GetEmbroideryModulStatus":
						om1CommCtrl.OM1UpdateStatus();
						return GuiRequestXmlWrapper.CreateReplyGetEmbroideryModulStatus(om1CommCtrl.ComToEsOKEx(),
							om1CommCtrl.OM1GetCalibrated(), om1CommCtrl.OM1GetHoopCode(), om1CommCtrl.OM1GetFreeArmMode(),
							om1CommCtrl.OM1GetFeedDogStatus(), om1CommCtrl.OM1GetNeedlePosition(), om1CommCtrl.OM1GetPresserFootStatus());
					case "GetSewingMachineStatus":
						om1CommCtrl.OM1UpdateStatus();
						return GuiRequestXmlWrapper.CreateReplyGetSewingMachineStatus(om1CommCtrl.ComToEsOKEx(),
							om1CommCtrl.OM1GetFeedDogStatus(), om1CommCtrl.OM1GetNeedlePosition(), om1CommCtrl.OM1GetPresserFootStatus());
					case "GetImpressum":
						return GuiRequestXmlWrapper.CreateImpressumInXml(om1CommCtrl.VersionNM, om1CommCtrl.VersionEM, Application.ProductVersion);
					case "LoadDesign":
						return LoadDesign(reader.ExtractItem("file"));
					case "GetDesignList":
						if (ActiveDesign == null)
							return ExpToXml.CreateEmptyDesignListInXml();
						return ExpToXml.CreateDesignListInXml(mDesignList, mActiveDesign);
					case "GetDesign":
						if (ActiveDesign == null)
							return ExpToXml.CreateEmptyDesignListInXml();
						return ExpToXml.CreateDesignInXmlFast(ActiveDesign);
					case "GetRecommendedHoop":
						return GetRecommendedHoop(name);
					case "GetHoopInformation":
						return mHoopManager.CreateHoopInformationInXml(reader.ExtractItem("hoopCode"));
					case "GetHoopOutline":
						return mHoopManager.CreateHoopOutlineInXml(reader.ExtractItem("hoopCode"));
					case "Calibrate":
						return CreateHoopStatusInXml(PerformCalibration(), ParseEnum<ExpectedFootState>(reader.ExtractItem("expectedFootState")));
					case "GetCurrentHoopCode":
						return CreateHoopStatusInXml(LoadCurrentHoopCode(), ParseEnum<ExpectedFootState>(reader.ExtractItem("expectedFootState")));
					case "SetHoopPosition":
					{
						int x = XmlConvert.ToInt32(reader.ExtractItem("xPos"));
						int y = XmlConvert.ToInt32(reader.ExtractItem("yPos"));
						bool properMove = SetHoopPosition(x, y, XmlConvert.ToBoolean(reader.ExtractItem("relative")));
						return HoopManager.CreateHoopPositionInXml(mHoopManager.GetHoopCodeOfAttachedHoop(), mHoopManager.AttachedHoop.CurrentPosition, properMove);
					}
					case "GetGaugeOffset":
						return CreateGaugeOffsetInXml(name, true);
					case "SetGaugeOffset":
					{
						sbyte x = XmlConvert.ToSByte(reader.ExtractItem("xPos"));
						sbyte y = XmlConvert.ToSByte(reader.ExtractItem("yPos"));
						return CreateGaugeOffsetInXml(name, om1CommCtrl.OM1SetSRMKorrValues(x, y) && om1CommCtrl.OM1GaugeCenterOfHoop(x, y));
					}
					case "SetUpperThreadSupervision":
						om1CommCtrl.OM1SetUpperThreadSupervision(ParseEnum<TNoThreadSewing>(reader.ExtractItem("value")));
						return CreateReply(name, true);
					case "Set8StitchStop":
						om1CommCtrl.OM1Set8StitchStop(ParseEnum<T8StitchStop>(reader.ExtractItem("value")));
						return CreateReply(name, true);
					case "SetSingleColor":
						om1CommCtrl.OM1SetSingleColor(ParseEnum<TSingleColor>(reader.ExtractItem("value")));
						return CreateReply(name, true);
					case "StartStop":
						om1CommCtrl.OM1StartStopPressed();
						return CreateReply(name, true);
					case "ReleaseComm":
						om1CommCtrl.OM1CloseAndSetHandsOffFlag();
						return CreateReply(name, true);
					case "EnableComm":
						om1CommCtrl.OM1EnableComm();
						return CreateReply(name, om1CommCtrl.OM1Open(mSerialPort));
					case "SetDemoState":
						return CreateReply(name, SetDemoState(reader));
					case "StartEmbroidery":
					{
						uint colorIndex = XmlConvert.ToUInt32(reader.ExtractItem("colorIndex"));
						int stitchIndex = XmlConvert.ToInt32(reader.ExtractItem("stitchIndex"));
						int x = XmlConvert.ToInt32(reader.ExtractItem("xPos"));
						int y = XmlConvert.ToInt32(reader.ExtractItem("yPos"));
						return CreateReply(name, StartEmbroidery(colorIndex, stitchIndex, x, y));
					}
					case "StopEmbroidery":
						return CreateReply(name, StopEmbroidery());
					case "MoveHoopForRelocation":
						return MoveHoopForRelocation(ParseEnum<OM1CommCtrl.HoopRelocationType>(reader.ExtractItem("type")));
					case "ContinueHoopSectionChange":
						return CreateReply(name, ProcessMegaHoopSectionChange(false));
					case "CancelHoopSectionChange":
						return CreateReply(name, ProcessMegaHoopSectionChange(true));
					case "GetEmbroideryLocation":
						if (ActiveDesign != null && mEmbroideryLocation.ValidEmbroideryLocation(ActiveDesign))
							return mEmbroideryLocation.CreateEmbroideryLocationInXml(ActiveDesign);
						return CreateReply(name, false);
					default:
						return CreateReply(name, "ERROR, unknown command");
				}
			}
			catch (Exception ex)
			{
				m_Logger.WriteException(name, ex);
				return CreateReply(name, "ERROR, " + ex.Message);
			}
		}

		private static string CreateReply(string name, bool value)
		{
			return CreateReply(name, value ? "true" : "false");
		}

		private static string CreateReply(string name, string value)
		{
			return "<" + name + " value=\"" + SecurityElement.Escape(value) + "\"/>";
		}

		private static T ParseEnum<T>(string value)
		{
			return (T)Enum.Parse(typeof(T), value);
		}

		private string LoadDesign(string file)
		{
			ExpDesign design = new ExpDesign(file);
			int index = mDesignList.Contains(design.DesignInfo.FileName);
			if (index < 0)
			{
				index = mDesignList.Add(design);
			}
			else
			{
				mDesignList[index] = design;
			}
			mActiveDesign = index;
			BeginInvoke(new MethodInvoker(delegate { designAttributes.SetValue(design.DesignInfo); }));
			return ExpToXml.CreateDesignListInXml(mDesignList, mActiveDesign);
		}

		/// <summary>
		/// the smallest hoop that the active design fits into
		/// </summary>
		private string GetRecommendedHoop(string name)
		{
			THoopCode[] codes = { THoopCode.hcSmallHoop, THoopCode.hcMiddleHoop, THoopCode.hcLargeHoop };
			if (ActiveDesign != null)
			{
				foreach (THoopCode code in codes)
				{
					Hoop hoop = mHoopManager.GetHoop(code);
					if (PositionManager.DoesDesignFitIntoHoop(ActiveDesign, hoop, new Coordinate(0, 0)))
					{
						return ExpToXml.CreateRecommendedHoopInfoInXml(code, hoop.HoopName);
					}
				}
			}
			return CreateReply(name, false);
		}

		private string CreateHoopStatusInXml(bool hoopLoaded, ExpectedFootState expectedFootState)
		{
			THoopCode code = hoopLoaded ? mHoopManager.GetHoopCodeOfAttachedHoop() : om1CommCtrl.OM1GetHoopCode();
			return HoopManager.CreateHoopStatusInXml(code, mHoopManager.AttachedHoop.CurrentPosition, om1CommCtrl.OM1HoopChangePossible,
				om1CommCtrl.OM1GetFeedDogStatus(), om1CommCtrl.OM1GetNeedlePosition(), om1CommCtrl.OM1GetPresserFootStatus(), expectedFootState);
		}

		private string CreateGaugeOffsetInXml(string name, bool success)
		{
			Coordinate offset;
			success = om1CommCtrl.OM1GetSRMKorrValues(out offset) && success;
			return "<" + name + " value=\"" + (success ? "true" : "false") + "\" xPos=\"" + offset.X + "\" yPos=\"" + offset.Y + "\"/>";
		}

		/// <summary>
		/// Sets the demo machine's switches, hoop and button; each value may be left empty.
		/// </summary>
		private bool SetDemoState(GuiRequestXmlWrapper reader)
		{
			if (!om1CommCtrl.Demo)
			{
				return false;
			}
			string value = reader.ExtractItem("presserFoot");
			if (value.Length > 0)
				om1CommCtrl.OM1SetPresserFootStatus(ParseEnum<TFootState>(value));
			value = reader.ExtractItem("feedDog");
			if (value.Length > 0)
				om1CommCtrl.OM1SetFeedDogStatus(ParseEnum<TTransporterState>(value));
			value = reader.ExtractItem("needle");
			if (value.Length > 0)
				om1CommCtrl.OM1SetNeedlePosition(ParseEnum<TNeedlePosition>(value));
			value = reader.ExtractItem("freeArm");
			if (value.Length > 0)
				om1CommCtrl.OM1SetFreeArmMode(ParseEnum<TFreiarmCode>(value));
			value = reader.ExtractItem("hoopCode");
			if (value.Length > 0)
				om1CommCtrl.OM1SetHoopCode(ParseEnum<THoopCode>(value));
			value = reader.ExtractItem("button");
			string after8Stitches = reader.ExtractItem("after8Stitches");
			if (value.Length > 0)
				om1CommCtrl.OM1QrButtonPressed(ParseEnum<TOptimaCmdId>(value), after8Stitches == "true");
			return true;
		}

		#endregion

		#region embroidery

		/// <summary>
		/// Starts the active design at a colour and PC stitch, its centre at a position of the
		/// attached hoop; false when the machine or the hoop is not ready or the design does not fit.
		/// </summary>
		private bool StartEmbroidery(uint colorIndex, int pcStitchIndex, int x, int y)
		{
			ExpDesign design = ActiveDesign;
			if (design == null || !om1CommCtrl.OM1PreconditionForEmbroidering() || !om1CommCtrl.OM1PreconditionForHoopCheck(false, true)
				|| !om1CommCtrl.OM1SRMVerifyHoop() || !LoadCurrentHoopCode())
			{
				return false;
			}
			Hoop hoop = mHoopManager.AttachedHoop;
			PositionManager.DesignOffsetFromHoopCenter = new Coordinate(x, y);
			// on the mega hoop the design may leave the section: the section change takes over
			if (!(hoop is MegaHoop) && !PositionManager.DoesDesignFitIntoHoop(design, hoop, PositionManager.DesignOffsetFromHoopCenter))
			{
				return false;
			}
			// a PC stitch starts after the last machine stitch of the PC stitch before it
			ExpColorLayer layer = design.ExpColorLayerList[(int)colorIndex];
			uint stitchIndex = pcStitchIndex == 0 ? 0 : (uint)(layer.PcColorLayer[pcStitchIndex - 1].idxToSource + 1);
			PositionManager.SetStartStitch(colorIndex, stitchIndex);
			mEmbroideryLocation.StoreSignatureAndPosition(design, x, y, hoop.HoopCode);
			mEmbroideryDesign = design;
			// a new start: no section change goes on
			PositionManager.InitMegaHoopSectionChange();
			return RunEmbroidery(design, colorIndex, stitchIndex);
		}

		/// <summary>
		/// Starts the module at a colour and machine stitch; after a section change the hoop already
		/// stands there. On the mega hoop the stitch where the design leaves the section is marked.
		/// </summary>
		private bool RunEmbroidery(ExpDesign design, uint colorIndex, uint stitchIndex)
		{
			bool hoopInPlace = PositionManager.EmbroideringAfterHoopSectionChange;
			mRunStart = design.ExpColorLayerList[(int)colorIndex].RealLayerStartIndex + (int)stitchIndex;
			design.SetProgress(mRunStart);
			if (mHoopManager.AttachedHoop is MegaHoop)
			{
				PositionManager.InitMegaHoopSectionChange();
				PositionManager.PrepareNextMegaHoopSectionChangeWhileEmbroidering(design, mHoopManager.AttachedHoop);
			}
			Coordinate start = new Coordinate(PositionManager.DesignOffsetFromHoopCenter);
			design.CalculatePositionOfCurrentStitch(start, false);
			return (hoopInPlace || SetHoopPosition(start.X, start.Y, false)) && om1CommCtrl.OM1SetSRMtoOM1Mode()
				&& om1CommCtrl.OM1SendExpLength((int)design.NbOfStitches - mRunStart) && om1CommCtrl.OM1SendExpColorInfo(design.ExpColorLayerList.Count)
				&& om1CommCtrl.OM1SetSRMColorIdx(colorIndex) && om1CommCtrl.OM1SetSRMStitchIdx(stitchIndex) && om1CommCtrl.OM1StartSRM();
		}

		/// <summary>
		/// Stops the module and keeps where it stopped as the embroidery location.
		/// </summary>
		private bool StopEmbroidery()
		{
			bool stopped = om1CommCtrl.OM1StopSRM();
			uint colorIndex = 0;
			uint stitchIndex = 0;
			if (om1CommCtrl.OM1GetSRMColorAndStitchIndex(ref colorIndex, ref stitchIndex))
			{
				mEmbroideryLocation.StoreProgress(stitchIndex, colorIndex);
			}
			ReadHoopPosition(false);
			return stopped;
		}

		/// <summary>
		/// Goes on with the section change the user confirmed or cancelled; when the section is
		/// wrong, the event goes out again. After a confirmed change the embroidery goes on from the
		/// stop.
		/// </summary>
		private bool ProcessMegaHoopSectionChange(bool cancel)
		{
			try
			{
				PositionManager.ProcessMegaHoopSectionChange(cancel);
			}
			catch (HoopSectionChangeException ex)
			{
				if (!ex.HoopSectionChangeDone)
				{
					SendSectionChangeEvent(ex.HoopCode, mStoppedForSectionChange);
					return false;
				}
				bool continueEmbroidery = PositionManager.ProceedAfterMegaHoopSectionChange && mStoppedForSectionChange && !cancel;
				mStoppedForSectionChange = false;
				for (int i = 0; mEmbroideryDesign != null && i < mEmbroideryDesign.ExpColorLayerList.Count; i++)
				{
					mEmbroideryDesign.ExpColorLayerList[i].RemoveCodeForHoopSectionChange();
				}
				if (continueEmbroidery)
				{
					uint stitchIndex = mEmbroideryDesign.NbOfStitchesOfCurrentColor - mEmbroideryDesign.RemainingNbOfStitchesOfCurrentColor;
					return RunEmbroidery(mEmbroideryDesign, mEmbroideryDesign.ProgressColorIdx, stitchIndex);
				}
				return cancel || ex.RealHoopMoveDone;
			}
			return false;
		}

		/// <summary>
		/// The section-change event: the attached section, the next one and where the embroidery
		/// goes on.
		/// </summary>
		private void SendSectionChangeEvent(THoopCode nextCode, bool continueWithEmbroidering)
		{
			uint colorIndex = 0;
			uint stitchIndex = 0;
			if (mEmbroideryDesign != null)
			{
				colorIndex = mEmbroideryDesign.ProgressColorIdx;
				stitchIndex = (uint)mEmbroideryDesign.GetPcStitchIndexOfCurrentColor();
			}
			mCommChannel.PutToChannelAsync("<Event source=\"EmbroideryModul\" exception=\"sSSectionChange\" "
				+ PositionManager.GetMegaHoopChangeAttributes(mHoopManager.AttachedHoop, nextCode, colorIndex, stitchIndex,
				om1CommCtrl.OM1GetFeedDogStatus(), om1CommCtrl.OM1GetNeedlePosition(), om1CommCtrl.OM1GetPresserFootStatus(), continueWithEmbroidering)
				+ "/>");
		}

		/// <summary>
		/// Moves the hoop away for a hoop or bobbin change, keeping where it stood, or back there.
		/// </summary>
		private string MoveHoopForRelocation(OM1CommCtrl.HoopRelocationType type)
		{
			Hoop hoop = mHoopManager.AttachedHoop;
			bool properMove = false;
			if (type == OM1CommCtrl.HoopRelocationType.backToOrigin)
			{
				LoadCurrentHoopCode();
				try
				{
					properMove = PositionManager.SetHoopBackFromRelocation(mHoopManager.AttachedHoop.HoopCode);
				}
				catch (HoopSectionChangeException ex)
				{
					SendSectionChangeEvent(ex.HoopCode, false);
				}
			}
			else
			{
				PositionManager.PositionBeforeRelocation = new Coordinate(hoop.CurrentPosition);
				PositionManager.HoopCodeBeforeRelocation = hoop.HoopCode;
				Coordinate target = om1CommCtrl.OM1GetRelocationPosition(type);
				properMove = om1CommCtrl.OM1MoveSRMHoop((short)target.X, (short)target.Y);
				ReadHoopPosition(false);
			}
			return HoopManager.CreateHoopPositionInXml(mHoopManager.GetHoopCodeOfAttachedHoop(), mHoopManager.AttachedHoop.CurrentPosition, properMove);
		}

		#endregion

		#region hoop

		/// <summary>
		/// Moves the hoop to a position inside the attached hoop's area, relative in steps of at most
		/// 127; true when the position read back is the one asked for.
		/// </summary>
		public bool SetHoopPosition(int x, int y, bool relative)
		{
			Hoop hoop = mHoopManager.AttachedHoop;
			Coordinate target = new Coordinate(x, y);
			if (relative)
			{
				target = hoop.CurrentPosition + target;
			}
			if (!PositionManager.DoesPointFitIntoHoop(hoop, target))
			{
				return false;
			}
			Coordinate offset = hoop.SetHoopPos(x, y, relative);
			bool moved = true;
			if (relative)
			{
				// the machine's axes run opposite to the hoop's
				Coordinate[] steps;
				int n = (new Coordinate(0, 0) - offset).BreakdownTo127Steps(out steps);
				for (int i = 0; i < n && moved; i++)
				{
					moved = om1CommCtrl.OM1MoveSRMHoopShort((sbyte)steps[i].X, (sbyte)steps[i].Y);
				}
			}
			else
			{
				// the translation between hoop and machine coordinates is its own inverse
				Coordinate absolute = hoop.TranslateAbsoluteToCenterHoopCoordinate(target);
				moved = om1CommCtrl.OM1MoveSRMHoop((short)absolute.X, (short)absolute.Y);
			}
			return ReadHoopPosition(false) && moved;
		}

		/// <summary>
		/// Calibrates the embroidery module, takes the hoop it reports and where it stands.
		/// </summary>
		public bool PerformCalibration()
		{
			if (!om1CommCtrl.OM1PreconditionForCalibration() || !om1CommCtrl.OM1SRMCalibrate() || !LoadCurrentHoopCode())
			{
				return false;
			}
			return ReadHoopPosition(true);
		}

		/// <summary>
		/// Takes the position the machine reports for the attached hoop; true when it is the one the
		/// hoop expected.
		/// </summary>
		private bool ReadHoopPosition(bool setBackupPosition)
		{
			Coordinate position;
			return om1CommCtrl.OM1GetHoopPositionAbsolute(out position) && mHoopManager.AttachedHoop.SetCurrentPositionAbsolute(position, setBackupPosition);
		}

		/// <summary>
		/// Lets the hoop manager know the hoop the machine reports; false when it is no hoop.
		/// </summary>
		public bool LoadCurrentHoopCode()
		{
			if (!om1CommCtrl.OM1UpdateStatus())
			{
				return false;
			}
			THoopCode code = om1CommCtrl.OM1GetHoopCode();
			TFreiarmCode freeArm = om1CommCtrl.OM1GetFreeArmMode();
			// outside the free arm mode no hoop holds hcUndef
			if (code != THoopCode.hcUndef || freeArm == TFreiarmCode.mcFreiarm)
			{
				mHoopManager.SetAttachedHoop(code, freeArm);
			}
			return mHoopManager.GetHoop(code) != null;
		}

		#endregion

		/// <summary>
		/// The GUI has gone: the machine back to its manual mode, the port closed, the program ends.
		/// </summary>
		private void EndProgram()
		{
			mCommChannel.DisableEvents = true;
			om1CommCtrl.OM1ClrSRMtoOM1Mode();
			om1CommCtrl.OM1ClrNMtoOM1Mode();
			om1CommCtrl.OM1NMTransmitOn();
			om1CommCtrl.OM1Close();
			om1CommCtrl.Stop();
			mCommChannel.Close();
			BeginInvoke(new MethodInvoker(Close));
		}
	}
}
