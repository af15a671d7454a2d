// Stand-in for a TAG08/TAG08B temperature tag (a device these machines lack): answers the
// configuration tool's commands on a serial port from settings kept in memory.
// Usage: dotnet run --project stubs/TAG08Device -- PORT [TAG08|TAG08B]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using WXJ.SerialPort;

string port = args[0];
bool humidity = args.Length < 2 || args[1] != "TAG08";

var names = new Dictionary<string, string[]>
{
    ["00"] = new[] { "ID" },
    ["01"] = new[] { "Mode", "Thres", "Per" },
    ["02"] = new[] { "Per" },
    ["03"] = new[] { "Mode", "TempH", "TempL", "RhH", "RhL", "Per" },
    ["04"] = new[] { "Val" },
    ["07"] = new[] { "Val" },
    ["08"] = new[] { "Per" },
    ["09"] = new[] { "A", "B", "C" },
    ["35"] = new[] { "Mode" },
    ["36"] = new[] { "Val" },
    ["40"] = new[] { "Mode" },
    ["41"] = new[] { "Temp", "RH" },
};
var values = new Dictionary<string, string[]>
{
    ["00"] = new[] { "0A1B2C3D" },
    ["01"] = new[] { "1", "2500", "60" },
    ["02"] = new[] { "60" },
    ["03"] = new[] { "1", "30", "-10", "80", "20", "5" },
    ["04"] = new[] { "255" },
    ["07"] = new[] { "0" },
    ["08"] = new[] { "10" },
    ["09"] = new[] { "1", "0", "0" },
    ["35"] = new[] { "0" },
    ["36"] = new[] { "10" },
    ["40"] = new[] { "1" },
    ["41"] = new[] { "25.5", "45" },
};
TimeSpan clockOffset = TimeSpan.Zero;
var readings = new List<string>();
var input = new StringBuilder();
var closed = new ManualResetEventSlim();

string Block(string id)
{
    var text = new StringBuilder("CMD:" + int.Parse(id) + "\r\n");
    for (int i = 0; i < names[id].Length; i++)
    {
        string value = values[id][i];
        if (id == "00")
            value = string.Join(" ", Enumerable.Range(0, value.Length / 2).Select(b => value.Substring(b * 2, 2)));
        if (id == "41" && i == 1 && !humidity)
            continue;
        text.Append(names[id][i] + ": " + value + "\r\n");
    }
    return text.ToString();
}

string Reading()
{
    DateTime clock = DateTime.UtcNow + clockOffset;
    return $"{values["00"][0]} {clock:yyyy/MM/dd} {clock:HH:mm:ss} 0 {values["41"][0]}C "
        + (humidity ? values["41"][1] + "% " : "") + "3.0V\r\n";
}

string Setting(string id, string[] fields)
{
    if (id == "06")
    {
        var rtc = DateTime.ParseExact(string.Join(",", fields), "yy,MM,dd,HH,mm,ss", CultureInfo.InvariantCulture);
        clockOffset = rtc - DateTime.UtcNow;
        return "SET RTC OK\r\n";
    }
    if (id == "37")
        return "CMD:37\r\n";
    if (!values.ContainsKey(id))
        return "";
    if (id == "09")
        fields = fields[0].Take(3).Select(c => c.ToString()).ToArray();
    else if (id == "03" && fields.Length == 4)
        fields = new[] { fields[0], fields[1], fields[2], values["03"][3], values["03"][4], fields[3] };
    for (int i = 0; i < fields.Length && i < values[id].Length; i++)
        values[id][i] = fields[i];
    return Block(id);
}

string Answer(string command)
{
    if (command.StartsWith("*"))
    {
        string[] parts = command.Trim('*', '#').Split(',');
        return Setting(parts[0], parts.Skip(1).ToArray());
    }
    if (command.StartsWith("#D5"))
        return values.ContainsKey(command.Substring(3)) ? Block(command.Substring(3)) : "";
    switch (command)
    {
        case "#DE":
            return string.Concat(values.Keys.Select(Block));
        case "#DU":
            return "goto updata fw mode!!\r\n";
        case "#DT":
            return "Read TEMP&RH!!\r\nTemp: " + values["41"][0] + " C\r\n" + (humidity ? "RH: " + values["41"][1] + " %\r\n" : "");
        case "#DB":
            return $"Read RTC!!\r\nRTC:{DateTime.UtcNow + clockOffset:yyyy/MM/dd HH:mm:ss}\r\n";
        case "#DP":
            return "Com Start Send Queue Data!!\r\n" + string.Concat(readings) + "Send Queue Over!!\r\n";
        case "#DA":
            readings.Clear();
            return "Delet Queue\r\n";
        default:
            return "";
    }
}

// Takes the complete commands off the front of the input: "#D" and a letter, "#D5" and an id, or
// "*" up to "#". Anything else is skipped a character at a time.
string NextCommand()
{
    string text = input.ToString();
    int length = 0;
    if (text.StartsWith("*"))
        length = text.IndexOf('#') + 1;
    else if (text.StartsWith("#D5"))
        length = text.Length >= 5 ? 5 : 0;
    else if (text.StartsWith("#D") || text == "#")
        length = text.Length >= 3 ? 3 : 0;
    else if (text.Length > 0)
    {
        input.Remove(0, 1);
        return NextCommand();
    }
    if (length == 0)
        return null;
    input.Remove(0, length);
    return text.Substring(0, length);
}

var server = new SerialPortServer(port, 9600);
server.OnRevData += data =>
{
    lock (values)
    {
        input.Append(data);
        for (string command = NextCommand(); command != null; command = NextCommand())
        {
            Console.WriteLine("<- " + command);
            server.Write(Answer(command) + "CMD OK\r\n");
        }
    }
};
server.OnClosed += reason =>
{
    Console.WriteLine("Closed " + reason);
    closed.Set();
};
server.Run();
Console.WriteLine($"{(humidity ? "TAG08B" : "TAG08")} on {port}");

using var timer = new Timer(_ =>
{
    lock (values)
        readings.Add(Reading());
}, null, 10000, 10000);
closed.Wait();
