/*
 * Polls a camera for frames on a background task and hands each non-empty frame to subscribers.
 * Start launches a loop that waits 200 ms, fetches a buffer with a 1000 timeout, raises
 * OnFrameReceived, then frees the buffer. Stop cancels the loop and waits up to 500 ms. The token
 * source and worker task are the state shared between the two calls.
 */
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;

namespace ObveTor.Core.Cameras.Callback;

public class ImagePuller : IDisposable
{
    private readonly ICamera _camera;
    private CancellationTokenSource? _cts;
    private Task? _worker;

    public event Action<ICameraFrame>? OnFrameReceived;

    public ImagePuller(ICamera camera)
    {
        _camera = camera ?? throw new ArgumentNullException(nameof(camera));
    }

    public void Start()
    {
        // A second Start while the loop runs does nothing. After Stop a new loop starts even if
        // the cancelled one is still finishing its fetch.
        if (_cts != null && _worker != null && !_worker.IsCompleted)
            return;

        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        _worker = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                ICameraFrame? frame = null;
                try
                {
                    await Task.Delay(200, token);

                    frame = await _camera.GetImageBufferAsync(1000);
                    if (frame?.Image.PixelData == null || frame.Image.ImageSize == 0)
                    {
                        continue;
                    }

                    // Handlers run on the worker thread and must be done with the frame before
                    // returning, since the finally block frees it right after.
                    OnFrameReceived?.Invoke(frame);
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex)
                {
                    // Cancellation during the delay also lands here and is logged before the loop
                    // exits.
                    Logger.Error(ex.Message);
                    await Task.Delay(100);
                }
                finally
                {
                    // This also runs on continue, so empty frames are freed as well.
                    if (frame != null)
                    {
                        try
                        {
                            await _camera.FreeImageBufferAsync(frame);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }, token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        try
        {
            _worker?.Wait(500);
        }
        catch
        {
        }

        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose()
    {
        Stop();
    }
}
