/*
 * Chooses where the recognition and cleanup servers run, based on free GPU memory and model file
 * sizes in MiB.
 */
namespace Weldevo.Core.Pipeline;

/// <summary>启动方案：两个服务放 GPU 还是 CPU。</summary>
public enum StartPlan
{
    /// <summary>两层同在 GPU。</summary>
    BothOnGpu,

    AfterEndKey,

    AsrOnCpu,
}

public static class StartPlanner
{
    public const long GameReserveMiB = 2048;
    public const long AsrOverheadMiB = 1536;
    public const long LlmOverheadMiB = 256;
    public const long LlmShortfallMiB = 1024;

    public static StartPlan Choose(long? freeMiB, long asrFilesMiB, long llmFileMiB)
    {
        // If free memory is unknown, the choice falls back to AsrOnCpu.
        if (freeMiB is not { } free) return StartPlan.AsrOnCpu;
        var asr = asrFilesMiB + AsrOverheadMiB;
        var llm = llmFileMiB + LlmOverheadMiB;
        // Both servers go on the GPU only if free memory, minus the 2048 reserve, covers both
        // models plus overheads. With 8000 free, 3000 ASR and 4000 LLM, 5952 is below
        // 4536+4256=8792, so this check fails.
        if (free - GameReserveMiB >= asr + llm) return StartPlan.BothOnGpu;
        // In that example, 9024 is not below 4256, so the result is AsrOnCpu.
        if (free + LlmShortfallMiB < llm) return StartPlan.AfterEndKey;
        return StartPlan.AsrOnCpu;
    }
}
