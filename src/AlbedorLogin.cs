/*
 * Signs the technician in with Albedor. The sign-in service lives on the relay's host: its
 * configuration names the sign-in page and the token address. The page opens in SsoBrowser and
 * sends its answer, a one-time code, to a loopback address that this class listens on; the code is
 * then exchanged for the credential that the relay accepts and its expiry. Plain http and ws are
 * refused unless allowLocal is set and the address is the loopback.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Velravo;

/// <summary>The credential the relay accepts, shared by every session window until it expires.</summary>
internal sealed record AlbedorSession(string Credential, DateTimeOffset ExpiresAt);

internal sealed class AlbedorLogin {

	private const string ClientId = "remote-technician";
	private static readonly HttpClient http = new();

	internal async Task<AlbedorSession> AuthenticateAsync(string relay, bool allowLocal, CancellationToken token, Action<string> reportProgress) {
		Uri relayAddress = Checked(new Uri(relay), allowLocal);
		Uri service = new UriBuilder(relayAddress.Scheme == "ws" ? "http" : "https", relayAddress.Host, relayAddress.Port).Uri;
		JObject configuration;
		try {
			configuration = JObject.Parse(await GetStringAsync(new Uri(service, "/.well-known/openid-configuration"), token));
		} catch (Exception error) when (error is HttpRequestException or Newtonsoft.Json.JsonException) {
			throw new InvalidOperationException("Impossible de charger la configuration Albedor : " + error.Message, error);
		}
		Uri authorization = Checked(new Uri((string)configuration["authorization_endpoint"]!), allowLocal);
		Uri tokenAddress = Checked(new Uri((string)configuration["token_endpoint"]!), allowLocal);

		string state = Guid.NewGuid().ToString("N");
		string redirect = $"http://127.0.0.1:{FreePort()}/";
		using HttpListener listener = new();
		listener.Prefixes.Add(redirect);
		listener.Start();
		string query = $"?response_type=code&client_id={ClientId}&redirect_uri={Uri.EscapeDataString(redirect)}&state={state}";
		reportProgress("Connectez-vous dans la fenêtre Albedor…");
		HttpListenerContext answer;
		using (SsoBrowser.Open(new Uri(authorization, authorization.AbsolutePath + query)))
		using (token.Register(listener.Stop)) {
			try {
				answer = await listener.GetContextAsync();
			} catch (Exception) when (token.IsCancellationRequested) {
				// Stopping the listener is the only way to end the wait; it surfaces as a cancel.
				throw new OperationCanceledException(token);
			}
			string? code = answer.Request.QueryString["code"];
			bool approved = code is not null && answer.Request.QueryString["state"] == state;
			byte[] page = Encoding.UTF8.GetBytes(approved
				? "<!doctype html><meta charset=utf-8><p>Connexion réussie. Vous pouvez revenir à Remote.</p>"
				: "<!doctype html><meta charset=utf-8><p>Connexion refusée.</p>");
			answer.Response.ContentType = "text/html; charset=utf-8";
			answer.Response.OutputStream.Write(page, 0, page.Length);
			answer.Response.Close();
			if (!approved) {
				throw new InvalidOperationException("Albedor a refusé la connexion.");
			}
			reportProgress("Validation de la connexion Albedor…");
			using HttpResponseMessage response = await http.PostAsync(tokenAddress, new FormUrlEncodedContent(new Dictionary<string, string> {
				["grant_type"] = "authorization_code", ["code"] = code!, ["redirect_uri"] = redirect, ["client_id"] = ClientId
			}), token);
			if (!response.IsSuccessStatusCode) {
				throw new InvalidOperationException("Albedor a refusé la connexion.");
			}
			JObject credential = JObject.Parse(await response.Content.ReadAsStringAsync());
			return new AlbedorSession((string)credential["access_token"]!, DateTimeOffset.UtcNow.AddSeconds((int)credential["expires_in"]!));
		}
	}

	private static async Task<string> GetStringAsync(Uri address, CancellationToken token) {
		using HttpResponseMessage response = await http.GetAsync(address, token);
		response.EnsureSuccessStatusCode();
		return await response.Content.ReadAsStringAsync();
	}

	/// <summary>Only encrypted addresses pass, and plain ones on the loopback when allowLocal is set.</summary>
	private static Uri Checked(Uri address, bool allowLocal) {
		if (address.Scheme is "https" or "wss" || allowLocal && address.IsLoopback && address.Scheme is "http" or "ws") {
			return address;
		}
		throw new InvalidOperationException($"Adresse Albedor refusée : {address.Host} n’utilise pas de connexion chiffrée.");
	}

	private static int FreePort() {
		TcpListener probe = new(IPAddress.Loopback, 0);
		probe.Start();
		try {
			return ((IPEndPoint)probe.LocalEndpoint).Port;
		} finally {
			probe.Stop();
		}
	}
}
