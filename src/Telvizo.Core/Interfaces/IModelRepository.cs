/*
 * Declares storage for model records and their presets. Presets are fetched by model id rather
 * than by preset id, and both single-item lookups may return null when nothing is stored.
 */
using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

public interface IModelRepository
{
    Task<LocalModel> AddModelAsync(LocalModel model, CancellationToken ct = default);
    Task<LocalModel?> GetModelAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<LocalModel>> GetModelsAsync(CancellationToken ct = default);
    Task UpdateModelAsync(LocalModel model, CancellationToken ct = default);
    Task DeleteModelAsync(Guid id, CancellationToken ct = default);
    Task<ModelPreset> AddPresetAsync(ModelPreset preset, CancellationToken ct = default);
    Task<ModelPreset?> GetPresetAsync(Guid modelId, CancellationToken ct = default);
    Task UpdatePresetAsync(ModelPreset preset, CancellationToken ct = default);
}
