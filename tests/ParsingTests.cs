/*
 * Each test drives the TAG08 protocol through its own Connection. The test asks Config to read or
 * write, waits until the request reaches the tag end, writes a hand-built reply there, and checks
 * the callbacks recorded. Replies are "CMD:n" blocks of "Name: value" lines closed by "CMD OK".
 * One PtyPair is shared by the whole class, so each test's using block closes both ports before
 * the next test opens the same pair.
 */
namespace TAG08.Configure.Tests
{
    using System.Linq;
    using System.Threading;
    using TAG08.Configure.Config;
    using Xunit;

    public class ParsingTests : IClassFixture<PtyPair>
    {
        /// <summary>
        /// This is the reply to "#DE". It holds every block but the RTC, and block 41 has no RH
        /// line, as a tag without humidity would send. Its values differ from single-block replies
        /// (block 2 has Per 30, block 9 has C 1), so each reported content can be traced to this
        /// text.
        /// </summary>
        private const string AllBlocks =
            "CMD:0\r\nID: 0A 1B 2C 3D\r\nCMD:1\r\nMode: 1\r\nThres: 2500\r\nPer: 60\r\nCMD:2\r\nPer: 30\r\n" +
            "CMD:3\r\nMode: 1\r\nTempH: 30\r\nTempL: -10\r\nRhH: 80\r\nRhL: 20\r\nPer: 5\r\nCMD:4\r\nVal: 255\r\n" +
            "CMD:7\r\nVal: 0\r\nCMD:8\r\nPer: 10\r\nCMD:9\r\nA: 1\r\nB: 0\r\nC: 1\r\nCMD:35\r\nMode: 0\r\n" +
            "CMD:36\r\nVal: 10\r\nCMD:40\r\nMode: 1\r\nCMD:41\r\nTemp: 25.5\r\nCMD OK\r\n";

        private readonly PtyPair _Pty;

        public ParsingTests(PtyPair pty)
        {
            _Pty = pty;
        }

        [Fact]
        public void ReadAll_ReportsEverySettingButRtc()
        {
            using var connection = new Connection(_Pty);

            connection.Config.ReadConfig();
            Assert.True(Connection.WaitUntil(() => connection.Received == "#DE"));
            // Writing the reply in two chunks 100 ms apart makes it reach the program in separate
            // reads. The test then checks that a split reply still yields all twelve callbacks.
            connection.Tag.Write(AllBlocks.Substring(0, 150));
            Thread.Sleep(100);
            connection.Tag.Write(AllBlocks.Substring(150));

            // The failure message lists the calls seen, so a timeout shows what did arrive.
            Assert.True(Connection.WaitUntil(() => connection.Calls.Count == 12), string.Join("|", connection.Calls));
            Assert.Equal(
                new[] { "00", "01", "02", "03", "04", "07", "08", "09", "35", "36", "40", "41" },
                connection.Calls.Select(call => call.Split(' ')[1]));
            Assert.Contains("read 00 *00,0A1B2C3D#", connection.Calls);
            Assert.Contains("read 01 *01,1,2500,60#", connection.Calls);
            Assert.Contains("read 03 *03,1,30,-10,80,20,5#", connection.Calls);
            // Block 9's three values A=1, B=0, C=1 are reported as the single field "10100000":
            // those three digits followed by five zeros.
            Assert.Contains("read 09 *09,10100000#", connection.Calls);
            // With no RH line in the reply, the humidity field is reported as -1000.
            Assert.Contains("read 41 *41,25.5,-1000#", connection.Calls);
        }

        [Fact]
        public void ReadOne_ReportsOnlyThatSetting()
        {
            using var connection = new Connection(_Pty);

            // Asking for one setting sends "#D5" plus its id, here "#D501".
            connection.Config.ReadConfig("01");
            Assert.True(Connection.WaitUntil(() => connection.Received == "#D501"));
            // The extra block 2 after block 1 must produce no callback of its own. The final
            // assertion shows only "read 01" for this reply.
            connection.Tag.Write("CMD:1\r\nMode: 0\r\nThres: 2400\r\nPer: 30\r\nCMD:2\r\nPer: 10\r\nCMD OK\r\n");
            // Waiting for the first callback keeps the two replies from being handled together.
            Assert.True(Connection.WaitUntil(() => connection.Calls.Count > 0));

            connection.Config.ReadConfig("41");
            // EndsWith is needed because Received still starts with the earlier "#D501".
            Assert.True(Connection.WaitUntil(() => connection.Received.EndsWith("#D541")));
            connection.Tag.Write("CMD:41\r\nTemp: 25.5\r\nRH: 45\r\nCMD OK\r\n");

            Assert.True(Connection.WaitUntil(() => connection.Calls.Count == 3), string.Join("|", connection.Calls));
            // Reading 41 reports a read and also a write with True, while reading 01 reports only
            // the read.
            Assert.Equal(new[] { "read 01 *01,0,2400,30#", "read 41 *41,25.5,45#", "write 41 True" }, connection.Calls);
        }

