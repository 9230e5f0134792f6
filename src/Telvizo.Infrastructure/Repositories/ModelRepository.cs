/*
 * Stores local models and their presets through one EF Core context, with each write saved before
 * the method returns. GetModelAsync loads a model together with its presets. The list query omits
 * presets and sorts by LastUsed, newest first. Presets are written separately from their model and
 * fetched by ModelId.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Telvizo.Infrastructure.Repositories;

public class ModelRepository : IModelRepository
{
    private readonly TelvizoDbContext _db;

    public ModelRepository(TelvizoDbContext db)
    {
        _db = db;
    }

    public async Task<LocalModel> AddModelAsync(LocalModel model, CancellationToken ct = default)
    {
        _db.LocalModels.Add(model);
        await _db.SaveChangesAsync(ct);
        return model;
    }

    public async Task<LocalModel?> GetModelAsync(Guid id, CancellationToken ct = default)
    {
        // Returns null when no model has this id.
        return await _db.LocalModels
            .Include(m => m.Presets)
            .FirstOrDefaultAsync(m => m.Id == id, ct);
    }

    public async Task<IReadOnlyList<LocalModel>> GetModelsAsync(CancellationToken ct = default)
    {
        // Ties on LastUsed fall back to alphabetical Name order.
        return await _db.LocalModels
            .OrderByDescending(m => m.LastUsed)
            .ThenBy(m => m.Name)
            .ToListAsync(ct);
    }

    public async Task UpdateModelAsync(LocalModel model, CancellationToken ct = default)
    {
        _db.LocalModels.Update(model);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteModelAsync(Guid id, CancellationToken ct = default)
    {
        // An unknown id is a silent no-op.
        var model = await _db.LocalModels.FindAsync([id], ct);
        if (model != null)
        {
            _db.LocalModels.Remove(model);
            await _db.SaveChangesAsync(ct);
        }
    }

    public async Task<ModelPreset> AddPresetAsync(ModelPreset preset, CancellationToken ct = default)
    {
        _db.ModelPresets.Add(preset);
        await _db.SaveChangesAsync(ct);
        return preset;
    }

    /// <summary>
    /// The lookup is by model id, not preset id. It returns a preset linked to that model, or null
    /// when there is none. No ordering is applied, so with several presets any one of them may be
    /// returned.
    /// </summary>
    public async Task<ModelPreset?> GetPresetAsync(Guid modelId, CancellationToken ct = default)
    {
        return await _db.ModelPresets
            .FirstOrDefaultAsync(p => p.ModelId == modelId, ct);
    }

    public async Task UpdatePresetAsync(ModelPreset preset, CancellationToken ct = default)
    {
        _db.ModelPresets.Update(preset);
        await _db.SaveChangesAsync(ct);
    }
}
