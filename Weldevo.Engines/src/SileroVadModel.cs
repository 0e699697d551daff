using Microsoft.ML.OnnxRuntime;

namespace Weldevo.Engines;

/// <summary>Silero VAD, 16 kHz. 512 samples in, one probability out. The
/// state is [2, 1, 128] and every window leads with 64 samples of the
/// previous one, so the input carries 512 + 64 = 576 with the context at its
/// head.
///
/// <para>One InferenceSession per model, shared by its streams under a lock;
/// each stream keeps its own input and state.</para></summary>
public sealed class SileroVadModel : Weldevo.Core.Vad.ISpeechProbabilityModel, IDisposable
{
    private const int Window = 512, Context = 64;
    private static readonly string[] InputNames = ["input", "state", "sr"];
    private static readonly string[] OutputNames = ["output", "stateN"];
    private readonly InferenceSession _session;
    private readonly object _lock = new();

    public SileroVadModel(string modelPath)
    {
        using var options = new SessionOptions { IntraOpNumThreads = 1, InterOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL };
        _session = new InferenceSession(modelPath, options);
    }

    public float[] SpeechProbabilities(ReadOnlySpan<float> samples16k)
    {
        var n = (samples16k.Length + Window - 1) / Window;
        var probabilities = new float[n];
        using var stream = new Stream(this);
        for (var i = 0; i < n; i++)
        {
            var start = i * Window;
            probabilities[i] = stream.Next(samples16k.Slice(start, Math.Min(Window, samples16k.Length - start)));
        }
        return probabilities;
    }

    public Weldevo.Core.Vad.ISpeechProbabilityStream OpenStream() => new Stream(this);

    public void Dispose() => _session.Dispose();

    /// <summary>The recurrent state lives across windows, so one stream per
    /// recogniser. The input carries the previous window's tail as context,
    /// and a short window is padded with zeros.</summary>
    private sealed class Stream : Weldevo.Core.Vad.ISpeechProbabilityStream
    {
        private readonly SileroVadModel _model;
        private readonly OrtValue[] _inputs;
        private readonly float[] _input = new float[Window + Context];
        private readonly float[] _state = new float[2 * 1 * 128];
        private readonly long[] _sr = [16000];
        private readonly RunOptions _runOptions = new();

        public Stream(SileroVadModel model)
        {
            _model = model;
            _inputs =
            [
                OrtValue.CreateTensorValueFromMemory(_input, [1, Window + Context]),
                OrtValue.CreateTensorValueFromMemory(_state, [2, 1, 128]),
                OrtValue.CreateTensorValueFromMemory(_sr, [])  // scalar: an empty shape
            ];
        }

        public float Next(ReadOnlySpan<float> window)
        {
            var length = Math.Min(Window, window.Length);
            window[..length].CopyTo(_input.AsSpan(Context));
            _input.AsSpan(Context + length).Clear();
            float probability;
            lock (_model._lock)
            {
                using var outputs = _model._session.Run(_runOptions, InputNames, _inputs, OutputNames);
                probability = outputs[0].GetTensorDataAsSpan<float>()[0];
                outputs[1].GetTensorDataAsSpan<float>().CopyTo(_state);
            }
            _input.AsSpan(^Context).CopyTo(_input);  // this tail is the next context
            return probability;
        }

        public void Dispose()
        {
            foreach (var input in _inputs) input.Dispose();
            _runOptions.Dispose();
        }
    }
}
