/*
 * Drives a panel for creating or editing a persona. ShowCreate or ShowEdit resets every field and
 * opens the panel, and each records whether a persona is being edited. SaveAsync then either
 * changes that persona and updates it, or creates a new one from the fields. On success it closes
 * the panel and raises Saved. Cancel closes the panel and raises Cancelled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telvizo.Core.Models;
using Telvizo.Services.Personas;

namespace Telvizo.UI.ViewModels;

/// <summary>
/// Manages the persona editor panel for creating and editing personas.
/// </summary>
public partial class PersonaEditorViewModel : ObservableObject
{
    private readonly PersonaService _personaService;
    /// <summary>
    /// Null means the next save creates a new persona. ShowCreate and ShowEdit set it, and
    /// SaveAsync uses it to pick its branch.
    /// </summary>
    private Persona? _editingPersona;

    [ObservableProperty]
    private bool _isVisible;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _icon = "🤖";

    [ObservableProperty]
    private string _systemPrompt = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public event Action? Saved;
    public event Action? Cancelled;

    public PersonaEditorViewModel(PersonaService personaService)
    {
        _personaService = personaService;
    }

    /// <summary>
    /// Shows the editor for creating a new persona.
    /// </summary>
    public void ShowCreate()
    {
        // Clearing the held persona sends SaveAsync down the create branch. Every field is reset
        // so values from an earlier edit do not carry over.
        _editingPersona = null;
        IsEditing = false;
        Name = string.Empty;
        Description = string.Empty;
        Icon = "🤖";
        SystemPrompt = string.Empty;
        StatusText = string.Empty;
        IsVisible = true;
    }

    /// <summary>
    /// Shows the editor for editing an existing persona (copies fields for preview).
    /// </summary>
    public void ShowEdit(Persona persona)
    {
        _editingPersona = persona;
        IsEditing = true;
        Name = persona.Name;
        Description = persona.Description ?? string.Empty;
        Icon = persona.Icon;
        SystemPrompt = persona.SystemPrompt;
        StatusText = string.Empty;
        IsVisible = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A name that is empty or only whitespace is rejected before any service call. The panel
        // stays open and shows the message.
        if (string.IsNullOrWhiteSpace(Name))
        {
            StatusText = "Name is required";
            return;
        }

        try
        {
            if (_editingPersona is not null)
            {
                _editingPersona.Name = Name;
                // A blank description is stored as null, the same as in the create branch.
                _editingPersona.Description = string.IsNullOrWhiteSpace(Description) ? null : Description;
                _editingPersona.Icon = Icon;
                _editingPersona.SystemPrompt = SystemPrompt;
                await _personaService.UpdatePersonaAsync(_editingPersona);
            }
            else
            {
                await _personaService.CreatePersonaAsync(
                    Name,
                    SystemPrompt,
                    string.IsNullOrWhiteSpace(Description) ? null : Description,
                    Icon);
            }

            // The panel closes and Saved fires only after the service call returns without
            // throwing. On an exception, the message is shown and the panel stays open so the user
            // can retry.
            IsVisible = false;
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        IsVisible = false;
        Cancelled?.Invoke();
    }

    /// <summary>
    /// Closes the panel without raising Cancelled, unlike the Cancel command.
    /// </summary>
    public void Hide() => IsVisible = false;
}
