/*
 * Starts socat to join two raw, echo-free pseudo-terminals under temp-folder links named with
 * eight random hex digits, and stops it on Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace EcOnPc.Tests
{
	/// <summary>
	/// Two ends of a serial line: a socat pty pair.
	/// </summary>
	public class PtyPair : IDisposable
	{
		public readonly string ProgramEnd;
		public readonly string MachineEnd;
		readonly Process mSocat;

		public PtyPair()
		{
			string name = Path.Combine(Path.GetTempPath(), "econpc-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			ProgramEnd = name + "-pc";
			MachineEnd = name + "-machine";
			ProcessStartInfo start = new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + ProgramEnd + " pty,raw,echo=0,link=" + MachineEnd);
			start.UseShellExecute = false;
			mSocat = Process.Start(start);
			// Waits at most 50 times 100 ms, 5 s in all, for both links; the constructor returns
			// whether or not they appeared.
			for (int i = 0; i < 50 && !(File.Exists(ProgramEnd) && File.Exists(MachineEnd)); i++)
				Thread.Sleep(100);
		}

		public void Dispose()
		{
			if (!mSocat.HasExited)
				mSocat.Kill();
			mSocat.WaitForExit();
		}
	}
}
