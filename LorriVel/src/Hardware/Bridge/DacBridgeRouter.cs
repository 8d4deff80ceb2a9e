using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using CALDEVIK.LumaxBridge.Protocol;

namespace LorriVel.Hardware.Bridge;

/// <summary>
/// Hands frames, scans and stops to the bridge executables beside the player. Each bridge is
/// started on first use with <c>--pipe NAME --parent PID</c> and spoken to over its named pipe,
/// one request at a time. No await needs the calling thread, so Dispose may block on the UI thread.
/// </summary>
internal sealed class DacBridgeRouter : IDisposable
{
    // Executable and default pipe name of each bridge (the bridges' Program.cs).
    private readonly BridgeConnection _etherDream = new("CALDEVIK.EtherDreamBridge", "AutoLaserStudio.EtherDreamBridge.v3");
    private readonly BridgeConnection _helios = new("CALDEVIK.HeliosBridge", "AutoLaserStudio.HeliosBridge.v3");
    private readonly BridgeConnection _mamba = new("CALDEVIK.MambaLegacyBridge", "AutoLaserStudio.MambaLegacyBridge.v3");
    private readonly BridgeConnection _lumax = new("CALDEVIK.LumaxBridge", "AutoLaserStudio.LumaxBridge.v3");
    private readonly BridgeConnection[] _all;

    public DacBridgeRouter()
    {
        _all = [_etherDream, _helios, _mamba, _lumax];
    }

    public bool HasStarted => _all.Any(static bridge => bridge.HasStarted);

    /// <summary>
    /// Asks every bridge that can be started; a missing or failing bridge is left out.
    /// </summary>
    public async Task<IReadOnlyList<BridgeDeviceDescriptor>> ScanDevicesAsync(CancellationToken cancellationToken)
    {
        BridgeDeviceDescriptor[][] results = await Task.WhenAll(_all.Select(async bridge =>
        {
            try
            {
                BridgeResponse response = await bridge
                    .SendAsync(BridgeCommand.ScanDevices, [], start: true, cancellationToken)
                    .ConfigureAwait(false);
                return response.Success
                    ? JsonSerializer.Deserialize<BridgeDeviceDescriptor[]>(response.Payload) ?? []
                    : [];
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                return [];
            }
        })).ConfigureAwait(false);
        return results.SelectMany(static devices => devices).ToArray();
    }

    /// <summary>
    /// Sends each frame to its bridge; a failure reply or a broken pipe fails only that frame.
    /// </summary>
    public async Task<DacBridgeUpdateResult> UpdateFramesAsync(
        IReadOnlyList<HardwareLaserFrame> frames,
        CancellationToken cancellationToken)
    {
        List<string> errors = [];
        foreach (HardwareLaserFrame frame in frames)
        {
            try
            {
                byte[] payload = LumaxBridgeProtocol.EncodeFrame(new BridgeFrameMessage(
                    frame.LaserId,
                    frame.Address,
                    frame.DeviceKind,
                    frame.ScannerPps,
                    frame.Points,
                    frame.ReleaseAtMonotonicMilliseconds));
                BridgeResponse response = await SelectBridge(frame.Address, frame.DeviceKind)
                    .SendAsync(BridgeCommand.UpdateFrame, payload, start: true, cancellationToken)
                    .ConfigureAwait(false);
                if (!response.Success)
                {
                    errors.Add(response.Message);
                }
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                errors.Add(exception.Message);
            }
        }

        return new DacBridgeUpdateResult(frames.Count - errors.Count, errors.Count, errors);
    }

    public Task StopDeviceAsync(string address, string deviceKind, CancellationToken cancellationToken)
    {
        using MemoryStream payload = new();
        using (BinaryWriter writer = new(payload, Encoding.UTF8, leaveOpen: true))
        {
            LumaxBridgeProtocol.WriteString(writer, address);
        }

        return SelectBridge(address, deviceKind)
            .StopAsync(BridgeCommand.StopDevice, payload.ToArray(), cancellationToken);
    }

    public Task StopAllAsync(CancellationToken cancellationToken)
        => Task.WhenAll(_all.Select(bridge => bridge.StopAsync(BridgeCommand.StopAll, [], cancellationToken)));

    public void Dispose()
    {
        foreach (BridgeConnection bridge in _all)
        {
            bridge.Dispose();
        }
    }

