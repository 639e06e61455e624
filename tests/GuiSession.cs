using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace EcOnPc.Tests
{
	/// <summary>
	/// Plays the GUI for EcOnPc.exe, started as the README starts it, in demo mode: listens where
	/// the program's settings point, sends requests and collects replies and events.
	/// </summary>
	public class GuiSession : IDisposable
	{
		public readonly List<XmlElement> Events = new List<XmlElement>();
		readonly Process mProgram;
		readonly NetworkStream mStream;
		readonly TcpClient mClient;
		string mReceived = "";

		readonly string mConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EcOnPc.exe.config");
		readonly string mConfig;

		/// <summary>
		/// Starts the program in demo mode, or in machine mode with the demo setting off.
		/// </summary>
		public GuiSession(bool demo = true)
		{
			mConfig = File.ReadAllText(mConfigFile);
			if (!demo)
				File.WriteAllText(mConfigFile, mConfig.Replace("key=\"Demo\" value=\"true\"", "key=\"Demo\" value=\"false\""));
			TcpListener listener = new TcpListener(IPAddress.Loopback, 4711);
			listener.Start();
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			ProcessStartInfo start = new ProcessStartInfo("mono", "EcOnPc.exe");
			start.WorkingDirectory = folder;
			start.UseShellExecute = false;
			mProgram = Process.Start(start);
			Assert.True(listener.Server.Poll(60000000, SelectMode.SelectRead), "EcOnPc did not connect");
			mClient = listener.AcceptTcpClient();
			listener.Stop();
			mStream = mClient.GetStream();
			mStream.ReadTimeout = 30000;
			while (Request("<GUICommand name=\"GetConnectionStatus\"/>").GetAttribute("value") == "FirmDownRunning")
				Thread.Sleep(100);
			Thread.Sleep(200);
		}

		/// <summary>
		/// A request with its parameters, given as name and value in turn.
		/// </summary>
		public static string Command(string name, params string[] parameters)
		{
			string request = "<GUICommand name=\"" + name + "\">";
			for (int i = 0; i < parameters.Length; i += 2)
				request += "<" + parameters[i] + " value=\"" + parameters[i + 1] + "\"/>";
			return request + "</GUICommand>";
		}

		/// <summary>
		/// Sends a request; the reply is the next message that is no event.
		/// </summary>
		public XmlElement Request(string request)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(request + "\0");
			mStream.Write(bytes, 0, bytes.Length);
			XmlElement message;
			while ((message = Receive()).Name == "Event")
				Events.Add(message);
			return message;
		}

		/// <summary>
		/// Waits for an event of the given name and gives it.
		/// </summary>
		public XmlElement WaitForEvent(string exception)
		{
			for (;;)
			{
				foreach (XmlElement e in Events)
					if (e.GetAttribute("exception") == exception)
						return e;
				XmlElement message = Receive();
				Assert.Equal("Event", message.Name);
				Events.Add(message);
			}
		}

		XmlElement Receive()
		{
			byte[] buffer = new byte[4096];
			int end;
			while ((end = mReceived.IndexOf('\0')) < 0)
			{
				int n = mStream.Read(buffer, 0, buffer.Length);
				Assert.True(n > 0, "EcOnPc closed the connection");
				mReceived += Encoding.ASCII.GetString(buffer, 0, n);
			}
			XmlDocument document = new XmlDocument();
			document.LoadXml(mReceived.Substring(0, end));
			mReceived = mReceived.Substring(end + 1);
			return document.DocumentElement;
		}

		/// <summary>
		/// Closes the connection; the program ends.
		/// </summary>
		public void Dispose()
		{
			File.WriteAllText(mConfigFile, mConfig);
			mClient.Close();
			if (!mProgram.WaitForExit(30000))
			{
				mProgram.Kill();
				Assert.Fail("EcOnPc did not end when the GUI closed the connection");
			}
		}
	}
}
