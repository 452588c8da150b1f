/*
 * Captures 16 kHz mono 16-bit PCM from a Windows microphone through the waveIn API and feeds it
 * into an AudioBuffer that consumers read as frames. StartAsync opens the device with an event
 * callback, queues eight unmanaged buffers of 50 ms each and starts a background thread.
 * CaptureLoop waits on the event, copies completed buffers in queue order into the AudioBuffer,
 * raises LevelChanged and requeues them. StopAsync runs StopCore once; StopCore resets the device,
 * lets the loop drain, completes the buffer and then frees the native memory under the gate.
 */
using System.Runtime.InteropServices;
using CommercialDictation.Domain;

namespace CommercialDictation.Windows;

public sealed class WaveInCapture : IAudioCapture, IAsyncDisposable
{
    /// <summary>
    /// ResolveDevice maps this id to the wave mapper, so the system picks the device.
    /// </summary>
    public const string DefaultDeviceId = "default";
    private const string EndpointPrefix = "endpoint:";

    /// <summary>
    /// Eight buffers of 50 ms give about 400 ms of queued capture before the driver has nowhere to
    /// write while the loop is behind.
    /// </summary>
    private const int BufferCount = 8;
    private const int BufferMilliseconds = 50;
    /// <summary>
    /// Device value passed to waveInOpen for the default entry; all bits set is the wave mapper
    /// value.
    /// </summary>
    private const uint WaveMapper = uint.MaxValue;
    /// <summary>
    /// Tells waveInOpen that the callback argument is an event handle to signal when a buffer
    /// completes.
    /// </summary>
    private const uint CallbackEvent = 0x50000;
    /// <summary>
    /// Bit the driver sets in a header's Flags once a buffer is filled or returned by reset.
    /// </summary>
    private const uint HeaderDone = 0x1;

    /// <summary>
    /// Guards _device, the allocations in StartAsync, _stopped and the close at the end of
    /// StopCore.
    /// </summary>
    private readonly object _gate = new();
    private AudioBuffer? _buffer;
    private nint _device;
    private nint _headers;
    private nint[] _data = Array.Empty<nint>();
    private int _bufferBytes;
    private EventWaitHandle? _signal;
    private Thread? _thread;
    /// <summary>
    /// Volatile because StopCore writes these flags on its own thread while CaptureLoop reads them.
    /// </summary>
    private volatile bool _stopping;
    private volatile bool _resetDone;
    /// <summary>
    /// The one stop task handed to every StopAsync caller until the next StartAsync clears it.
    /// </summary>
    private Task? _stopped;

    /// <summary>
    /// The list always starts with the default entry, then one entry per waveIn index whose
    /// capabilities can be read; failing indexes are skipped. An index with a Core Audio endpoint
    /// gets an "endpoint:" id; otherwise the id embeds both index and name, for example
    /// "wavein:2:Mic".
    /// </summary>
    public IReadOnlyList<AudioDevice> Devices
    {
        get
        {
            var defaultName = CoreAudioDevices.DefaultCaptureName();
            var devices = new List<AudioDevice>
            {
                new(DefaultDeviceId,
                    defaultName is null ? "System default microphone" : $"System default ({defaultName})", true)
            };
            var count = waveInGetNumDevs();
            for (uint index = 0; index < count; index++)
            {
                var capabilities = new WaveInCaps();
                if (waveInGetDevCapsW(index, ref capabilities,
                        (uint)Marshal.SizeOf<WaveInCaps>()) != 0)
                {
                    continue;
                }

                var endpoint = CoreAudioDevices.EndpointId(index);
                var endpointName = endpoint is null ? null : CoreAudioDevices.FriendlyName(endpoint);
                devices.Add(endpoint is null
                    ? new AudioDevice($"wavein:{index}:{capabilities.Name}", capabilities.Name, false)
                    : new AudioDevice(EndpointPrefix + endpoint, endpointName ?? capabilities.Name, false));
            }

            return devices;
        }
    }

    public event Action<AudioLevel>? LevelChanged;

    /// <summary>
    /// Turns a "wavein:index:name" id into the endpoint form only if that index still exists and
    /// still has the same name, so "wavein:1:Mic" converts only while device 1 is named "Mic".
    /// Every other input comes back unchanged. The split limit of 3 keeps any colons in the name
    /// inside parts[2].
    /// </summary>
    public string Normalize(string deviceId)
    {
        var parts = deviceId.Split(':', 3);
        if (parts.Length != 3 || parts[0] != "wavein" ||
            !uint.TryParse(parts[1], out var index) || index >= waveInGetNumDevs())
        {
            return deviceId;
        }

        var capabilities = new WaveInCaps();
        if (waveInGetDevCapsW(index, ref capabilities, (uint)Marshal.SizeOf<WaveInCaps>()) != 0 ||
            capabilities.Name != parts[2])
        {
            return deviceId;
        }

        var endpoint = CoreAudioDevices.EndpointId(index);
        return endpoint is null ? deviceId : EndpointPrefix + endpoint;
    }

