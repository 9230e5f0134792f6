/*
 * Maps persona lookups, listings and changes onto the Personas set of one TelvizoDbContext.
 * Lookups by id go through FindAsync, and listings go through ordered queries.
 */
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;
using Telvizo.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace Telvizo.Infrastructure.Repositories;

/// <summary>
/// Repository for personas; each change is saved immediately, as in the other repositories.
/// </summary>
public class PersonaRepository : IPersonaRepository
{
    private readonly TelvizoDbContext _db;

    public PersonaRepository(TelvizoDbContext db)
    {
        _db = db;
    }

    public async Task<Persona> AddPersonaAsync(Persona persona, CancellationToken ct = default)
    {
        _db.Personas.Add(persona);
        await _db.SaveChangesAsync(ct);
        return persona;
    }

    public async Task<Persona?> GetPersonaAsync(Guid id, CancellationToken ct = default)
    {
        // FindAsync returns an entity the context already tracks without querying, and returns
        // null for an unknown id.
        return await _db.Personas.FindAsync([id], ct);
    }

    /// <summary>
    /// Name ordering follows the column's NOCASE collation, so "alpha" sorts before "Beta".
    /// </summary>
    public async Task<IReadOnlyList<Persona>> GetAllPersonasAsync(CancellationToken ct = default)
    {
        // Built-in personas come first, then the user's own, each by name.
        return await _db.Personas
            .OrderByDescending(p => p.IsBuiltIn)
            .ThenBy(p => p.Name)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Persona>> GetBuiltInPersonasAsync(CancellationToken ct = default)
    {
        return await _db.Personas
            .Where(p => p.IsBuiltIn)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);
    }

    public async Task UpdatePersonaAsync(Persona persona, CancellationToken ct = default)
    {
        // Update attaches the persona if it is untracked and marks every property modified, so all
        // columns are written.
        _db.Personas.Update(persona);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeletePersonaAsync(Guid id, CancellationToken ct = default)
    {
        var persona = await _db.Personas.FindAsync([id], ct);
        // An unknown id does nothing and saves nothing.
        if (persona != null)
        {
            _db.Personas.Remove(persona);
            await _db.SaveChangesAsync(ct);
        }
    }
}
