/*
 * Hosts a named pipe that serves one client at a time. It reads each framed request through
 * LumaxBridgeProtocol, hands it to an IBridgeDeviceManager and replies with the same command and
 * request id. When a client session ends for any reason, every device is stopped and a fresh pipe
 * instance waits for the next client. The _shutdownRequested flag is set by the Shutdown command
 * or by Dispose, and is checked only between messages and between clients.
 */
using System.IO.Pipes;
using System.Text.Json;
using CALDEVIK.LumaxBridge.Protocol;

namespace CALDEVIK;

/// <summary>What every bridge's device manager offers the shared pipe server.</summary>
internal interface IBridgeDeviceManager
{
    /// <summary>
    /// Results are sent to the client as UTF-8 JSON, and their count goes into the reply message.
    /// </summary>
    Task<IReadOnlyList<BridgeDeviceDescriptor>> ScanAsync(CancellationToken cancellationToken);
    void SetOutputActive(bool active);
    void UpdateFrame(BridgeFrameMessage frame);
    void StopDevice(string address);
    void StopAll();
}

/// <summary>The pipe server shared by every bridge; only its name and device kind differ.</summary>
internal sealed class BridgeServer : IDisposable
{
    private readonly string _pipeName;
    private readonly IBridgeDeviceManager _devices;
    private readonly BridgeLogger _logger;
    private readonly string _bridgeName;
    private readonly string _deviceKind;
    private bool _shutdownRequested;

    internal BridgeServer(string pipeName, IBridgeDeviceManager devices, BridgeLogger logger, string bridgeName, string deviceKind)
    {
        _pipeName = pipeName;
        _devices = devices;
        _logger = logger;
        _bridgeName = bridgeName;
        _deviceKind = deviceKind;
    }

    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!_shutdownRequested && !cancellationToken.IsCancellationRequested)
        {
            // With one allowed instance, the next server stream can be created only after this one
            // is disposed at the end of the iteration.
            using var pipe = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
            // Cancellation here throws OperationCanceledException outside the try, so it leaves
            // RunAsync.
            await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            // EndOfStreamException, raised when the client closes the pipe, derives from
            // IOException, so its catch must stay first to keep normal disconnects out of the
            // warning log.
            try
            {
                await ServeAsync(pipe, cancellationToken).ConfigureAwait(false);
            }
            catch (EndOfStreamException)
            {
            }
            catch (IOException exception)
            {
                _logger.Write("WARN", exception.Message);
            }
            finally
            {
                // Runs after every session so no device keeps outputting once its client is gone.
                _devices.StopAll();
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        while (pipe.IsConnected && !_shutdownRequested)
        {
            (BridgeCommand command, int requestId, byte[] payload) = await LumaxBridgeProtocol
                .ReadMessageAsync(pipe, cancellationToken)
                .ConfigureAwait(false);
            // These are the defaults for a handler that succeeds without a body; a thrown
            // exception overwrites them, so a failing or unknown command still gets a reply.
            bool success = true;
            string message = "OK";
            byte[] responseData = Array.Empty<byte>();
            try
            {
                switch (command)
                {
                    case BridgeCommand.Ping:
                        message = $"{_bridgeName} ready";
                        break;
                    case BridgeCommand.ScanDevices:
                    case BridgeCommand.ScanShowNetDevices:
                    case BridgeCommand.ScanUsbDevices:
                        IReadOnlyList<BridgeDeviceDescriptor> descriptors = await _devices.ScanAsync(cancellationToken).ConfigureAwait(false);
                        responseData = JsonSerializer.SerializeToUtf8Bytes(descriptors);
                        message = $"{descriptors.Count} {_deviceKind} device(s) found";
                        break;
                    case BridgeCommand.SetOutputActive:
                        // An empty payload means inactive; otherwise any nonzero first byte turns
                        // output on.
                        _devices.SetOutputActive(payload.Length > 0 && payload[0] != 0);
                        break;
                    case BridgeCommand.UpdateFrame:
                        _devices.UpdateFrame(LumaxBridgeProtocol.DecodeFrame(payload));
                        break;
                    case BridgeCommand.StopDevice:
                        // The payload is one length-prefixed UTF-8 string giving the device
                        // address.
                        using (var memory = new MemoryStream(payload, writable: false))
                        using (var reader = new BinaryReader(memory))
                        {
                            _devices.StopDevice(LumaxBridgeProtocol.ReadString(reader));
                        }
                        break;
                    case BridgeCommand.StopAll:
                        _devices.StopAll();
                        break;
                    case BridgeCommand.Shutdown:
                        _devices.StopAll();
                        // Ends ServeAsync once this reply is written and keeps RunAsync from
                        // opening another pipe.
                        _shutdownRequested = true;
                        message = "Bridge shutdown accepted";
                        break;
                    default:
                        throw new InvalidDataException($"Unsupported bridge command {command}.");
                }
            }
            catch (Exception exception)
            {
                success = false;
                message = exception.Message;
                // The client receives only the exception message, while the log keeps the full
                // exception text.
                _logger.Write("ERROR", $"{command}: {exception}");
            }

            byte[] response = LumaxBridgeProtocol.EncodeResponse(success, message, responseData);
            await LumaxBridgeProtocol.WriteMessageAsync(pipe, command, requestId, response, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        // Setting the flag only stops the loops at their next check; devices are stopped at once.
        _shutdownRequested = true;
        _devices.StopAll();
    }
}
