/*
 * Stand-in for the hosts this client talks to and that are not part of it: the Albedor sign-in
 * service, the relay and the remote machine's agent, in one server for 127.0.0.1:8080.
 * Sign-in: /.well-known/openid-configuration, /authorize (approves at once and redirects to the
 * client's loopback address with a one-time code) and /token (exchanges that code once for a
 * credential it remembers). Relay: /ws accepts only those credentials, closes others with a
 * policy-violation status, announces the machine and answers its file requests. The remote
 * machine's C:\ is the folder given by --root (default: ./machine), and its name is --machine.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
WebApplication app = builder.Build();
string root = Path.GetFullPath(app.Configuration["root"] ?? "machine");
string machine = app.Configuration["machine"] ?? "POSTE-DEMO";
Directory.CreateDirectory(Path.Combine(root, "C"));
ConcurrentDictionary<string, string> codes = new();
ConcurrentDictionary<string, DateTimeOffset> credentials = new();
const int PageSize = 200;

static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => {
	string origin = $"{request.Scheme}://{request.Host}";
	return Results.Json(new Dictionary<string, string> {
		["authorization_endpoint"] = origin + "/authorize", ["token_endpoint"] = origin + "/token"
	});
});

app.MapGet("/authorize", (string redirect_uri, string state) => {
	if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out Uri? redirect) || !redirect.IsLoopback) {
		return Results.BadRequest("redirect_uri must be a loopback address");
	}
	string code = NewSecret();
	codes[code] = redirect_uri;
	return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state)}");
});

app.MapPost("/token", async (HttpRequest request) => {
	IFormCollection form = await request.ReadFormAsync();
	// A code is removed as it is used, so a second exchange of the same code fails.
	if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out string? redirect) || redirect != form["redirect_uri"]) {
		return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
	}
	string credential = NewSecret();
	credentials[credential] = DateTimeOffset.UtcNow.AddHours(1);
	return Results.Json(new { access_token = credential, token_type = "Bearer", expires_in = 3600 });
});

app.UseWebSockets();
app.Map("/ws", async (HttpContext context) => {
	if (!context.WebSockets.IsWebSocketRequest) {
		return Results.BadRequest();
	}
	string presented = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
	using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
	if (!credentials.TryGetValue(presented, out DateTimeOffset expires) || expires < DateTimeOffset.UtcNow) {
		await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "credential refused", CancellationToken.None);
		return Results.Empty;
	}
	await Send(socket, new JsonObject { ["machine"] = machine });
	while (await Receive(socket) is { } request) {
		JsonObject answer;
		try {
			answer = Answer(request);
		} catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException) {
			answer = new JsonObject { ["error"] = error.Message };
		}
		await Send(socket, answer);
	}
	return Results.Empty;
});

app.Run();

JsonObject Answer(JsonObject request) {
	string path = (string?)request["path"] ?? "";
	switch ((string?)request["op"]) {
		case "list":
			int page = (int?)request["page"] ?? 0;
			if (path.Length == 0) {
				return new JsonObject { ["directory"] = "", ["more"] = false, ["entries"] = new JsonArray(Entry(@"C:\", true)) };
			}
			(string directory, string local) = Map(path);
			if (!Directory.Exists(local)) {
				throw new IOException($"Dossier introuvable : {directory}");
			}
			DirectoryInfo folder = new(local);
			JsonNode[] entries = [.. folder.GetDirectories().Select(entry => entry.Name).Order().Select(name => Entry(name, true))
				.Concat(folder.GetFiles().Select(entry => entry.Name).Order().Select(name => Entry(name, false)))
				.Skip(page * PageSize).Take(PageSize + 1)];
			return new JsonObject {
				["directory"] = directory, ["more"] = entries.Length > PageSize, ["entries"] = new JsonArray([.. entries.Take(PageSize)])
			};
		case "put":
			(string target, string file) = Map(path);
			if (!Directory.Exists(Path.GetDirectoryName(file))) {
				throw new IOException($"Dossier introuvable pour {target}");
			}
			if (File.Exists(file) && request["overwrite"]?.GetValue<bool>() != true) {
				return new JsonObject { ["done"] = false };
			}
			File.WriteAllBytes(file, Convert.FromBase64String((string)request["data"]!));
			return new JsonObject { ["done"] = true };
		case "get":
			(string source, string stored) = Map(path);
			return File.Exists(stored)
				? new JsonObject { ["data"] = Convert.ToBase64String(File.ReadAllBytes(stored)) }
				: throw new IOException($"Fichier introuvable : {source}");
		default:
			throw new IOException("Requête inconnue.");
	}
}

static JsonNode Entry(string name, bool directory) => new JsonObject { ["name"] = name, ["directory"] = directory };

// Maps a Windows path on C: (either separator) to the folder that stands for C:\, and gives it
// back in its Windows form.
(string Windows, string Local) Map(string path) {
	string[] parts = path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
	if (parts.Length == 0 || !parts[0].Equals("C:", StringComparison.OrdinalIgnoreCase) || parts.Skip(1).Any(part => part is "." or ".." || part.Contains(':'))) {
		throw new IOException($"Chemin introuvable sur le poste distant : {path}");
	}
	return (@"C:\" + string.Join('\\', parts.Skip(1)), Path.Combine([root, "C", .. parts.Skip(1)]));
}

static async Task Send(WebSocket socket, JsonObject message) =>
	await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

static async Task<JsonObject?> Receive(WebSocket socket) {
	using MemoryStream message = new();
	byte[] buffer = new byte[64 * 1024];
	ValueWebSocketReceiveResult result;
	do {
		result = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
		if (result.MessageType == WebSocketMessageType.Close) {
			return null;
		}
		message.Write(buffer, 0, result.Count);
	} while (!result.EndOfMessage);
	return JsonNode.Parse(message.ToArray())!.AsObject();
}
