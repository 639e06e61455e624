using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace OptimaCommands
{
	/// <summary>
	/// One frame of the serial protocol, six bytes in send order; the checksum is the XOR of the
	/// first five.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct OptimaCmdHeader
	{
		public byte ReceiverId;
		public byte CmdId;
		public byte SenderId;
		public byte DataByte1;
		public byte DataByte2;
		public byte CmdChecksum;
	}

	/// <summary>
	/// One element of a design fragment as the embroidery module takes it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ExpFragment
	{
		public byte deltaX;
		public byte deltaY;
		public byte RPM;
		public byte code;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ExpFragmentChecksum
	{
		public byte ChecksumLest;
		public byte ChecksumL;
		public byte ChecksumH;
		public byte ChecksumHest;
	}

	/// <summary>
	/// A fragment of at most kMaxElements elements and its checksum.
	/// </summary>
	public struct ExpFragmentBuffer
	{
		public const int kMaxElements = 2000;
		public ExpFragment[] expFragment;
		public ExpFragmentChecksum expFragmentChecksum;
	}

	/// <summary>
	/// A stitch of the layer shown on the PC; several machine stitches may be merged into one.
	/// </summary>
	public struct ExpPcFragment
	{
		public int deltaX;
		public int deltaY;
		public int code;
		public int index;
		public int idxToSource;
	}

	/// <summary>
	/// Hoop codes; the machine reports 0 to 15 in the low four bits of the SRM state.
	/// </summary>
	public enum THoopCode : int
	{
		hcNoHoop = 0,
		hcSmallHoop = 1,
		hcMiddleHoop = 2,
		hcLargeHoop = 3,
		hcMegaHoopUpper = 5,
		hcMegaHoopMiddle = 6,
		hcMegaHoopLower = 7,
		hcCalibrate = 14,
		hcUndef = 15,
		hcSmallHoopFreeArm = 16,
		Unknown = 17
	}

	public enum TCalibrationState : int
	{
		pcUncal,
		pcCalibrated
	}

	/// <summary>
	/// Local conditions, sent to the PC in DataByte1 of an ocnPCException frame.
	/// </summary>
	public enum TPcExceptionType : byte
	{
		exComFailed = 1,
		exEmbroideryProgress,
		exFeedDogDown,
		exFeedDogUp,
		exFreeArmFlagChanged,
		exNeedleDown,
		exNeedleUp,
		exPressureFootDown,
		exPressureFootInWrongPosition,
		exPressureFootUp,
		exSSButtonPressed,
		exSSContinue,
		exSSPause,
		exSSPauseAutoContinue,
		exSSSectionChange,
		exStopAfter8Stitches,
		exUpperthreadLost
	}

	public enum TFootState : int
	{
		fsDown,
		fsUp
	}

	public enum TTransporterState : int
	{
		tsDown,
		tsUp
	}

	public enum TNeedlePosition : int
	{
		npFrei,
		npImStoff
	}

	public enum TFreiarmCode : int
	{
		mcNormal,
		mcFreiarm
	}

	public enum TNoThreadSewing : int
	{
		ntNotAllowed,
		ntAllowed
	}

	public enum T8StitchStop : int
	{
		stEnabled,
		stIgnored
	}

	public enum TSingleColor : int
	{
		scMultiColor,
		scSingleColor
	}

	/// <summary>
	/// Codes of the .exp file, written after the escape byte 0x80.
	/// </summary>
	public enum EExpCodes : int
	{
		stitch = 0,
		colorChange = 1,
		moveTo = 4,
		hoopMoveM5 = 5
	}
}

namespace EcOnPc
{
	/// <summary>
	/// Command ids of the serial protocol; every id lies in 48..113.
	/// </summary>
	public enum TOptimaCmdId : byte
	{
		ocnNotSet = 0,
		ocnGetVersion = 48,
		ocnGetDeviceState = 49,
		ocnSendDeviceState = 50,
		ocnSendVersion = 51,
		ocnNMTransmitOff = 52,
		ocnAckNMTransmitOff = 53,
		ocnNMTransmitOn = 54,
		ocnAckNMTransmitOn = 55,
		ocnSetNMtoOM1Mode = 56,
		ocnAckNMtoOM1Mode = 57,
		ocnClrNMtoOM1Mode = 58,
		ocnAckClrNMtoOM1Mode = 59,
		ocnResetNM = 60,
		ocnAckResetNM = 61,
		ocnNMException = 62,
		ocnStopNM = 63,
		ocnSetSRMtoOM1Mode = 64,
		ocnAckSRMtoOM1Mode = 65,
		ocnClrSRMtoOM1Mode = 66,
		ocnAckClrSRMtoOM1Mode = 67,
		ocnStartSRM = 68,
		ocnAckStartSRM = 69,
		ocnStopSRM = 70,
		ocnAckStopSRM = 71,
		ocnResetSRM = 72,
		ocnStartMainDrive = 73,
		ocnResetMainDrive = 74,
		ocnAckResetSRM = 75,
		ocnSetMainDriveBrake = 76,
		ocnReleaseMainDriveBrake = 77,
		ocnSRMCalibrate = 78,
		ocnSRMVerifyHoop = 79,
		ocnSRMException = 80,
		ocnMoveSRMHoop = 81,
		ocnMoveSRMHoopX = 82,
		ocnMoveSRMHoopY = 83,
		ocnAcqMoveSRMHoop = 84,
		ocnPositionXReached = 85,
		ocnPositionYReached = 86,
		ocnGetHoopPosition = 87,
		ocnSendHoopPositionX = 88,
		ocnSendHoopPositionY = 89,
		ocnSetSRMColor = 90,
		ocnAckSetSRMColor = 91,
		ocnSetSRMStitchNb = 92,
		ocnAckSetSRMStitchNb = 93,
		ocnGetSRMColor = 94,
		ocnSendSRMColor = 95,
		ocnGetSRMStitch = 96,
		ocnSendSRMStitch = 97,
		ocnSendNMSpeed = 98,
		ocnGetSRMKorrValues = 99,
		ocnSendSRMKorrValues = 100,
		ocnSetSRMKorrValues = 101,
		ocnAckSetSRMKorrValues = 102,
		ocnSetAbsolutPosition = 103,
		ocnAckSetAbsolutPosition = 104,
		ocnSendExpLength = 105,
		ocnSendExpColorInfo = 106,
		ocnSendExpFragment = 107,
		ocnGetExpFragment = 108,
		ocnEmbroideryFinished = 109,
		ocnPositionRestartAfterPause = 110,
		ocnExpPositionGauge = 111,
		ocnExpPositionAtEnd = 112,
		ocnPCException = 113
	}

	public enum TOptimaM1ComMember : byte
	{
		ocmSRMA200 = 40,
		ocmOptimaM1 = 41
	}

	/// <summary>
	/// State word of the sewing machine (NM); the exception number is a field from bit 9.
	/// </summary>
	[Flags]
	public enum TNMStatusID : ulong
	{
		psDownState = 0,
		psFootUp = 0x0001,
		psTransporterUp = 0x0002,
		psMasterDriveErr = 0x0004,
		psSewingStartButtonPressed = 0x0008,
		psSewingMachineRuns = 0x0010,
		psThreadMiss = 0x0020,
		psException = 0x1E00
	}

	/// <summary>
	/// State word of the embroidery module (SRM); the low four bits hold the hoop code.
	/// </summary>
	[Flags]
	public enum TSMStatusID : ulong
	{
		psDownState = 0,
		psCalibrated = 0x0010,
		psNeedleUp = 0x0020,
		psFreehand = 0x0040,
		psPositionReached = 0x0080,
		psEncoderXErr = 0x0100,
		psEncoderYErr = 0x0200,
		psMainDriveBrake = 0x0400,
		psSewingStartButtonPressed = 0x0800,
		psThreadMiss = 0x1000,
		psStopAfter8Stitches = 0x2000,
		psSewingStartBlink = 0x4000
	}

	/// <summary>
	/// State word of the PC, sent with every status command.
	/// </summary>
	[Flags]
	public enum TPCStatus : ulong
	{
		psNoThreadSewing = 0x0001,
		psStopAfter8Stitches = 0x0002,
		psSingleColorProgram = 0x0004,
		psStartAgain = 0x0008
	}

	public enum TConnectionStatus : int
	{
		NoFirmDown,
		FirmDownRunning,
		FirmDownDone,
		FirmDownFailed
	}

	public enum TVcpStatus : int
	{
		vsNotInstalled,
		vsNoVcp,
		vsVcp
	}

	/// <summary>
	/// Status of the firmware downloader library; 0 is no error.
	/// </summary>
	public enum TFirmDownStatus : int
	{
		fdNoError = 0,
		fdRunning = 1,
		fdFinished = 2,
		fdNotConnected = 3
	}

	public enum ExpectedFootState : int
	{
		efsUnimportant,
		efsDown
	}

	public struct ExpColor
	{
		public Color ColorVal;
		public string Density;
		public uint ManufactureCode;
		public string Brandname;
		public string Description;
		public uint NbOfStitches;
	}

	/// <summary>
	/// Width and height in mm; the start values are the distances in mm from the first stitch to
	/// the edges of the design.
	/// </summary>
	public struct DesignInformation
	{
		public string FileName;
		public string Title;
		public uint NbOfStitches;
		public uint NbOfJumps;
		public uint NbOfColors;
		public float Width;
		public float Height;
		public float StartLeft;
		public float StartRight;
		public float StartTop;
		public float StartBottom;
	}
}
