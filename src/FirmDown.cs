/*
 * Locates a USB serial adapter's COM port in the Windows registry and opens a native firmware
 * download session on it. RetrieveVcpInterface must run first, because it sets the shared static
 * comport and mVcpStatus that FirmDownOpen checks before it passes the port to the native
 * FirmDownOpen. On NT-family systems, VCP entries from the serial device map are accepted only if
 * an FTDIBUS device with one of three VID/PID prefixes lists that port as its PortName. Other
 * platforms scan the dynamic registry instead. The remaining download, progress, error and close
 * calls go straight to FirmDown.dll.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EcOnPc
{
	/// <summary>
	/// Serial interface hi speed firmware downloader
	/// </summary>
	public class FirmDown
	{
		private static string comport = "COM32";
		private static bool mWinNT;
		/// <summary>
		/// Stays vsNotInstalled until RetrieveVcpInterface runs, and FirmDownOpen proceeds only
		/// when it is vsVcp.
		/// </summary>
		private static TVcpStatus mVcpStatus = TVcpStatus.vsNotInstalled;

		private const string kKeyFTDIBUS_NT = @"System\CurrentControlSet\Services\FTDIBUS";
		private const string kKeyFTDIBUS_98 = @"Enum\FTDIBUS"; // optionally '/Dyn'
		private const string kKeyDEVICEMAP_NT = @"HARDWARE\DEVICEMAP\SERIALCOMM";
		private const string kKeyDEVICEMAP_98 = @"Enum";
		// these are the USB VID PID to search for
		private const string kFriendFTDI	= "VID_0403+PID_6001";
		private const string kFriendSeldom	= "VID_0403+PID_EB78";
		/// <summary>
		/// These prefixes are compared with FTDIBUS subkey names and hardware keys. The NT path
		/// tries them in FTDI, regular, seldom order, and the non-NT path in regular, FTDI, seldom
		/// order.
		/// </summary>
		private const string kFriendRegular = "VID_0D63+PID_01AE";

		public static string Comport { get { return comport; } }
		public static TVcpStatus VcpStatus { get { return mVcpStatus; } }

		public static void RetrieveVcpInterface() 
		{
			// Set before the try so that a finished search with no match leaves vsNoVcp. Any
			// exception, such as using a missing registry key that OpenSubKey returned as null, is
			// turned into vsNotInstalled by the catch.
			mVcpStatus = TVcpStatus.vsNoVcp;
			if(Environment.OSVersion.Platform == PlatformID.Win32NT)
				mWinNT = true; // Windows NT, 2000 or XP
			try 
			{
				if(mWinNT) 
				{
					RegistryKey rk = Registry.LocalMachine.OpenSubKey(kKeyFTDIBUS_NT, false);

					RegistryKey r = Registry.LocalMachine.OpenSubKey(kKeyDEVICEMAP_NT);
					string[] valueNames = r.GetValueNames();
					foreach (string name in valueNames) 
					{
						// Only device-map value names containing VCP are considered. Their data
						// must contain COM and is then checked against the FTDIBUS enumeration,
						// and the first confirmed port wins.
						if (name.LastIndexOf("VCP")>-1) // find "VCP0" ...
						{
							string s = (string)r.GetValue(name, "COM32");
							int index = s.LastIndexOf("COM");
							if(index > -1) 
							{
								// Check if com port is really a FTDI device:
								bool isFtdiDev = SearchFriendlyFtdiPortsNT(s);
								if (isFtdiDev) 
								{
									comport = s;
									mVcpStatus = TVcpStatus.vsVcp;
									break;
								}
							}
						}
					}
				}
				else 
				{ // Win98 special search
					RetrieveVcpInterface98();
				}
			} 
			catch (Exception) 
			{	// something went wrong -> FTDI USB not installed
				mVcpStatus = TVcpStatus.vsNotInstalled;
			}
		}
		private static void RetrieveVcpInterface98() 
		{
			// Register\Enum\FTDIBUS + <entry> + 0000 , entry PortName
			RegistryKey rk = Registry.LocalMachine.OpenSubKey(kKeyFTDIBUS_98, false);
			mVcpStatus = TVcpStatus.vsNoVcp;
			// search DynData:
			string keyDir = @"Config Manager\Enum";
			// The HardWareKey value of every subkey is tested against the three prefixes. A subkey
			// without that value yields undef, which matches none of them.
			RegistryKey dynKey = Registry.DynData.OpenSubKey(keyDir);
			string[] hkeys = dynKey.GetSubKeyNames();
			foreach (string subKey in hkeys) 
			{
				string key = keyDir + @"\" + subKey;
				RegistryKey devKey = Registry.DynData.OpenSubKey(key);
				// HardWareKey = 'FTDIBUS\VID_0403+PID_6001+AL0070PXB\0000'
				string subKeyVal = (string)devKey.GetValue("HardWareKey", "undef");
				// check regular benchtop cable
				comport = ValidFtdiPortName98(subKeyVal, @"FTDIBUS\" + kFriendRegular);
				// ValidFtdiPortName98 returns an empty string when nothing matches, so comport is
				// reset to empty after each failed test and stays empty if no subkey matches.
				if(comport.Length > 0)
				{
					mVcpStatus = TVcpStatus.vsVcp;
					break;
				}
				// check TTL type of cable
				comport = ValidFtdiPortName98(subKeyVal, @"FTDIBUS\" + kFriendFTDI);
				if(comport.Length > 0)
				{
					mVcpStatus = TVcpStatus.vsVcp;
					break;
				}
				// check seldom type of cable
				comport = ValidFtdiPortName98(subKeyVal, @"FTDIBUS\" + kFriendSeldom);
				if(comport.Length > 0)
				{
					mVcpStatus = TVcpStatus.vsVcp;
					break;
				}
			}
		}
		private static string ValidFtdiPortName98(string entry, string friend)
		{
			string retVal = "";
			// Prefix test: entry must start with friend, so FTDIBUS\VID_0403+PID_6001+... matches
			// the FTDI prefix. The PortName is then read from the same path under the LocalMachine
			// Enum key.
			if(entry.Length >= friend.Length)
			{
				if(entry.Substring(0, friend.Length) == friend)
				{
					// 2nd entry found
					string key = @"Enum\" + entry;
					RegistryKey devKey = Registry.LocalMachine.OpenSubKey(key);
					retVal = (string)devKey.GetValue("PortName", "");
				}
			}
			return retVal;
		}
		private static bool SearchFriendlyFtdiPortsNT(string comX) 
		{
			bool retVal = SearchValidFtdiPortNT(kFriendFTDI, comX);
			if(retVal)
				return retVal;
			retVal = SearchValidFtdiPortNT(kFriendRegular, comX);
			if(retVal)
				return retVal;
			retVal = SearchValidFtdiPortNT(kFriendSeldom, comX);
			return retVal;
		}
		public static bool SearchValidFtdiPortNT(string friendlyVIDPID, string comportName)
		{
			string k = @"System\CurrentControlSet\Enum\FTDIBUS"; // HKLM 'System\CurrentControlSet\Enum\FTDIBUS'
			RegistryKey KeyFtdiBus = Registry.LocalMachine.OpenSubKey(k);
			// Each FTDIBUS subkey that starts with the VID/PID prefix is checked through the
			// PortName in its 0000\Device Parameters key. A subkey without that key is skipped,
			// and the port name comparison is exact and case-sensitive.
			string[] keys = KeyFtdiBus.GetSubKeyNames();
			bool found = false;
			foreach(string hk in keys)
			{
				if(hk.Length < friendlyVIDPID.Length)
					continue;
				if(hk.Substring(0, friendlyVIDPID.Length) != friendlyVIDPID)
					continue; // def no friend
				k = @"System\CurrentControlSet\Enum\FTDIBUS\" + hk + @"\0000\Device Parameters";
				RegistryKey Key = Registry.LocalMachine.OpenSubKey(k);
				if(Key != null)
				{
					string comPortValue = (string)Key.GetValue("PortName","undef");
					Key.Close();
					if(comPortValue == comportName)
					{
						found = true;
						break;
					}
				}
			}
			return found;
		}
		public static TFirmDownStatus FirmDownOpen()
		{
			if(mVcpStatus == TVcpStatus.vsVcp)
			{
				int intComport = OM1CommCtrl.StringToInt(comport); // devicenumer is COM port
				return FirmDownOpen(intComport);
			}
			else
				return TFirmDownStatus.fdNotConnected;
		}
		[DllImport("FirmDown.dll", EntryPoint="FirmDownOpen")]
		private static extern TFirmDownStatus FirmDownOpen(int id);

		[DllImport("FirmDown.dll", EntryPoint="FirmDownDoDownload")]
		internal static extern TFirmDownStatus FirmDownDoDownload([MarshalAs(UnmanagedType.Bool)]bool sync);
		[DllImport("FirmDown.dll", EntryPoint="FirmDownIsFinished")]
		internal static extern TFirmDownStatus FirmDownIsFinished();
		[DllImport("FirmDown.dll", EntryPoint="FirmDownProgress")]
		internal static extern ulong FirmDownProgress();
		[DllImport("FirmDown.dll", EntryPoint="FirmDownError")]
		internal static extern TFirmDownStatus FirmDownError();
		[DllImport("FirmDown.dll", EntryPoint="FirmDownClose")]
		internal static extern TFirmDownStatus FirmDownClose();
	}
}
