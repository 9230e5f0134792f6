/*
 * Declares add, get, update and delete for persona records, plus a separate query for built-in
 * personas. A lookup by id may return null when no persona matches.
 */
using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

public interface IPersonaRepository
{
    Task<Persona> AddPersonaAsync(Persona persona, CancellationToken ct = default);
    Task<Persona?> GetPersonaAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Persona>> GetAllPersonasAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Persona>> GetBuiltInPersonasAsync(CancellationToken ct = default);
    Task UpdatePersonaAsync(Persona persona, CancellationToken ct = default);
    Task DeletePersonaAsync(Guid id, CancellationToken ct = default);
}
