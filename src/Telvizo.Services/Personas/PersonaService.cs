/*
 * Wraps the persona repository with the rules for creating, changing and deleting personas, and
 * logs each change that succeeds. Reads go straight to the repository. Creation always builds a
 * persona that is not built-in. Update and delete throw InvalidOperationException for any persona
 * whose IsBuiltIn flag is set. Delete checks the flag on the stored copy it fetches first, while
 * update checks the flag on the object the caller passes in.
 */
using Microsoft.Extensions.Logging;
using Telvizo.Core.Interfaces;
using Telvizo.Core.Models;

namespace Telvizo.Services.Personas;

/// <summary>
/// Service for managing personas (CRUD operations).
/// </summary>
public class PersonaService
{
    private readonly IPersonaRepository _repository;
    private readonly ILogger<PersonaService> _logger;

    public PersonaService(
        IPersonaRepository repository,
        ILogger<PersonaService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public async Task<IReadOnlyList<Persona>> GetAllPersonasAsync(CancellationToken ct = default)
    {
        return await _repository.GetAllPersonasAsync(ct);
    }

    public async Task<Persona?> GetPersonaAsync(Guid id, CancellationToken ct = default)
    {
        return await _repository.GetPersonaAsync(id, ct);
    }

    public async Task<Persona> CreatePersonaAsync(
        string name,
        string systemPrompt,
        string? description = null,
        string icon = "🤖",
        CancellationToken ct = default)
    {
        // IsBuiltIn is set to false here, so every persona created through this service can still
        // be changed and deleted by the methods below.
        var persona = new Persona
        {
            Name = name,
            SystemPrompt = systemPrompt,
            Description = description,
            Icon = icon,
            IsBuiltIn = false
        };

        await _repository.AddPersonaAsync(persona, ct);
        _logger.LogInformation("Created persona: {Name}", name);

        return persona;
    }

    public async Task UpdatePersonaAsync(Persona persona, CancellationToken ct = default)
    {
        if (persona.IsBuiltIn)
        {
            throw new InvalidOperationException("Cannot modify built-in personas.");
        }

        await _repository.UpdatePersonaAsync(persona, ct);
        _logger.LogInformation("Updated persona: {Name}", persona.Name);
    }

    public async Task DeletePersonaAsync(Guid id, CancellationToken ct = default)
    {
        var persona = await _repository.GetPersonaAsync(id, ct);
        // An unknown id returns quietly instead of failing, so deleting the same persona twice
        // does not throw.
        if (persona is null) return;

        if (persona.IsBuiltIn)
        {
            throw new InvalidOperationException("Cannot delete built-in personas.");
        }

        await _repository.DeletePersonaAsync(id, ct);
        _logger.LogInformation("Deleted persona: {Name}", persona.Name);
    }
}
