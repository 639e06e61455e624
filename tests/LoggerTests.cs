/*
 * Checks that a Logger pointed at a temp folder, with logging on and a new file requested, keeps
 * both lines it writes in a text file named after the logger.
 */
using System.IO;
using Xunit;

namespace EcOnPc.Tests
{
	public class LoggerTests
	{
		[Fact]
		public void AFreshLogFileKeepsEveryLineWrittenAfterIt()
		{
			string folder = Path.Combine(Path.GetTempPath(), "econpc-log");
			Directory.CreateDirectory(folder);
			Logger.SetLoggerPath(folder);
			Logger logger = new Logger("fresh");
			logger.EnableLog = true;
			logger.CreateNewFile = true;
			logger.WriteLogLine("first");
			logger.WriteLogLine("second");
			string log = File.ReadAllText(Path.Combine(folder, "fresh.txt"));
			Assert.Contains("first", log);
			Assert.Contains("second", log);
		}
	}
}
