// Test helpers: a socat pseudo-terminal pair per test class, and a connection over it that joins a
// SerialPortServer to the protocol as MainWindow.Run does, with the test playing the tag on the
// far end and recording the protocol's callbacks.
namespace TAG08.Configure.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using TAG08.Configure.Config;
    using TAG08.Configure.Model;
    using WXJ.SerialPort;

    /// <summary>
    /// PtyPair is one socat pseudo-terminal pair; bytes written to one end come out of the other. A
    /// GUID in the temp-path names keeps pairs from different test classes apart.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process _Socat;

        public PtyPair()
        {
            string name = Path.Combine(Path.GetTempPath(), "tag08-" + Guid.NewGuid().ToString("N"));
            ProgramPort = name + "-0";
            TagPort = name + "-1";
            // With raw and echo=0, bytes pass through unchanged and a writer never reads back its
            // own data.
            _Socat = Process.Start("socat", $"pty,raw,echo=0,link={ProgramPort} pty,raw,echo=0,link={TagPort}");
            // The links exist only once socat has started, so the ports cannot be opened before
            // this returns.
            Connection.WaitUntil(() => File.Exists(ProgramPort) && File.Exists(TagPort));
        }

        public string ProgramPort { get; }
        public string TagPort { get; }

        public void Dispose()
        {
            // WaitForExit makes sure socat has ended before the fixture is let go.
            _Socat.Kill();
            _Socat.WaitForExit();
        }
    }

    /// <summary>
    /// Connection opens both ends of the pair. Server is the program's side and feeds every chunk
    /// to Config.Analysis, while Tag records what reaches the far end.
    /// </summary>
    public sealed class Connection : IConfigListener, IDisposable
    {
        private readonly StringBuilder _Received = new StringBuilder();
        private readonly List<string> _Calls = new List<string>();

        public Connection(PtyPair pty)
        {
            Server = new SerialPortServer(pty.ProgramPort, 9600);
            // The handler reads Config only when data arrives, and the tag sends nothing until a
            // test asks, so Config can be set last in the constructor.
            Server.OnRevData += data => Config.Analysis(data);
            Server.Run();
            Tag = new SerialPortServer(pty.TagPort, 9600);
            Tag.OnRevData += data => { lock (_Received) _Received.Append(data); };
            Tag.Run();
            // The connection passes itself as the listener, so the protocol's read and write
            // results land in Calls.
            Config = ConfigFactory.GetConfigInstantiation("TAG08", Server, this);
        }

        public SerialPortServer Server { get; }
        public SerialPortServer Tag { get; }
        public IConfigBase Config { get; }

        /// <summary>What the tag has received so far.</summary>
        public string Received { get { lock (_Received) return _Received.ToString(); } }

        /// <summary>The callbacks so far, as "read ID content" and "write ID status".</summary>
        public List<string> Calls { get { lock (_Calls) return new List<string>(_Calls); } }

        /// <summary>
        /// WaitUntil polls every 20 ms, up to 250 times (about 5 s). It then returns one last check
        /// instead of throwing, so callers wrap it in Assert.True.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            for (int i = 0; i < 250 && !condition(); i++)
                Thread.Sleep(20);
            return condition();
        }

        public static Command NewCommand(string id, string content)
        {
            var command = new Command { CommandID = id };
            command.ModifyCommandContent(content);
            return command;
        }

        public void OnReadConfig(string commandID, Command command)
        {
            // A null command is recorded as "null", as after the port is closed.
            lock (_Calls) _Calls.Add($"read {commandID} {command?.CommandContent ?? "null"}");
        }

        public void OnWriteConfig(string commandID, bool status, string data)
        {
            lock (_Calls) _Calls.Add($"write {commandID} {status}");
        }

        public void Dispose()
        {
            Server.Dispose("");
            Tag.Dispose("");
        }
    }
}