    /// <summary>
    /// Address prefix or device kind picks the bridge (DacAddressUtility's prefixes); "usb:" and
    /// plain hosts (ShowNET) go to the Lumax bridge.
    /// </summary>
    private BridgeConnection SelectBridge(string address, string deviceKind)
    {
        string trimmedAddress = address.Trim();
        string kind = deviceKind ?? string.Empty;
        if (trimmedAddress.StartsWith("etherdream:", StringComparison.OrdinalIgnoreCase)
            || kind.Contains("Ether Dream", StringComparison.OrdinalIgnoreCase))
        {
            return _etherDream;
        }

        if (trimmedAddress.StartsWith("helios:", StringComparison.OrdinalIgnoreCase)
            || trimmedAddress.StartsWith("idn:", StringComparison.OrdinalIgnoreCase)
            || kind.Contains("Helios", StringComparison.OrdinalIgnoreCase)
            || kind.Contains("IDN", StringComparison.OrdinalIgnoreCase))
        {
            return _helios;
        }

        return trimmedAddress.StartsWith("mamba:", StringComparison.OrdinalIgnoreCase)
            || kind.Contains("Mamba", StringComparison.OrdinalIgnoreCase)
            ? _mamba
            : _lumax;
    }

    /// <summary>One bridge process and its pipe; a bridge that has gone away is started again.</summary>
    private sealed class BridgeConnection(string executableName, string pipeName) : IDisposable
    {
        private readonly SemaphoreSlim _gate = new(1, 1);
        private Process? _process;
        private NamedPipeClientStream? _pipe;
        private int _requestId;

        internal bool HasStarted { get; private set; }

        /// <summary>Stops go only to a connected bridge; one that is not running has nothing to stop.</summary>
        internal async Task StopAsync(BridgeCommand command, byte[] payload, CancellationToken cancellationToken)
        {
            BridgeResponse response = await SendAsync(command, payload, start: false, cancellationToken)
                .ConfigureAwait(false);
            if (!response.Success)
            {
                throw new IOException(response.Message);
            }
        }

        internal async Task<BridgeResponse> SendAsync(
            BridgeCommand command,
            byte[] payload,
            bool start,
            CancellationToken cancellationToken)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_pipe is null || _process is not { HasExited: false })
                {
                    _pipe?.Dispose();
                    _pipe = null;
                    if (!start)
                    {
                        return new BridgeResponse(true, string.Empty, []);
                    }

                    await ConnectAsync(cancellationToken).ConfigureAwait(false);
                }

                return await ExchangeAsync(command, payload, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // A broken pipe or a half-read reply leaves the pipe unusable; the next use
                // connects again.
                _pipe?.Dispose();
                _pipe = null;
                throw;
            }
            finally
            {
                _gate.Release();
            }
        }

        private async Task ConnectAsync(CancellationToken cancellationToken)
        {
            if (_process is not { HasExited: false })
            {
                _process?.Dispose();
                _process = null;
                _process = Process.Start(CreateStartInfo());
                HasStarted = true;
            }

            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await _pipe.ConnectAsync(5000, cancellationToken).ConfigureAwait(false);
            // The Mamba bridge draws only after this; the other bridges accept it.
            await ExchangeAsync(BridgeCommand.SetOutputActive, [1], cancellationToken).ConfigureAwait(false);
        }

        private ProcessStartInfo CreateStartInfo()
        {
            string directory = AppContext.BaseDirectory;
            string appHost = Path.Combine(directory, executableName + (OperatingSystem.IsWindows() ? ".exe" : string.Empty));
            string assembly = Path.Combine(directory, executableName + ".dll");
            ProcessStartInfo info = File.Exists(appHost) ? new(appHost)
                : File.Exists(assembly) ? new("dotnet") { ArgumentList = { assembly } }
                : throw new FileNotFoundException($"Bridge-Programm {executableName} nicht gefunden.", appHost);
            info.ArgumentList.Add("--pipe");
            info.ArgumentList.Add(pipeName);
            info.ArgumentList.Add("--parent");
            info.ArgumentList.Add(Environment.ProcessId.ToString());
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            return info;
        }

        private async Task<BridgeResponse> ExchangeAsync(BridgeCommand command, byte[] payload, CancellationToken cancellationToken)
        {
            int requestId = ++_requestId;
            await LumaxBridgeProtocol.WriteMessageAsync(_pipe!, command, requestId, payload, cancellationToken)
                .ConfigureAwait(false);
            (BridgeCommand replyCommand, int replyId, byte[] reply) = await LumaxBridgeProtocol
                .ReadMessageAsync(_pipe!, cancellationToken)
                .ConfigureAwait(false);
            if (replyCommand != command || replyId != requestId)
            {
                throw new InvalidDataException($"Bridge-Antwort passt nicht zur Anfrage {command} #{requestId}.");
            }

            return LumaxBridgeProtocol.DecodeResponse(reply);
        }

        /// <summary>Asks the bridge to stop output and shut down, then ends it if it remains.</summary>
        public void Dispose()
        {
            try
            {
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
                SendAsync(BridgeCommand.Shutdown, [], start: false, timeout.Token).GetAwaiter().GetResult();
            }
            catch
            {
                // The bridge is ended below either way.
            }

            _pipe?.Dispose();
            if (_process is { HasExited: false } && !_process.WaitForExit(2000))
            {
                _process.Kill(entireProcessTree: true);
            }

            _process?.Dispose();
            _gate.Dispose();
        }
    }
}
