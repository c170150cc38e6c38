/*
 * Runs a command-line helper driven by a command name. The one-shot commands (self-test,
 * preflight, account login and removal, registration and status) print one JSON object to stdout
 * and exit; idle and serve keep running until they are canceled. Main takes the first argument as
 * the command and parses the rest into an option map, which handlers read through Required, Option
 * and IntOption. For serve, the stored account and registration are validated and the PSN token is
 * refreshed before the backend connects. Controller snapshots then arrive as loopback UDP
 * datagrams, are decoded and forwarded to the backend, while stdin lines carry live audio
 * settings. Long-running commands end on Ctrl+C or, through ParentProcessWatch, when the process
 * given by --parent-pid exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DilemmaRemotePlayHost;

internal static class Program
{
    /// <summary>
    /// Put in front of every status and event line, including Main's serve error line, so a reader
    /// can pick those lines out of stdout; plain results from WriteJson carry no prefix.
    /// </summary>
    private const string StatusPrefix = "@@DILEMMA_RP@@";

    public static async Task<int> Main(string[] args)
    {
        // Trimming and lowercasing make "Serve" and " serve " pick the same handler; with no
        // arguments the command is empty and falls to the unknown-command case.
        var command = args.FirstOrDefault()?.Trim().ToLowerInvariant() ?? "";
        try
        {
            // Only the arguments after the command are parsed, so the command word never becomes
            // an option key.
            var options = CommandLine.Parse(args.Skip(1));
            // Exit codes are 0 for success, 1 for a failed check or an exception, and 2 for an
            // unknown command.
            return command switch
            {
                "self-test" => SelfTest(),
                "protocol-preflight" => await ProtocolPreflightAsync(options),
                "idle" => await IdleAsync(options),
                "account-login" => await AccountLoginAsync(options),
                "account-remove" => AccountRemove(options),
                "register-auto" => await RegisterAutoAsync(options),
                "register-pin" => await RegisterPinAsync(options),
                "registration-status" => RegistrationStatus(options),
                "serve" => await ServeAsync(options),
                _ => Fail("Unknown Remote Play host command.")
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation escaping a handler counts as a normal stop, with exit code 0.
            return 0;
        }
        catch (Exception ex)
        {
            // For serve, the failure is also written to stdout as a prefixed error status, in the
            // same form as the other serve status lines, before the plain message goes to stderr.
            if (string.Equals(command, "serve", StringComparison.OrdinalIgnoreCase))
            {
                Console.Out.WriteLine(StatusPrefix + JsonSerializer.Serialize(new
                {
                    type = "status", status = "error", message = ex.Message
                }));
                Console.Out.Flush();
            }
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static int SelfTest()
    {
        var protocol = PlayStationRegistration.SelfTest();
        // The automatic-registration self-test runs only if the protocol self-test passed, because
        // && short-circuits; the exit code is 0 only when both pass.
        var managedPayload = protocol && PlayStationAutomaticRegistration.SelfTest();
        var ok = protocol && managedPayload;
        WriteJson(new
        {
            ok,
            protocol = "1.4.0",
            compatibility = true,
            dependencies = "managed-in-host",
            native = false,
            snapshotTransport = "loopback-udp-snapshot-v1",
            futureAbi = false,
            managedOAuth = true,
            managedHandshake = true,
            managedNoPinRegistration = true,
            protocolSelfTests = protocol,
            backendProtocolPayloadSelfTests = protocol,
            automaticRegistrationSelfTests = managedPayload,
            realNetworkPs5Pcm = false
        });
        return ok ? 0 : 1;
    }

    private static async Task<int> ProtocolPreflightAsync(
        IReadOnlyDictionary<string, string> options)
    {
        var host = Required(options, "host");
        var accountId = Option(options, "psn-account-id");
        var result = await PlayStationProtocolPreflight
            .RunAsync(host, accountId, CancellationToken.None)
            .ConfigureAwait(false);
        WriteJson(result);
        // The preflight result is printed in full either way, and its Ok flag alone decides
        // whether the exit code is 0 or 1.
        return result.Ok ? 0 : 1;
    }

    private static async Task<int> IdleAsync(IReadOnlyDictionary<string, string> options)
    {
        // The default of 0 means no parent is watched, so only Ctrl+C ends idle.
        var parentProcessId = IntOption(options, "parent-pid", 0, 0, int.MaxValue);
        using var parentWatch = ParentProcessWatch.Create(parentProcessId);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(parentWatch.Token);
        // Setting Cancel to true stops the runtime from ending the process on Ctrl+C; the linked
        // source is canceled instead, so the command returns normally.
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            lifetime.Cancel();
        };

        Status("idle", new { parentPid = parentProcessId });
        // Waits with no time limit; the cancellation is caught here so idle returns 0.
        try { await Task.Delay(Timeout.InfiniteTimeSpan, lifetime.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        return 0;
    }

    private static async Task<int> AccountLoginAsync(IReadOnlyDictionary<string, string> options)
    {
        var credentialsPath = Required(options, "credentials");
        var account = await PsnOAuth
            .LoginAsync()
            .ConfigureAwait(false);
        // The account returned by the interactive login is added to or replaces its entry in the
        // credential file before the summary is printed.
        CredentialStore.UpsertAccount(credentialsPath, account);
        WriteJson(new { account.Id, account.DisplayName, account.PsnAccountId });
        return 0;
    }

    private static int AccountRemove(IReadOnlyDictionary<string, string> options)
    {
        var credentialsPath = Required(options, "credentials");
        var accountId = Required(options, "account-id");
        CredentialStore.RemoveAccount(credentialsPath, accountId);
        WriteJson(new { ok = true });
        return 0;
    }

    private static async Task<int> RegisterAutoAsync(IReadOnlyDictionary<string, string> options)
    {
        var credentialsPath = Required(options, "credentials");
        var host = Required(options, "host");
        var hostId = Required(options, "host-id");
        var hostName = Option(options, "host-name") ?? string.Empty;
        var accountId = Required(options, "account-id");
        var account = CredentialStore.GetAccount(credentialsPath, accountId)
            ?? throw new InvalidOperationException("The selected PlayStation account is not available in the Remote Play credential store.");
        // The refreshed account is written back before registration starts, so a renewed token is
        // kept even if registration then fails.
        account = await PsnOAuth
            .RefreshIfNeededAsync(account)
            .ConfigureAwait(false);
        CredentialStore.UpsertAccount(credentialsPath, account);
        using var backend = RemotePlayBackendFactory.Create();
        var method = "automatic";
        string automaticFailure = null;
        RemotePlayRegistration registration;
        try
        {
            // The automatic attempt gets at most 45 seconds through its own token source.
            using var automaticDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            registration = await backend.RegisterPs5AutomaticallyAsync(
                host, hostId, hostName, account, automaticDeadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is AutomaticRegistrationUnavailableException or AutomaticRegistrationFailedException)
        {
            // Only the two automatic-registration exceptions switch to PIN registration; any other
            // exception reaches Main. The automatic error text is kept and returned as
            // automaticFailure.
            method = "pin";
            automaticFailure = ex.Message;
            var providedPin = Option(options, "pin");
            string pin;
            // A non-blank --pin is used as given; otherwise RegistrationPinPrompt asks for one.
            // Canceling that prompt becomes an error that also carries the automatic failure
            // reason.
            try { pin = string.IsNullOrWhiteSpace(providedPin) ? await RegistrationPinPrompt.GetPinAsync(hostName) : providedPin; }
            catch (OperationCanceledException) { throw new InvalidOperationException("Automatic PS5 registration failed: " + automaticFailure + " Link Device registration was canceled."); }
            registration = await backend.RegisterPs5WithPinAsync(
                host, hostId, hostName, account, pin).ConfigureAwait(false);
        }
        // Validation against the requested host and account comes before storing, so a
        // registration that fails it never reaches the credential store.
        RemotePlayRegistrationValidator.EnsureValid(registration, hostId, accountId);
        CredentialStore.UpsertRegistration(credentialsPath, registration);
        // method is "automatic" or "pin", and automaticFailure is null when the automatic attempt
        // succeeded.
        WriteJson(new
        {
            ok = true, hostId, accountId, method, automaticFailure
        });
        return 0;
    }

    /// <summary>
    /// Follows the same steps as the fallback path of RegisterAutoAsync, but --pin is required and
    /// there is no automatic attempt.
    /// </summary>
    private static async Task<int> RegisterPinAsync(IReadOnlyDictionary<string, string> options)
    {
        var credentialsPath = Required(options, "credentials");
        var host = Required(options, "host");
        var hostId = Required(options, "host-id");
        var hostName = Option(options, "host-name") ?? string.Empty;
        var accountId = Required(options, "account-id");
        var pin = Required(options, "pin");
        var account = CredentialStore.GetAccount(credentialsPath, accountId)
            ?? throw new InvalidOperationException("The selected PlayStation account is not available in the Remote Play credential store.");
        account = await PsnOAuth
            .RefreshIfNeededAsync(account)
            .ConfigureAwait(false);
        CredentialStore.UpsertAccount(credentialsPath, account);
        using var backend = RemotePlayBackendFactory.Create();
        var registration = await backend.RegisterPs5WithPinAsync(
            host, hostId, hostName, account, pin).ConfigureAwait(false);
        RemotePlayRegistrationValidator.EnsureValid(registration, hostId, accountId);
        CredentialStore.UpsertRegistration(credentialsPath, registration);
        WriteJson(new
        {
            ok = true, hostId, accountId, method = "pin"
        });
        return 0;
    }

    private static int RegistrationStatus(IReadOnlyDictionary<string, string> options)
    {
        var credentialsPath = Required(options, "credentials");
        var hostId = Required(options, "host-id");
        var accountId = Required(options, "account-id");
        // A missing registration reaches IsValid as null and is reported as registered=false; the
        // command still reports ok with exit 0, and the reason text is dropped.
        var registration = CredentialStore.GetRegistration(credentialsPath, hostId, accountId);
        var valid = RemotePlayRegistrationValidator.IsValid(
            registration, hostId, accountId, out _);
        WriteJson(new { ok = true, registered = valid, hostId, accountId });
        return 0;
    }

    private static async Task<int> ServeAsync(IReadOnlyDictionary<string, string> options)
    {
        var credentialsPath = Required(options, "credentials");
        var host = Required(options, "host");
        var hostId = Required(options, "host-id");
        var accountId = Required(options, "account-id");
        // Absent or blank gives 29743; a non-numeric value or one outside 1024..65535 throws
        // ArgumentException.
        var controllerPort = IntOption(options, "controller-port", 29743, 1024, 65535);
        var parentProcessId = IntOption(options, "parent-pid", 0, 0, int.MaxValue);
        // Audio and microphone are off unless their bare flag is given, and the matching no- flag
        // wins, so --audio --no-audio leaves audio off.
        var audioEnabled = options.ContainsKey("audio") && !options.ContainsKey("no-audio");
        var microphoneEnabled = options.ContainsKey("microphone") && !options.ContainsKey("no-microphone");
        var account = CredentialStore.GetAccount(credentialsPath, accountId)
            ?? throw new InvalidOperationException("The selected PlayStation account is not available in the Remote Play credential store.");
        var registration = CredentialStore.GetRegistration(credentialsPath, hostId, accountId)
            ?? throw new InvalidOperationException("This PS5 is not registered for the selected PlayStation account.");
        // All stored data is checked before any network work, so a missing account, a missing
        // registration or a failed check ends serve with an error status.
        RemotePlayRegistrationValidator.EnsureValid(registration, hostId, accountId);

        using var parentWatch = ParentProcessWatch.Create(parentProcessId);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(parentWatch.Token);
        // The refresh uses the lifetime token, so it is abandoned if the watched parent exits; the
        // refreshed account is saved at once.
        account = await PsnOAuth
            .RefreshIfNeededAsync(account, lifetime.Token)
            .ConfigureAwait(false);
        CredentialStore.UpsertAccount(credentialsPath, account);
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            lifetime.Cancel();
        };

        // Binding the loopback port here, before connecting, makes an occupied port fail in the
        // constructor before any session exists.
        using var receiver = new ControllerSnapshotReceiver(controllerPort);
        using var backend = RemotePlayBackendFactory.Create();
        Status("starting", new { hostId, host, video = false });
        // Backend status changes are relayed as prefixed status lines, with the backend's code as
        // the status value.
        backend.StatusChanged += (_, status) =>
            Status(status.Code, new { message = status.Message });

        var sessionOptions = new RemotePlaySessionOptions
        {
            Host = host,
            HostId = hostId,
            Account = account,
            Registration = registration,
            VideoEnabled = false,
            AudioEnabled = audioEnabled,
            AudioDeviceId = Option(options, "audio-device-id"),
            AudioDeviceName = Option(options, "audio-device-name"),
            MicrophoneEnabled = microphoneEnabled,
            MicrophoneDeviceId = Option(options, "microphone-device-id"),
            MicrophoneDeviceName = Option(options, "microphone-device-name")
        };

        await backend.ConnectAsync(sessionOptions, lifetime.Token).ConfigureAwait(false);
        // A neutral state is sent right after connecting, so the session starts with nothing
        // pressed.
        await backend.SetControllerStateAsync(new RemotePlayControllerState(), lifetime.Token)
            .ConfigureAwait(false);
        Status("connected", new { hostId, host, video = false });
        // The settings reader runs as a separate task that is not awaited; it stops when lifetime
        // is canceled or stdin ends.
        _ = Task.Run(() => RunLiveSettingsAsync(backend, lifetime.Token), lifetime.Token);

        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                // Each pass waits at most 250 ms for an accepted snapshot. Example: if the sender
                // goes quiet, the catch below sends an all-zero state after 250 ms and repeats
                // that every 250 ms until snapshots return. The filter handles only that timeout;
                // cancellation of lifetime leaves the loop for the finally block.
                using (var inputTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    inputTimeout.CancelAfter(TimeSpan.FromMilliseconds(250));
                    try
                    {
                        var state = await receiver.ReceiveLatestAsync(inputTimeout.Token).ConfigureAwait(false);
                        await backend.SetControllerStateAsync(state, lifetime.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
                    {
                        // Absence of a fresh SEN snapshot is the release/neutral state.
                        await backend.SetControllerStateAsync(
                            new RemotePlayControllerState(), lifetime.Token).ConfigureAwait(false);
                    }
                }
            }
        }
        finally
        {
            // lifetime is canceled first so the settings task stops. Disconnect then uses
            // CancellationToken.None because lifetime is already canceled, and its errors are
            // swallowed so the disconnected status is still written.
            lifetime.Cancel();
            try { await backend.DisconnectAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
            Status("disconnected", new { hostId });
        }
        return 0;
    }

    /// <summary>
    /// Reads one JSON object per stdin line and applies audio settings to the connected backend
    /// until the token is canceled or stdin reaches end of input.
    /// </summary>
    private static async Task RunLiveSettingsAsync(
        IRemotePlayBackend backend, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string line;
            try { line = await Console.In.ReadLineAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            if (line == null) break;
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                // Lines whose type is not audio-settings are skipped. A type that is a number,
                // bool, object or array makes GetString throw, which the general catch reports as
                // audio-settings-error.
                if (!root.TryGetProperty("type", out var type)
                    || !string.Equals(type.GetString(), "audio-settings",
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                // Each message is taken whole: a missing or non-true flag becomes false, and a
                // missing or non-string device field becomes null.
                var settings = new RemotePlayLiveSettings
                {
                    AudioEnabled = JsonBool(root, "audio_enabled"),
                    AudioDeviceId = JsonString(root, "audio_device_id"),
                    AudioDeviceName = JsonString(root, "audio_device_name"),
                    MicrophoneEnabled = JsonBool(root, "microphone_enabled"),
                    MicrophoneDeviceId = JsonString(root, "microphone_device_id"),
                    MicrophoneDeviceName = JsonString(root, "microphone_device_name")
                };
                await backend.ApplyLiveSettingsAsync(settings, ct).ConfigureAwait(false);
                Event("audio-settings-applied", new
                {
                    audio = settings.AudioEnabled,
                    audioDevice = settings.AudioDeviceId,
                    microphone = settings.MicrophoneEnabled,
                    microphoneDevice = settings.MicrophoneDeviceId,
                    native = true
                });
            }
            catch (JsonException ex)
            {
                // Bad JSON and failures in applying settings become error events, and the loop
                // keeps reading; only cancellation or end of input stops it.
                Event("audio-settings-error", new { message = "Invalid live audio settings: " + ex.Message });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Event("audio-settings-error", new { message = ex.Message });
            }
        }
    }

    /// <summary>
    /// Only a literal JSON true counts, so "true" as a string or the number 1 gives false.
    /// </summary>
    private static bool JsonBool(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private static string JsonString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Throws when the key is absent, was given as a bare flag (stored as null) or has an empty
    /// value.
    /// </summary>
    private static string Required(IReadOnlyDictionary<string, string> options, string key)
    {
        var value = Option(options, key);
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException($"Missing required --{key} argument.");
        return value;
    }

    private static string Option(IReadOnlyDictionary<string, string> options, string key) =>
        options.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Example: --controller-port 80 parses, but 80 is below min 1024, so it throws;
    /// --controller-port with no value returns the fallback.
    /// </summary>
    private static int IntOption(IReadOnlyDictionary<string, string> options, string key,
        int fallback, int min, int max)
    {
        if (!options.TryGetValue(key, out var text) || string.IsNullOrWhiteSpace(text))
            return fallback;
        if (!int.TryParse(text, out var value) || value < min || value > max)
            throw new ArgumentException($"Invalid --{key} value.");
        return value;
    }

    /// <summary>
    /// Flushes after each line so the reader sees it at once. Example: Status("idle", new {
    /// parentPid = 0 }) writes the prefix followed by
    /// {"type":"status","status":"idle","extra":{"parentPid":0}}.
    /// </summary>
    private static void Status(string status, object extra = null)
    {
        var json = extra == null
            ? JsonSerializer.Serialize(new { type = "status", status })
            : JsonSerializer.Serialize(new { type = "status", status, extra });
        Console.Out.WriteLine(StatusPrefix + json);
        Console.Out.Flush();
    }

    private static void Event(string eventName, object data = null)
    {
        // @event escapes the C# keyword, so the JSON property name is "event", with any payload
        // nested under data.
        var json = data == null
            ? JsonSerializer.Serialize(new { @event = eventName })
            : JsonSerializer.Serialize(new { @event = eventName, data });
        Console.Out.WriteLine(StatusPrefix + json);
        Console.Out.Flush();
    }

    /// <summary>
    /// Unprefixed and flushed; one-shot commands print their result as a single line this way.
    /// </summary>
    private static void WriteJson(object value)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(value));
        Console.Out.Flush();
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 2;
    }
}

internal static class CommandLine
{
    /// <summary>
    /// Any token starting with "--" is a key, and the next token is its value unless it also starts
    /// with "--". Keys are case-insensitive, and a repeated key keeps its last value. Example:
    /// ["--host","h","--audio","--pin","1234"] gives host=h, audio=null, pin=1234, and stray tokens
    /// without "--" are skipped.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Parse(IEnumerable<string> args)
    {
        var values = args.ToArray();
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < values.Length; index++)
        {
            var item = values[index];
            if (!item.StartsWith("--", StringComparison.Ordinal)) continue;
            var key = item[2..];
            string value = null;
            if (index + 1 < values.Length && !values[index + 1].StartsWith("--", StringComparison.Ordinal))
                value = values[++index];
            result[key] = value;
        }
        return result;
    }
}

/// <summary>
/// Hands out a token that is canceled when the watched process exits, when waiting on it fails, or
/// when the watch is disposed.
/// </summary>
internal sealed class ParentProcessWatch : IDisposable
{
    private readonly Process _parent;
    private readonly CancellationTokenSource _cts = new();

    private ParentProcessWatch(Process parent)
    {
        _parent = parent;
        // With no parent nothing is watched, and the token is canceled only by Dispose.
        if (_parent == null) return;
        _ = Task.Run(async () =>
        {
            // Dispose cancels _cts, which ends this wait through the OperationCanceledException
            // catch. Any other failure while waiting is treated as the parent being gone.
            try
            {
                await _parent.WaitForExitAsync(_cts.Token).ConfigureAwait(false);
                _cts.Cancel();
            }
            catch (OperationCanceledException) { }
            catch { _cts.Cancel(); }
        });
    }

    public CancellationToken Token => _cts.Token;

    public static ParentProcessWatch Create(int pid)
    {
        // A pid of zero or less, or one that Process.GetProcessById cannot resolve, gives a watch
        // with no parent instead of an error.
        if (pid <= 0) return new ParentProcessWatch(null);
        try { return new ParentProcessWatch(Process.GetProcessById(pid)); }
        catch { return new ParentProcessWatch(null); }
    }

    public void Dispose()
    {
        // Cancelling before disposing stops the background wait, and an exception from Cancel is
        // ignored so disposal still completes.
        try { _cts.Cancel(); } catch { }
        _cts.Dispose();
        _parent?.Dispose();
    }
}

internal sealed class ControllerSnapshotReceiver : IDisposable
{
    private readonly UdpClient _udp;
    /// <summary>
    /// Tracks the last accepted sender and sequence so repeated or out-of-order snapshots are
    /// dropped; the sequence applies per sender endpoint.
    /// </summary>
    private ushort? _lastSequence;
    private IPEndPoint _lastSender;

    public ControllerSnapshotReceiver(int port)
    {
        // The socket is bound to the loopback address only, with a 16 KB receive buffer.
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _udp.Client.ReceiveBufferSize = 16 * 1024;
    }

    /// <summary>
    /// Returns the next datagram that comes from a loopback address, parses as a controller packet
    /// and is newer than the last one accepted. Anything else is skipped while waiting continues,
    /// so only ct ends a wait without a result.
    /// </summary>
    public async ValueTask<RemotePlayControllerState> ReceiveLatestAsync(CancellationToken ct)
    {
        while (true)
        {
            var datagram = await _udp.ReceiveAsync(ct).ConfigureAwait(false);
            if (datagram.RemoteEndPoint.Address == null
                || !IPAddress.IsLoopback(datagram.RemoteEndPoint.Address)
                || !ControllerPacket.TryParse(datagram.Buffer, out var state))
                continue;

            // A different sender endpoint (address or port) resets the sequence, so its first
            // packet is accepted whatever its number.
            if (_lastSender == null || !_lastSender.Equals(datagram.RemoteEndPoint))
            {
                _lastSender = datagram.RemoteEndPoint;
                _lastSequence = null;
            }

            // Example: after 65535, sequence 2 is accepted; after 10, sequence 5 is dropped, and
            // the same number twice is dropped.
            if (_lastSequence.HasValue && !ControllerPacket.IsNewer(state.Sequence, _lastSequence.Value))
                continue;

            _lastSequence = state.Sequence;
            return state;
        }
    }

    public void Dispose() => _udp.Dispose();
}

internal static class ControllerPacket
{
    private static ReadOnlySpan<byte> Magic => "DLRP"u8;

    /// <summary>
    /// Accepts exactly 22 bytes: the 4-byte magic, then byte 4 equal to 1, with byte 5 not read.
    /// Next come buttons as 4 bytes at offset 6, four signed 16-bit axes at 10, 12, 14 and 16, L2
    /// and R2 one byte each at 18 and 19, and a 16-bit sequence at 20. BitConverter reads these in
    /// the machine's byte order.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> packet, out RemotePlayControllerState state)
    {
        state = default;
        if (packet.Length != 22 || !packet[..4].SequenceEqual(Magic) || packet[4] != 1)
            return false;
        state = new RemotePlayControllerState
        {
            Buttons = BitConverter.ToUInt32(packet.Slice(6, 4)),
            LeftX = BitConverter.ToInt16(packet.Slice(10, 2)),
            LeftY = BitConverter.ToInt16(packet.Slice(12, 2)),
            RightX = BitConverter.ToInt16(packet.Slice(14, 2)),
            RightY = BitConverter.ToInt16(packet.Slice(16, 2)),
            L2 = packet[18],
            R2 = packet[19],
            Sequence = BitConverter.ToUInt16(packet.Slice(20, 2))
        };
        return true;
    }

    /// <summary>
    /// Compares with wraparound: current is newer when it differs from previous and lies less than
    /// 32768 steps ahead modulo 65536. Example: previous 65530 and current 4 give 10, so newer;
    /// previous 4 and current 65530 give 65526, so older.
    /// </summary>
    public static bool IsNewer(ushort current, ushort previous) =>
        current != previous && unchecked((ushort)(current - previous)) < 32768;
}

/// <summary>
/// A default instance has every field zero, and serve sends it as the neutral, nothing-pressed
/// state.
/// </summary>
internal struct RemotePlayControllerState
{
    public uint Buttons { get; init; }
    public short LeftX { get; init; }
    public short LeftY { get; init; }
    public short RightX { get; init; }
    public short RightY { get; init; }
    public byte L2 { get; init; }
    public byte R2 { get; init; }
    public ushort Sequence { get; init; }
}
