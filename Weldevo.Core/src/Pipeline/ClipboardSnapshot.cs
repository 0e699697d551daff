/*
 * Opaque clipboard snapshot base type, plus a catalog reporting whether models are ready.
 */
namespace Weldevo.Core.Pipeline;

/// <summary>剪贴板当前内容的快照（写进去之前捕获），供 Restore 放回。</summary>
public abstract class ClipboardSnapshot;

/// <summary>模型是否已准备好。</summary>
public interface IModelCatalog
{
    bool CleanupVerbatimOnly => false;

    bool AllReady();

    bool RecognitionReady();
}
