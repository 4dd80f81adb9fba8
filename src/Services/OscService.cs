/*
 * Sends OSC input messages to a listener on the local machine at port 9000: a forward value
 * clamped to 0..1 and a run flag sent as 0 or 1. One lock serializes sending and disposal, and
 * SetForward throws once the service is disposed. Dispose zeroes both inputs before closing the
 * client, so movement stops.
 */
using BuildSoft.OscCore;

namespace QuaroRia.Services;

public sealed class OscService : IDisposable
{
    private const string VerticalAddress = "/input/Vertical";
    private const string RunAddress = "/input/Run";

    private readonly OscClient _client = new("127.0.0.1", 9000);
    private readonly object _syncRoot = new();
    private bool _disposed;

    public void SetForward(float value, bool run)
    {
        lock (_syncRoot)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var constrainedValue = Math.Clamp(value, 0f, 1f);
            _client.Send(VerticalAddress, constrainedValue);
            _client.Send(RunAddress, run ? 1 : 0);
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            if (_disposed)
            {
                return;
            }

            _client.Send(VerticalAddress, 0f);
            _client.Send(RunAddress, 0);
            _client.Dispose();
            _disposed = true;
        }
    }
}
