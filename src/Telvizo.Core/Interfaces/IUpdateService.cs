/*
 * Declares an update check that may find nothing, and a current-version lookup.
 */
using Telvizo.Core.Models;

namespace Telvizo.Core.Interfaces;

public interface IUpdateService
{
    Task<UpdateInfo?> CheckForUpdateAsync();

    Version GetCurrentVersion();
}
