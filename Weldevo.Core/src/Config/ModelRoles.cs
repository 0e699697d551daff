/*
 * The keys of the models that are not cleanup models, as config.json names them, for ModelStore.PathOf.
 */
namespace Weldevo.Core.Config;

public static class ModelRoles
{
    public const string Vad = "vad";
    public const string Asr = "asr";
    public const string AsrMmproj = "asr_mmproj";
}