    public Task StartAsync(string deviceId, int sampleRate, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The format and buffer sizes below are fixed to 16 kHz, so no other rate is accepted.
        if (sampleRate != 16000)
        {
            throw new ArgumentException("Capture supports 16 kHz.");
        }

        lock (_gate)
        {
            // A non-zero handle means a session is open; waveInOpen sets it inside this same lock.
            if (_device != 0)
            {
                throw new InvalidOperationException("The microphone is already open.");
            }

            // Resolved before anything is allocated, so an unknown id throws ArgumentException
            // with no state changed.
            var selectedDevice = ResolveDevice(deviceId);
            // The buffer kept from the previous session is disposed, so each start gets a fresh
            // one.
            _buffer?.Dispose();
            _buffer = new AudioBuffer(16000, AudioBuffer.RecommendedBacklog, TimeSpan.FromMinutes(15));
            // Cleared so the new capture loop does not act on the previous stop.
            _stopping = false;
            _resetDone = false;
            _stopped = null;
            // Auto-reset, so each wait consumes one signal from the driver.
            _signal = new EventWaitHandle(false, EventResetMode.AutoReset);
            // PCM (tag 1), mono, 16 bits: 2 bytes per block and 16000 × 2 = 32000 bytes per
            // second.
            var format = new WaveFormat
            {
                FormatTag = 1,
                Channels = 1,
                SamplesPerSec = 16000,
                AvgBytesPerSec = 32000,
                BlockAlign = 2,
                BitsPerSample = 16
            };
            try
            {
                Check(waveInOpen(out _device, selectedDevice, ref format, _signal.SafeWaitHandle.DangerousGetHandle(),
                    0, CallbackEvent), "The microphone could not be opened.");

                // 16000 × 2 × 50 / 1000 = 1600 bytes, or 800 samples, per buffer.
                _bufferBytes = 16000 * 2 * BufferMilliseconds / 1000;
                var headerSize = Marshal.SizeOf<WaveHeader>();
                // One contiguous block holds all eight headers; Header(i) computes each address.
                _headers = Marshal.AllocHGlobal(headerSize * BufferCount);
                _data = new nint[BufferCount];
                for (var i = 0; i < BufferCount; i++)
                {
                    _data[i] = Marshal.AllocHGlobal(_bufferBytes);
                    var header = Header(i);
                    // Apart from the data pointer and length, the header starts zeroed, so Flags
                    // and BytesRecorded are 0 before prepare.
                    Marshal.StructureToPtr(new WaveHeader
                    {
                        Data = _data[i],
                        BufferLength = (uint)_bufferBytes
                    }, header, false);
                    Check(waveInPrepareHeader(_device, header, (uint)headerSize), "The microphone buffers could not be prepared.");
                    Check(waveInAddBuffer(_device, header, (uint)headerSize), "The microphone buffers could not be queued.");
                }

                // Started before waveInStart, so the thread is already waiting when the first
                // buffer completes.
                _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "Microphone capture", Priority = ThreadPriority.AboveNormal };
                _thread.Start();
                Check(waveInStart(_device), "The microphone could not start.");
            }
            catch
            {
                // If any step fails, everything allocated so far is released and the device closed,
                // leaving _device at 0 so a later start is allowed. A capture thread already
                // waiting is stopped and joined first, so no memory it reads is freed under it.
                if (_thread?.IsAlive == true) StopCore(); else CloseDevice();
                throw;
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// ResolveDevice is called only to see whether it throws; "default" therefore always counts as
    /// available.
    /// </summary>
    public bool IsAvailable(string deviceId)
    {
        try
        {
            ResolveDevice(deviceId);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The enumerator keeps the AudioBuffer it captured here, even if a later StartAsync replaces
    /// _buffer.
    /// </summary>
    public async IAsyncEnumerable<AudioFrame> ReadFramesAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var buffer = _buffer ?? throw new InvalidOperationException("The microphone has not been started.");
        await foreach (var frame in buffer.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return frame;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Task stop;
        lock (_gate)
        {
            // The ??= under the lock makes concurrent and repeated calls share one StopCore run;
            // the token is not passed, so a stop cannot be cancelled halfway.
            stop = _stopped ??= Task.Run(StopCore, CancellationToken.None);
        }

        return stop;
    }

    /// <summary>
    /// With no device open it only completes the buffer so readers finish. Otherwise the order
    /// matters: stop requeuing, reset so queued buffers return marked done, flag the reset, wake
    /// and join the loop so it drains them, and only after the thread exits complete the buffer and
    /// free native memory.
    /// </summary>
    private void StopCore()
    {
        if (_device == 0)
        {
            _buffer?.Complete();
            return;
        }

        _stopping = true;
        waveInReset(_device);
        _resetDone = true;
        _signal?.Set();
        _thread?.Join();
        _buffer?.Complete();
        lock (_gate)
        {
            CloseDevice();
        }
    }

    private void CaptureLoop()
    {
        var headerSize = Marshal.SizeOf<WaveHeader>();
        var managed = new byte[_bufferBytes];
        // Time of the last buffer that carried audio; the loop condition uses it as a watchdog.
        var lastProgress = Environment.TickCount64;
        // Index of the buffer expected to complete next.
        var oldest = 0;
        try
        {
            do
            {
                // The 250 ms timeout lets the loop check the watchdog and stop flags even when no
                // signal arrives.
                _signal!.WaitOne(250);
                // Buffers fill in the order they were queued, so the scan starts at the oldest and
                // stops at the first still filling; frames and requeues then keep that order
                // across the wrap from the last buffer to the first.
                for (var n = 0; n < BufferCount; n++)
                {
                    var i = (oldest + n) % BufferCount;
                    var header = Header(i);
                    var wave = Marshal.PtrToStructure<WaveHeader>(header);
                    if ((wave.Flags & HeaderDone) == 0)
                    {
                        break;
                    }

                    oldest = (i + 1) % BufferCount;

                    // Buffers returned by reset may hold no bytes or only part of a buffer.
                    // Clearing the low bit keeps whole samples only, for example 1601 recorded
                    // bytes become 1600.
                    if (wave.BytesRecorded >= 2)
                    {
                        var length = (int)wave.BytesRecorded & ~1;
                        Marshal.Copy(wave.Data, managed, 0, length);
                        _buffer!.WritePcm16(managed.AsSpan(0, length));
                        // The scratch array is cleared after each copy and the native buffer
                        // zeroed below, so captured audio is not left behind.
                        Array.Clear(managed, 0, length);
                        LevelChanged?.Invoke(_buffer.Level);
                        lastProgress = Environment.TickCount64;
                    }

                    ZeroMemory(wave.Data, _bufferBytes);
                    // With the done flag and count cleared, the next scan treats this buffer as
                    // still filling.
                    wave.Flags &= ~HeaderDone;
                    wave.BytesRecorded = 0;
                    Marshal.StructureToPtr(wave, header, false);
                    // While stopping, buffers are not requeued, so reset can hand all of them
                    // back; outside a stop a failed requeue ends capture with an error.
                    if (!_stopping && waveInAddBuffer(_device, header, (uint)headerSize) != 0)
                    {
                        throw new IOException("The microphone stopped responding.");
                    }
                }

                // After the reset the loop ends only once no completed buffer still holds uncopied
                // audio.
                if (_resetDone)
                {
                    if (AllDone())
                    {
                        return;
                    }
                }
            } while (_stopping || Environment.TickCount64 - lastProgress <= 3000);

            throw new IOException("The microphone stopped delivering audio.");
        }
        catch (Exception exception)
        {
            // Failures complete the buffer with an IOException so readers see the error; other
            // exception types are wrapped.
            _buffer?.Complete(exception is IOException ? exception : new IOException("The microphone failed."));
        }
        finally
        {
            Array.Clear(managed);
        }
    }

    /// <summary>
    /// A header that is done and has recorded bytes has not yet been copied, since the loop clears
    /// both after copying.
    /// </summary>
    private bool AllDone()
    {
        for (var i = 0; i < BufferCount; i++)
        {
            var header = Marshal.PtrToStructure<WaveHeader>(Header(i));
            if ((header.Flags & HeaderDone) != 0 && header.BytesRecorded > 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Callers hold _gate and have no capture thread still running. Each resource is released only
    /// if it was allocated, so this also handles a start that failed partway.
    /// </summary>
    private void CloseDevice()
    {
        if (_device != 0)
        {
            waveInReset(_device);
            var headerSize = (uint)Marshal.SizeOf<WaveHeader>();
            if (_headers != 0)
            {
                for (var i = 0; i < BufferCount; i++)
                {
                    waveInUnprepareHeader(_device, Header(i), headerSize);
                }
            }
            waveInClose(_device);
            _device = 0;
        }

        foreach (var memory in _data)
        {
            if (memory != 0)
            {
                // Zeroed before freeing so audio samples do not stay in released memory.
                ZeroMemory(memory, _bufferBytes);
                Marshal.FreeHGlobal(memory);
            }
        }
        _data = Array.Empty<nint>();
        if (_headers != 0)
        {
            Marshal.FreeHGlobal(_headers);
            _headers = 0;
        }
        _signal?.Dispose();
        _signal = null;
        _thread = null;
    }

    /// <summary>
    /// Stopping first guarantees the capture thread no longer writes to the buffer when it is
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        lock (_gate)
        {
            _buffer?.Dispose();
            _buffer = null;
        }
    }

    /// <summary>
    /// Byte offset into the header block: index × header size.
    /// </summary>
    private nint Header(int index)
        => _headers + index * Marshal.SizeOf<WaveHeader>();

    /// <summary>
    /// Returns a waveIn index, or the mapper value for "default". Endpoint ids are found by
    /// scanning current indexes because an index can change between listing and opening; legacy ids
    /// must still match by both index and name. Anything else throws ArgumentException.
    /// </summary>
    private uint ResolveDevice(string deviceId)
    {
        if (deviceId == DefaultDeviceId)
        {
            return WaveMapper;
        }

        if (deviceId.StartsWith(EndpointPrefix, StringComparison.Ordinal))
        {
            var endpoint = deviceId[EndpointPrefix.Length..];
            for (uint index = 0; index < waveInGetNumDevs(); index++)
            {
                if (string.Equals(CoreAudioDevices.EndpointId(index), endpoint,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            throw new ArgumentException("The selected microphone is no longer available.");
        }

        var parts = deviceId.Split(':', 3);
        if (parts.Length == 3 && parts[0] == "wavein" &&
            uint.TryParse(parts[1], out var legacyIndex) && legacyIndex < waveInGetNumDevs())
        {
            var capabilities = new WaveInCaps();
            if (waveInGetDevCapsW(legacyIndex, ref capabilities, (uint)Marshal.SizeOf<WaveInCaps>()) == 0 &&
                capabilities.Name == parts[2])
            {
                return legacyIndex;
            }
        }

        throw new ArgumentException("The selected microphone is no longer available.");
    }

    /// <summary>
    /// Any non-zero waveIn result counts as failure and becomes an IOException with the given
    /// message.
    /// </summary>
    private static void Check(uint result, string message)
    {
        if (result != 0)
        {
            throw new IOException(message);
        }
    }

    /// <summary>
    /// Overwrites native memory by copying from a freshly allocated, zero-filled managed array.
    /// </summary>
    private static void ZeroMemory(nint memory, int length)
    {
        if (memory != 0)
        {
            Marshal.Copy(new byte[length], 0, memory, length);
        }
    }

    [DllImport("winmm.dll", EntryPoint = "waveInGetNumDevs")]
    private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern uint waveInGetDevCapsW(nuint device, ref WaveInCaps caps, uint size);
    [DllImport("winmm.dll", EntryPoint = "waveInOpen")]
    private static extern uint waveInOpen(out nint handle, uint device, ref WaveFormat format, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll", EntryPoint = "waveInPrepareHeader")]
    private static extern uint waveInPrepareHeader(nint handle, nint header, uint size);
    [DllImport("winmm.dll", EntryPoint = "waveInUnprepareHeader")]
    private static extern uint waveInUnprepareHeader(nint handle, nint header, uint size);
    [DllImport("winmm.dll", EntryPoint = "waveInAddBuffer")]
    private static extern uint waveInAddBuffer(nint handle, nint header, uint size);
    [DllImport("winmm.dll", EntryPoint = "waveInStart")]
    private static extern uint waveInStart(nint handle);
    [DllImport("winmm.dll", EntryPoint = "waveInReset")]
    private static extern uint waveInReset(nint handle);
    [DllImport("winmm.dll", EntryPoint = "waveInClose")]
    private static extern uint waveInClose(nint handle);

    /// <summary>
    /// Mirrors the waveIn PCM format block; Size stays 0, meaning no extra format bytes follow.
    /// </summary>
    private struct WaveFormat
    {
        public ushort FormatTag;
        public ushort Channels;
        public uint SamplesPerSec;
        public uint AvgBytesPerSec;
        public ushort BlockAlign;
        public ushort BitsPerSample;
        public ushort Size;
    }

    /// <summary>
    /// Mirrors the native buffer header; the driver updates Flags and BytesRecorded in unmanaged
    /// memory, so the loop reads a fresh copy each time.
    /// </summary>
    private struct WaveHeader
    {
        public nint Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public nint User;
        public uint Flags;
        public uint Loops;
        public nint Next;
        public nint Reserved;
    }

    /// <summary>
    /// Mirrors the native capabilities block, whose device name is a fixed 32-character field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveInCaps
    {
        public ushort Mid;
        public ushort Pid;
        public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;
        public uint Formats;
        public ushort Channels;
        public ushort Reserved;
    }
}
