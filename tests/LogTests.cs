/*
 * Checks AppLogImpl. Messages from a text writer, a stream and a background ThreadsafeLogImpl
 * arrive in order with rising ids, both in memory and in the log file. The in-memory buffer keeps
 * only the newest 10000 messages, and a path that cannot be opened is reported while logging
 * continues in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PVD2Model;
using PVD2Model.Implementation;
using PVD2Model.Util;
using Xunit;

namespace PVD2Model.Tests
{
	public class LogTests
	{
		[Fact]
		public void LogBuffersWritesItsFileAndTakesForwardedMessages()
		{
			using (var host = new Host())
			{
				string file = host.TempFile("app log.txt");
				// The log's own events go through a separate EventMap that reports to the host's
				// log.
				var log = new AppLogImpl(file, new EventMap(host.Log));
				int added = 0;
				log.Events.LogMessagesAdded.Register(() => ++added);
				// WriteLine keeps its "\n" in the message; the raw stream write adds none.
				new AppLogTextWriter(AppLogMessageLevel.ScriptOutput, log).WriteLine("printed");
				byte[] bytes = Encoding.Default.GetBytes("streamed");
				new AppLogStream(AppLogMessageLevel.ScriptError, log).Write(bytes, 0, bytes.Length);
				var background = new ThreadsafeLogImpl();
				var worker = new System.Threading.Thread(() => { background.Log("w1", AppLogMessageLevel.Warning); background.Log("w2"); });
				worker.Start();
				worker.Join();
				// Messages logged on the worker thread are held until Forward copies them into
				// log. w2 takes the default Info level.
				background.Forward(log);
				// Disposing closes the file so that it can be read below.
				log.Dispose();

				var messages = log.Messages.ToArray();
				// The first message announces the file, and FromLoggerFile turns that text back
				// into the path.
				Assert.Equal(file, messages[0].Message.Substring("Logfile Opened: ".Length).FromLoggerFile());
				Assert.Equal(new[] { "printed\n", "streamed", "w1", "w2" }, messages.Skip(1).Select(item => item.Message));
				Assert.Equal(new[] { AppLogMessageLevel.Info, AppLogMessageLevel.ScriptOutput, AppLogMessageLevel.ScriptError, AppLogMessageLevel.Warning, AppLogMessageLevel.Info },
					messages.Select(item => item.Level));
				Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, messages.Select(item => item.LogId));
				// One notice per Log call and one for the forwarded batch.
				Assert.Equal(3, added);
				// Blank lines are skipped. Each remaining line ends with " - level - message".
				string[] lines = File.ReadAllLines(file).Where(item => item.Length > 0).ToArray();
				Assert.Equal(5, lines.Length);
				Assert.EndsWith(" - Script Error - streamed", lines[2]);
				Assert.EndsWith(" - Info - w2", lines[4]);
			}
		}

		[Fact]
		public void RingBufferKeepsTheNewestMessagesOldestFirst()
		{
			var log = new AppLogImpl();
			for (int idx = 1; idx <= 10000; ++idx)
				log.Log("m" + idx);
			// Casting to AppLogBuffer exposes LastMessage.
			Assert.Equal("m10000", ((AppLogBuffer)log.Messages).LastMessage.Message);
			for (int idx = 10001; idx <= 10003; ++idx)
				log.Log("m" + idx);
			var messages = log.Messages.ToArray();
			// After 10003 messages the three oldest are dropped. The first kept is m4, with LogId
			// 4, so ids keep counting and are not renumbered.
			Assert.Equal(10000, messages.Length);
			Assert.Equal("m4", messages.First().Message);
			Assert.Equal("m10003", messages.Last().Message);
			Assert.Equal(4, messages.First().LogId);

			// The folder named by a fresh Guid does not exist, so opening the file fails.
			var unwritable = new AppLogImpl(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "log.txt"), new EventMap(log));
			unwritable.Log("kept");
			Assert.StartsWith("Failed to open log file: ", unwritable.Messages.First().Message);
			Assert.Equal("kept", unwritable.Messages.Last().Message);
		}
	}
}