        [Fact]
        public void WriteOne_SendsTheCommandAndReportsConfirmation()
        {
            using var connection = new Connection(_Pty);

            // The content is sent to the tag unchanged, as the next assertion shows.
            connection.Config.WriteConfig(Connection.NewCommand("02", "*02,10#"));
            Assert.True(Connection.WaitUntil(() => connection.Received == "*02,10#"), connection.Received);
            connection.Tag.Write("CMD:2\r\nPer: 10\r\nCMD OK\r\n");

            Assert.True(Connection.WaitUntil(() => connection.Calls.Count > 0));
            Assert.Equal(new[] { "write 02 True" }, connection.Calls);
        }

        [Fact]
        public void WriteConfirmation_RtcNeedsSetRtcAndDeviceCommandsNeedOnlyCmdOk()
        {
            using var connection = new Connection(_Pty);

            connection.Config.WriteConfig(Connection.NewCommand("06", "*06,26,12,14,10,20,30#"));
            Assert.True(Connection.WaitUntil(() => connection.Received.EndsWith("#")));
            // For 06, a bare "CMD OK" is not enough. After 300 ms there is still no callback.
            connection.Tag.Write("CMD OK\r\n");
            Thread.Sleep(300);
            Assert.Empty(connection.Calls);

            connection.Config.WriteConfig(Connection.NewCommand("06", "*06,26,12,14,10,20,30#"));
            // The reply follows without a wait on Received, because Received already ends with "#"
            // from the first request and could not show the second.
            connection.Tag.Write("SET RTC OK\r\nCMD OK\r\n");
            Assert.True(Connection.WaitUntil(() => connection.Calls.Count == 1));

            connection.Config.WriteConfig(Connection.NewCommand("DT", "#DT"));
            Assert.True(Connection.WaitUntil(() => connection.Received.EndsWith("#DT")));
            // For DT, "CMD OK" confirms the write whatever text comes before it.
            connection.Tag.Write("Read TEMP&RH!!\r\nTemp: 25.5 C\r\nCMD OK\r\n");

            Assert.True(Connection.WaitUntil(() => connection.Calls.Count == 2));
            Assert.Equal(new[] { "write 06 True", "write DT True" }, connection.Calls);
        }

        [Fact]
        public void ReplyWhoseLastBlockFollowsCmdOk_WaitsForMore()
        {
            using var connection = new Connection(_Pty);

            connection.Config.ReadConfig("02");
            Assert.True(Connection.WaitUntil(() => connection.Received == "#D502"));
            // This "CMD OK" comes before the block, so it does not close the reply. Nothing is
            // reported until the second "CMD OK" follows the block.
            connection.Tag.Write("CMD OK\r\nCMD:2\r\nPer: 10\r\n");
            Thread.Sleep(300);
            Assert.Empty(connection.Calls);
            connection.Tag.Write("CMD OK\r\n");

            Assert.True(Connection.WaitUntil(() => connection.Calls.Count > 0));
            Assert.Equal(new[] { "read 02 *02,10#" }, connection.Calls);
        }

        [Fact]
        public void ReplyWithNoRequestPending_IsDropped()
        {
            using var connection = new Connection(_Pty);

            // A reply with no request pending gives no callback.
            connection.Tag.Write("CMD:2\r\nPer: 10\r\nCMD OK\r\n");
            Thread.Sleep(300);

            Assert.Empty(connection.Calls);
        }

        [Fact]
        public void PublicCalls_FactoryKnowsOnlyTag08AndGetCommandFindsById()
        {
            // The factory knows only "TAG08", and a null server and listener are enough for
            // command lookups.
            Assert.Null(ConfigFactory.GetConfigInstantiation("TAG08B", null, null));

            IConfigBase config = ConfigFactory.GetConfigInstantiation("TAG08", null, null);

            Assert.Equal(13, config.GetCommand("41").ID);
            // There is no command with id "05", so GetCommand gives null.
            Assert.Null(config.GetCommand("05"));

            // Edits made through the properties (the grid's way) are kept.
            Model.Command command = config.GetCommand("02");
            command.CommandContent = "*02,60#";
            command.Status = 2;
            command.StatusImage = "Succeed.gif";
            Assert.Equal("*02,60#", config.GetCommand("02").CommandContent);
            Assert.Equal(2, command.Status);
            Assert.Equal("Succeed.gif", command.StatusImage);
        }

        [Fact]
        public void StringUtil_FindsTextBetweenMarkers()
        {
            Assert.Equal("2500", StringUtil.Find("Thres: 2500\r\n", "Thres:", "\r\n"));
            // With onlyDigits, " (on)" is dropped and "1" is left.
            Assert.Equal("1", StringUtil.Find("Mode: 1 (on)\r\n", "Mode:", "\r\n", true));
            Assert.Equal("23.5", StringUtil.Find("Temp:23.5CRH:45%", "Temp:", "C", false));
            Assert.Equal("", StringUtil.Find("Per: 5\r\n", "Val:", "\r\n"));
            // FindLog keeps the surrounding spaces and line breaks that Find trims away.
            Assert.Equal(" a\r\nb\r\n", StringUtil.FindLog("x!! a\r\nb\r\nOver!!", "x!!", "Over!!"));
            // When the end marker is missing, FindLog returns everything after the start.
            Assert.Equal(" a\r\nb", StringUtil.FindLog("x!! a\r\nb", "x!!", "Over!!"));
        }
    }
}
