/*
 * Value-equal key made of a model id and an optional view id.
 */
using LanguageExt;
using static LanguageExt.Prelude;

namespace TelvoLia.SDK.Synchronization.DataFlow;

public class FormDataModel(long modelId, Option<long> viewId)
{
    public long ModelId { get; } = modelId;

    public Option<long> ViewId { get; } = viewId;

    public override int GetHashCode()
    {
        // A missing view hashes as 0, the same as Some(0), but Equals still tells the two apart.
        return ModelId.GetHashCode() ^ ViewId.Match(e => e, () => 0).GetHashCode();
    }

    public override bool Equals(object? obj)
    {
        return obj as FormDataModel is FormDataModel dataModel && dataModel.ModelId == ModelId && dataModel.ViewId == ViewId;
    }
}
