/*
 * Assembles the whole Connect receiver for integration tests: TLS identity, device credentials,
 * pairing, database, incoming storage, sessions, import and reconciler, all rooted in one
 * TempFolder and served on loopback at a free port. The constructor only wires the services;
 * StartAsync must run before any client call, because it initializes the database and reconciles
 * before the server listens. Clients trust the server solely by its SPKI hash, and PairAsync walks
 * the pairing endpoints to obtain a bearer token. XorProtector replaces DPAPI so the stored
 * secrets work on any machine.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using VideoImport.Models;
using VideoImport.Services.Connect.Events;
using VideoImport.Services.Connect.Import;
using VideoImport.Services.Connect.Pairing;
using VideoImport.Services.Connect.Persistence;
using VideoImport.Services.Connect.Recovery;
using VideoImport.Services.Connect.Security;
using VideoImport.Services.Connect.Server;
using VideoImport.Services.Connect.Sessions;
using VideoImport.Services.Connect.Storage;

namespace VideoImport.Tests;

/// <summary>The test's own reversible protector, in place of DPAPI.</summary>
public sealed class XorProtector : ISecretProtector
{
    /// <summary>
    /// XOR with the same byte twice gives back the input, so Unprotect simply calls Protect.
    /// </summary>
    public byte[] Protect(byte[] userData) => userData.Select(b => (byte)(b ^ 0x5A)).ToArray();
    public byte[] Unprotect(byte[] encryptedData) => Protect(encryptedData);
    public string ProtectString(string plainText) => Convert.ToBase64String(Protect(System.Text.Encoding.UTF8.GetBytes(plainText)));
    public string UnprotectString(string encryptedBase64) => System.Text.Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(encryptedBase64)));
}

/// <summary>The receiver joined as ConnectViewModel joins it, on 127.0.0.1, a free port and temp folders.</summary>
public sealed class ConnectHost : IAsyncDisposable
{
    public TempFolder Temp { get; } = new();
    public List<DeviceProfile> Profiles { get; } = new();
    public List<Category> Categories { get; } = new();
    public ConnectTransferEventHub EventHub { get; } = new();
    public ServerTlsIdentity Tls { get; }
    public DeviceCredentialsStore Credentials { get; }
    public PairingManager Pairing { get; }
    public ConnectDatabase Database { get; }
    public ConnectStorageManager Storage { get; }
    public ConnectSessionManager Sessions { get; }
    public WifiImportService Import { get; }
    public ConnectSessionReconciler Reconciler { get; }
    /// <summary>
    /// Assigned only in StartAsync; until then it is null, which DisposeAsync checks before
    /// disposing.
    /// </summary>
    public ConnectServer Server { get; private set; } = null!;
    /// <summary>
    /// Chosen once per host and reused for the server config, the client base address and the QR
    /// endpoint.
    /// </summary>
    public int Port { get; } = FreePort();

    public ConnectHost()
    {
        var protector = new XorProtector();
        // Certificate and credentials share the same folder and protector, as the receiver stores
        // them side by side.
        Tls = new TlsCertificateService(Temp["Connect"], protector).GetOrCreateServerCertificate();
        Credentials = new DeviceCredentialsStore(Temp["Connect"], protector);
        Pairing = new PairingManager(Credentials);
        Database = new ConnectDatabase(Temp["connect.db"]);
        Storage = new ConnectStorageManager(Temp["Incoming"]);
        // Profiles and categories are passed as lambdas, so profiles a test adds to the lists
        // after construction are still seen by the sessions and the server.
        Sessions = new ConnectSessionManager(Database, Storage, EventHub, () => Profiles, () => Categories);
        Import = new WifiImportService(Database, Storage, null, EventHub);
        Reconciler = new ConnectSessionReconciler(Database, Storage);
    }

    public async Task StartAsync()
    {
        // The database must exist before the reconciler reads it.
        await Database.InitializeAsync();
        await Reconciler.ReconcileAsync();
        // The server listens only on the loopback address.
        var config = new ConnectServerConfig("vi-desktop-test", "PC de teste", Port, [IPAddress.Loopback]);
        Server = new ConnectServer(config, Tls, Pairing, Credentials, Sessions, Import, () => Profiles, () => Categories);
        await Server.StartAsync();
    }

    /// <summary>An HTTPS client that trusts the server only by its SPKI hash, as a paired phone does.</summary>
    public HttpClient NewPhoneClient(string? pinBase64 = null)
    {
        var pin = pinBase64 ?? Tls.SpkiSha256Base64;
        // The callback accepts a certificate only when the Base64 SHA-256 of its
        // SubjectPublicKeyInfo equals the pin; chain and host name are not checked, and any other
        // pin makes the handshake fail.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert is not null &&
                Convert.ToBase64String(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo())) == pin,
        };
        return new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{Port}") };
    }

    /// <summary>Pairs a phone by the QR secret, approved on the desktop, and returns its client with the token.</summary>
    public async Task<HttpClient> PairAsync(string deviceId)
    {
        var qr = Pairing.GenerateQrPairing("vi-desktop-test", "PC de teste", [$"127.0.0.1:{Port}"], Tls.SpkiSha256Base64);
        var client = NewPhoneClient();
        var start = await Json(await client.PostAsJsonAsync("/v1/pair/start",
            new { pairingSecret = qr.PairingSecret, deviceId, deviceName = "Telefone " + deviceId }));
        var requestId = start.GetProperty("requestId").GetString()!;
        // Approval happens on the desktop between start and complete; without it complete answers
        // pending_approval instead of a token.
        Assert.True(Pairing.ApprovePairing(requestId));
        var done = await Json(await client.PostAsJsonAsync("/v1/pair/complete", new { requestId, deviceId }));
        // The token returned by complete becomes the bearer header for every later request of this
        // client.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", done.GetProperty("token").GetString());
        return client;
    }

    public static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the server can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        if (Server is not null) await Server.DisposeAsync();
        // Clearing the pools closes pooled SQLite connections that would keep connect.db open, so
        // the temp folder can be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Temp.Dispose();
    }
}
