/*
 * One session window's connection to the remote machine through the relay, and the file work the
 * transfer window runs over it. Every request is one JSON message answered by one JSON message;
 * a lock keeps requests from interleaving. The relay closes a connection whose credential it does
 * not accept with a policy-violation status, which becomes UnauthorizedAccessException so the
 * window can tell it from a network failure.
 */
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Velravo;

internal sealed class SessionFileTools : IDisposable {

	private readonly ClientWebSocket socket;
	private readonly SemaphoreSlim turn = new(1, 1);

	/// <summary>The remote machine's name, as the relay announces it.</summary>
	internal string Machine { get; }

	/// <summary>The folders the two panes last listed; "" is the top level.</summary>
	internal string LocalDirectory { get; set; } = "";
	internal string RemoteDirectory { get; set; } = "";

	private SessionFileTools(ClientWebSocket socket, string machine) {
		this.socket = socket;
		Machine = machine;
	}

	internal static async Task<SessionFileTools> ConnectAsync(string relay, string credential) {
		ClientWebSocket socket = new();
		try {
			socket.Options.SetRequestHeader("Authorization", "Bearer " + credential);
			await socket.ConnectAsync(new Uri(relay), CancellationToken.None);
			JObject hello = await ReceiveAsync(socket);
			return new SessionFileTools(socket, (string)hello["machine"]!);
		} catch {
			socket.Dispose();
			throw;
		}
	}

	internal async Task<FileListing> ListRemoteAsync(string path, int page) {
		JObject answer = await RequestAsync(new JObject { ["op"] = "list", ["path"] = path, ["page"] = page });
		if (answer["error"] is { } error) {
			return new FileListing(path, page, false, [], (string)error!);
		}
		return new FileListing((string)answer["directory"]!, page, (bool)answer["more"]!,
			[.. answer["entries"]!.Select(entry => new FileEntry((string)entry["name"]!, (bool)entry["directory"]!))]);
	}

	/// <summary>Sends a local file into a remote folder; false when it exists and overwrite is off.</summary>
	internal async Task<bool> UploadAsync(string localFile, string remoteDirectory, bool overwrite) {
		string source = FileLocations.ExistingFile(localFile);
		byte[] data = await Task.Run(() => File.ReadAllBytes(source));
		JObject answer = Succeeded(await RequestAsync(new JObject {
			["op"] = "put", ["path"] = remoteDirectory.TrimEnd('\\') + "\\" + WindowsFileName(localFile),
			["overwrite"] = overwrite, ["data"] = Convert.ToBase64String(data)
		}));
		return (bool)answer["done"]!;
	}

	/// <summary>
	/// Fetches a remote file into a local folder. It is written beside the target first, so a
	/// failed transfer never leaves half a file under the real name; without overwrite, a name
	/// taken in the meantime gets a number.
	/// </summary>
	internal async Task<bool> DownloadAsync(string remoteFile, string localDirectory, bool overwrite) {
		string target = Path.Combine(FileLocations.LocalPath(localDirectory), WindowsFileName(remoteFile));
		JObject answer = Succeeded(await RequestAsync(new JObject { ["op"] = "get", ["path"] = remoteFile }));
		string partial = target + "." + Guid.NewGuid().ToString("N")[..8] + ".partial";
		await Task.Run(() => {
			File.WriteAllBytes(partial, Convert.FromBase64String((string)answer["data"]!));
			try {
				if (overwrite) {
					File.Delete(target);
					File.Move(partial, target);
				} else {
					FileLocations.MoveWithoutOverwrite(partial, target);
				}
			} finally {
				File.Delete(partial);
			}
		});
		return true;
	}

	// Both sides name files by Windows paths, which Path splits only on Windows.
	private static string WindowsFileName(string path) => path[(path.LastIndexOf('\\') + 1)..];

	private static JObject Succeeded(JObject answer) =>
		answer["error"] is { } error ? throw new IOException((string)error!) : answer;

	private async Task<JObject> RequestAsync(JObject request) {
		await turn.WaitAsync();
		try {
			byte[] message = Encoding.UTF8.GetBytes(request.ToString(Newtonsoft.Json.Formatting.None));
			await socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None);
			return await ReceiveAsync(socket);
		} finally {
			turn.Release();
		}
	}

	private static async Task<JObject> ReceiveAsync(ClientWebSocket socket) {
		using MemoryStream message = new();
		byte[] buffer = new byte[64 * 1024];
		WebSocketReceiveResult result;
		do {
			result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
			if (result.MessageType == WebSocketMessageType.Close) {
				throw result.CloseStatus == WebSocketCloseStatus.PolicyViolation
					? new UnauthorizedAccessException("Le relais a refusé les identifiants Albedor.")
					: new IOException("Le poste distant a fermé la connexion.");
			}
			message.Write(buffer, 0, result.Count);
		} while (!result.EndOfMessage);
		return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
	}

	public void Dispose() {
		socket.Dispose();
		turn.Dispose();
	}
}
