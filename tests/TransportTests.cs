/*
 * These tests check the link between the protocol and the serial server. A read request must reach
 * the tag end. After the server is closed, reads and writes report failure through the callbacks.
 * A reply the protocol fails to handle is appended to Log/Exception.log. Like ParsingTests, each
 * class shares one PtyPair and each test opens its own Connection.
 */
namespace TAG08.Configure.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class TransportTests : IClassFixture<PtyPair>
    {
        private readonly PtyPair _Pty;

        public TransportTests(PtyPair pty)
        {
            _Pty = pty;
        }

        [Fact]
        public void Connect_RequestReachesTheTag()
        {
            using var connection = new Connection(_Pty);

            connection.Config.ReadConfig();

            Assert.True(Connection.WaitUntil(() => connection.Received == "#DE"), connection.Received);
        }

        [Fact]
        public void AfterClose_ReadAndWriteReportFailure()
        {
            using var connection = new Connection(_Pty);
            string reason = null;
            connection.Server.OnClosed += text => reason = text;

            // Closing with an empty reason raises OnClosed with "", which the handler above
            // records.
            connection.Server.Dispose("");
            connection.Config.ReadConfig();
            connection.Config.WriteConfig(Connection.NewCommand("02", "*02,10#"));

            Assert.Equal("", reason);
            // After the close, a full read reports id DE with a null command and a write reports
            // False.
            Assert.Equal(new[] { "read DE null", "write 02 False" }, connection.Calls);
        }

        [Fact]
        public void ErrorInReply_IsLoggedToFile()
        {
            using var connection = new Connection(_Pty);
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "Exception.log");
            // The log file lives beside the program and is only ever appended to, so the test
            // counts its lines first and then looks for a new one.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

            // "DS" has no rule of its own, so its confirmation fails to convert to a number.
            connection.Config.WriteConfig(Connection.NewCommand("DS", "#DS"));
            Assert.True(Connection.WaitUntil(() => connection.Received == "#DS"));
            connection.Tag.Write("CMD OK\r\n");

            Assert.True(Connection.WaitUntil(() => File.Exists(log) && File.ReadAllLines(log).Length > before));
            // LogHelper writes the type's full name on each line, so the newest line names the
            // protocol class.
            Assert.Contains("TAG08.Configure.Config.Protocol.TAG08", File.ReadAllLines(log).Last());
            Assert.Empty(connection.Calls);
        }
    }
}
