// Stand-in for a Vtiger CRM server, for trying and testing the datasource here: not Vtiger.
// It serves webservice.php on https://localhost:443 with the operations the datasource calls
// (getchallenge, login, listtypes, query, logout), on the user and records in data.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var userName = (string)data["userName"]!;
var modules = data["modules"]!.AsObject();
var tokens = new ConcurrentDictionary<string, string>();
var sessions = new ConcurrentDictionary<string, string>();

IResult Ok(object? result) => Results.Json(new { success = true, result });
IResult Fail(string code, string message) => Results.Json(new { success = false, error = new { code, message } });
string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

app.MapMethods("/webservice.php", new[] { "GET", "POST" }, async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    string Arg(string name) => form != null && form.ContainsKey(name) ? form[name].ToString() : request.Query[name].ToString();

    var operation = Arg("operation");
    switch (operation)
    {
        case "getchallenge":
            if (Arg("username") != userName)
                return Fail("INVALID_USERNAME", "Username does not exist");
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var token = tokens[userName] = NewId();
            return Ok(new { token, serverTime = now, expireTime = now + 300 });
        case "login":
            var expected = tokens.TryRemove(Arg("username"), out var challenge)
                ? Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(challenge + (string)data["accessKey"]!))) : null;
            if (expected == null || Arg("accessKey") != expected)
                return Fail("INVALID_USER_CREDENTIALS", "Invalid username or password");
            var sessionName = NewId();
            sessions[sessionName] = userName;
            // The userId and versions are fixed here, whereas Vtiger reports the logged-in user's
            // id and its own versions.
            return Ok(new { sessionName, userId = "19x1", version = "0.22", vtigerVersion = "7.5.0" });
    }

    if (!sessions.ContainsKey(Arg("sessionName")))
        return Fail("INVALID_SESSIONID", "Session Identifier provided is Invalid");

    switch (operation)
    {
        case "listtypes":
            return Ok(new { types = modules.Select(m => m.Key) });
        case "query":
            // Only the form "select * from module limit offset,count;" is accepted, and any other
            // query fails with INVALID_QUERY. Vtiger's own query operation also takes column
            // lists, where clauses and ordering.
            var select = Regex.Match(Arg("query"), @"^select \* from (\w+) limit (\d+),(\d+);$", RegexOptions.IgnoreCase);
            if (!select.Success || !modules.ContainsKey(select.Groups[1].Value))
                return Fail("INVALID_QUERY", "Query is not supported: " + Arg("query"));
            return Ok(modules[select.Groups[1].Value]!.AsArray()
                .Skip(int.Parse(select.Groups[2].Value)).Take(int.Parse(select.Groups[3].Value)));
        case "logout":
            sessions.TryRemove(Arg("sessionName"), out _);
            return Ok(new { message = "successfull" });
        default:
            return Fail("UNKNOWN_OPERATION", "Unknown operation: " + operation);
    }
});

app.Run("https://localhost:443");
